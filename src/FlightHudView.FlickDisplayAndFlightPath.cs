/*
 * Draws pooled HUD geometry for a motion-training overlay and keeps the materials it creates alive
 * until it is disposed. DrawFlickDisplay builds its view lazily, draws the readout and hand axis
 * from the last frame, and gives each frame its own structure view by index. DrawFlightPath picks
 * a path origin, copies or samples predicted offsets into shared buffers, and places a
 * speed-direction reticle ahead of the player. Contact markers and arrows sit in lists that only
 * grow; they are reused by index, and any past the used count are deactivated. Every material
 * built by ColorMaterial is registered through Keep, so MaterialsLost can report destroyed ones
 * and Dispose can destroy the rest together with the root object.
 */
using System;
using System.Collections.Generic;
using FlightTrainer.Core;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace RumbleFlightTrainer {
    internal sealed partial class FlightHudView : IDisposable {
        /// <summary>
        /// Deactivates arrows from index `used` to the end and never removes any, so the next frame
        /// can reuse them. When `used` is at or beyond the count, nothing changes.
        /// </summary>
        private static void HideUnused(List<Arrow> arrows, int used) {
            for (int index = used; index < arrows.Count; index++) {
                arrows[index].Root.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Hides every part of the arrow when the impulse magnitude is below 0.4 or is NaN or
        /// infinite. Otherwise the length grows linearly and is capped: 0.019 + 0.077 *
        /// clamp01(magnitude / FullArrowImpulse). For example, half of FullArrowImpulse gives 0.019
        /// + 0.0385 = 0.0575, and any impulse at or above it gives 0.096. A narrow head uses
        /// 0.012 as its length and 0.006 as its half-width.
        /// </summary>
        private static void DrawPush(Arrow arrow, Vector3 impulse, Material color = null, bool narrowHead = false) {
            float magnitude = impulse.magnitude;
            // The 0.4 threshold also keeps the division on the direction line away from zero.
            bool visible = float.IsFinite(magnitude) && magnitude >= MinimumArrowImpulse;
            arrow.Shaft.Enabled = visible;
            arrow.Head.Enabled = visible;
            if (arrow.Badge != null) {
                arrow.Badge.Enabled = visible;
            }
            if (!visible) {
                return;
            }
            Vector3 direction = impulse / magnitude;
            float length = 0.019f + 0.077f * Mathf.Clamp01(magnitude / FullArrowImpulse);
            SetArrowDirection(arrow, direction, length,
                narrowHead ? 0.012f : 0.016f, narrowHead ? 0.006f : 0.0095f);
            // Materials and badge position change only when both a color and a badge exist;
            // otherwise the arrow keeps its current materials. The badge sits at the tip, pulled
            // 0.003 along Vector3.back.
            if (color is not null && arrow.Badge != null) {
                arrow.Shaft.Material = color;
                arrow.Head.Material = color;
                arrow.Badge.Transform.localPosition = direction * length + Vector3.back * 0.003f;
            }
        }

        /// <summary>Chevron head perpendicular to the applied load.</summary>
        private static void SetArrowDirection(Arrow arrow, Vector3 direction, float length,
            float headLength, float headWidth) {
            // Sets only the shaft end point (index 1), so the shaft keeps whatever start point it
            // already has. The chevron's side vector comes from crossing the direction with
            // forward. If the direction is nearly parallel to forward, the cross product gets too
            // short, so up is used instead. With a unit direction, the 0.03 threshold means an
            // angle to forward whose sine is below about 0.173.
            Vector3 tip = direction * length;
            Vector3 side = Vector3.Cross(direction, Vector3.forward);
            if (side.sqrMagnitude < 0.03f) {
                side = Vector3.Cross(direction, Vector3.up);
            }
            side = side.normalized * headWidth;
            // The head's three points are base plus side, the tip, and base minus side. The base
            // lies headLength behind the tip, which gives an open V pointing along the load.
            Vector3 baseCenter = tip - direction * headLength;
            arrow.Shaft.SetPosition(1, tip);
            arrow.Head.SetPosition(0, baseCenter + side);
            arrow.Head.SetPosition(1, tip);
            arrow.Head.SetPosition(2, baseCenter - side);
        }
        /// <summary>
        /// Returns the pooled marker at `index` if it exists; otherwise builds one and appends it.
        /// Index must be at most pool.Count, because after a single Add the marker is read back as
        /// pool[index]. Lost markers are larger (radius 0.017, 72 segments) and their rim and face
        /// are dashed. Live markers use radius 0.010 and 24 segments. Every line starts with the
        /// first structure material, and DrawMarker replaces it each time it draws.
        /// </summary>
#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
        private Marker GetMarker(List<Marker> pool, int index, bool lost) {
            if (index < pool.Count) {
                return pool[index];
            }
            GameObject go = Child(physicsRoot, lost ? "Lost contact" : "Live contact");
            float radius = lost ? 0.017f : 0.010f;
			int segments = lost ? 72 : 24;
			Vector3[] arc = Arc(radius, segments);
            DrawOrder ringOrder = lost ? DrawOrder.LossRing : DrawOrder.BodyMarker;
            DrawOrder dotOrder = lost ? DrawOrder.LossMarks : DrawOrder.ContactDot;
            Material structureColor = structureMaterials[0];
            HudLine rim = Line(go.transform, "Outline", structureColor, 0.0024f, dotOrder, arc);
            HudLine face = Line(go.transform, "Contact face", structureColor, 0.0018f, ringOrder, Arc(radius + 0.006f, segments));
            // The span line is created with placeholder endpoints from the origin to (1,1,1).
            HudLine span = Line(go.transform, "Contact span", structureColor, 0.0022f, ringOrder, new[] { Vector3.zero, Vector3.one });
            // A two-point line only 0.002 long, drawn at its full width, so it shows as a small
            // dot.
            HudLine dot = Line(go.transform, "Contact point", structureColor, lost ? 0.005f : 0.009f, dotOrder,
                new[] { Vector3.left * 0.001f, Vector3.right * 0.001f });
            if (lost) {
                // One shared curve gives the rim and the face six dashes along their length.
                AnimationCurve dashes = DashWidth(6);
                rim.SetWidthCurve(dashes);
                face.SetWidthCurve(dashes);
            }
            pool.Add(new Marker(go, rim, dot, face, span));
            return pool[index];
        }
#endif

        /// <summary>
        /// Moves the marker, recolors its parts and reactivates its root, which HideUnused may have
        /// deactivated. The dot shows only for measured contacts. The face shows only when a body
        /// normal exists. Its arc lies in the local XY plane, so rotating local forward onto the
        /// normal, converted by directionToHud, turns the face to lie across that normal.
        /// </summary>
#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
        private static void DrawMarker(Marker marker, HudContactPatch patch, Vector3 position,
            Quaternion directionToHud, Material color, bool measured) {
            marker.Root.transform.localPosition = position;
            marker.Rim.Material = color;
            marker.Face.Material = color;
            marker.Dot.Material = color;
            marker.Dot.Enabled = measured;
            marker.Face.Enabled = patch.BodyNormal.HasValue;
            if (patch.BodyNormal.HasValue) {
                System.Numerics.Vector3 n = patch.BodyNormal.GetValueOrDefault();
                marker.Face.Transform.localRotation =
                    Quaternion.FromToRotation(Vector3.forward, directionToHud * ToUnity(n));
            }
            marker.Root.SetActive(true);
        }
#endif

#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
        private static void HideUnused(List<Marker> pool, int used) {
            for (int a = used; a < pool.Count; a++) {
                pool[a].Root.SetActive(false);
            }
        }
#endif

        /// <summary>
        /// Builds newline-separated status lines and returns an empty string when no condition
        /// applies. For example, TouchingCount 4, MeasuredCount 2 and a non-empty branches array
        /// give "4 touching, 2 measured, +2 more". A single touching contact adds no count line.
        /// </summary>
        private string Status(FlightHudFrame frame, string outcome, bool missingLocation) {
            List<string> parts = new List<string>();
            if (!frame.ObserverAvailable) {
                parts.Add("Contact data unavailable");
            }
            if (frame.TouchingCount > 1) {
                string count = $"{frame.TouchingCount} touching, {frame.MeasuredCount} measured";
                if (branches.Length != 0 && frame.TouchingCount > 2) {
                    count += $", +{frame.TouchingCount - 2} more";
                }
                parts.Add(count);
            }
            if (frame.PartialImpulse) {
				// A partial impulse with no measured contacts is reported as wholly unavailable
				// rather than partial.
				parts.Add(frame.MeasuredCount == 0 ? "Impulse unavailable" : "Partial impulse");
            }
            if (missingLocation) {
                parts.Add("Contact location unavailable");
            }
            if (outcome != null) {
                parts.Add(outcome);
            }
            return string.Join("\n", parts);
        }

        /// <summary>
        /// DontUnloadUnusedAsset stops Unity's unused-asset unloading from removing the material.
        /// Recording it lets MaterialsLost check it and Dispose destroy it.
        /// </summary>
        private void Keep(Material material) {
            material.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            materials.Add(material);
        }


        /// <summary>Scene loads can destroy loaned materials while objects remain.</summary>
        public bool MaterialsLost() {
            // A destroyed Unity object compares equal to null through Unity's overloaded ==, so
            // this detects materials removed by a scene load.
            foreach (Material material in materials) {
                if (material == null) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates an overlay material: culling off so both faces draw, depth test Always so it
        /// draws over scene geometry, and no depth writes. Render queue 4000 is Unity's Overlay
        /// queue, so it renders after transparent objects. Materials made here go through Keep,
        /// which ties their lifetime to Dispose.
        /// </summary>
#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
        private Material ColorMaterial(Shader shader, Color color) {
            Material material = new Material(shader);
            Keep(material);
            material.SetColor("_Color", color);
            material.SetInt("_Cull", (int)CullMode.Off);
            material.SetInt("_ZTest", (int)CompareFunction.Always);
            material.SetInt("_ZWrite", 0);
            material.renderQueue = 4000;
            return material;
        }
#endif

        private static GameObject Child(Transform parent, string name) {
            GameObject go = new GameObject(name);
            // Passing false keeps the new object's default local transform relative to the parent
            // instead of preserving a world pose.
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Returns segments + 1 points in the local XY plane; the last point repeats the first,
        /// which closes the circle on an open line. For example, 24 segments give 25 points spaced
        /// 15 degrees apart.
        /// </summary>
#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
        private static Vector3[] Arc(float radius, int segments) {
            Vector3[] points = new Vector3[segments + 1];
            for (int a = 0; a <= segments; a++) {
                float angle = a * (2f * Mathf.PI / segments);
                points[a] = new Vector3(radius * Mathf.Cos(angle), radius * Mathf.Sin(angle), 0f);
            }
            return points;
        }
#endif

        /// <summary>
        /// Makes a width multiplier with four keys per dash: full width from a/n to (a+0.55)/n, a
        /// drop to zero by (a+0.59)/n, zero until (a+0.96)/n, then a rise back to the next dash
        /// start. The final key is at 1. For n = 6 that is 25 keys, and the first dash runs from 0
        /// to about 0.092, falls by about 0.098 and stays off until 0.16.
        /// </summary>
#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
        private static AnimationCurve DashWidth(int dashCount = 6) {
            Keyframe[] keys = new Keyframe[dashCount * 4 + 1];
            for (int a = 0; a <= dashCount; a++) {
                keys[a * 4] = new Keyframe((float)a / dashCount, 1f);
                if (a != dashCount) {
                    keys[a * 4 + 1] = new Keyframe((a + 0.55f) / dashCount, 1f);
                    keys[a * 4 + 2] = new Keyframe((a + 0.59f) / dashCount, 0f);
                    keys[a * 4 + 3] = new Keyframe((a + 0.96f) / dashCount, 0f);
                }
            }
            return new AnimationCurve(keys);
        }
#endif

        /// <summary>
        /// Converts the System.Numerics types used by the core library into Unity types, component
        /// by component.
        /// </summary>
#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
        private static Vector3 ToUnity(System.Numerics.Vector3 v) =>
            new Vector3(v.X, v.Y, v.Z);
#endif

#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
        private static Quaternion ToUnity(System.Numerics.Quaternion q) =>
            new Quaternion(q.X, q.Y, q.Z, q.W);
#endif

        /// <summary>
        /// Deactivates the root before Destroy because Unity defers destruction to the end of the
        /// frame, and deactivating hides it at once. Materials are assets outside the hierarchy, so
        /// they are destroyed one by one. Clearing the list afterwards makes MaterialsLost return
        /// false.
        /// </summary>
#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
        public void Dispose() {
            if (root != null) {
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
            }
            foreach (Material material in materials) {
                if (material != null) {
                    UnityEngine.Object.Destroy(material);
                }
            }
            materials.Clear();
        }
#endif

        /// <summary>
        /// Creates the panel on the first call. It converts heights to values relative to
        /// altitudeDatum and drops the ground height when the style hides it. If the result
        /// compares equal (==) to what is already shown, nothing is touched. Without a range, all
        /// five parts are hidden. Otherwise ElevationMarkers.BarPosition maps each height onto the
        /// bar between -half and +half, and a null result hides that marker.
        /// </summary>
        private void DrawElevationMarkers(ElevationHeights heights) {
            ElevationPanel panel = elevationPanel ?? (elevationPanel = CreateElevationPanel());
            ElevationHeights relative = heights.RelativeTo(altitudeDatum);
            if (!elevationStyle.ShowGround) {
                relative = relative with { Ground = null };
            }
            if (panel.Shown == relative) {
                return;
            }
            panel.Shown = relative;
            bool rangeVisible = relative.HasRange;
            panel.UpperCap.Enabled = panel.LowerCap.Enabled =
                panel.Bar.Enabled = rangeVisible;
            if (!rangeVisible) {
                panel.Ground.Enabled = panel.Pointer.Enabled = false;
                return;
            }
            // The ! operators rely on HasRange meaning both bounds have values; Nullable.Value
            // throws InvalidOperationException on an empty value.
            float lower = relative.Lower!.Value;
            float upper = relative.Upper!.Value;
            float half = elevationStyle.HalfLength;
            float? groundY = ElevationMarkers.BarPosition(relative.Ground, lower, upper, half);
            panel.Ground.Enabled = groundY.HasValue;
            if (groundY.HasValue) {
                panel.Ground.Transform.localPosition = new Vector3(0f, groundY.Value, 0f);
            }
            float? playerY = ElevationMarkers.BarPosition(relative.Player, lower, upper, half);
            panel.Pointer.Enabled = playerY.HasValue;
            if (playerY.HasValue) {
                panel.Pointer.Transform.localPosition = new Vector3(0f, playerY.Value, 0f);
            }
        }

        /// <summary>
        /// Builds the panel at the instrument anchor plus the style offset. It has a vertical bar
        /// from +half to -half, a horizontal cap at each end, and a ground tick at y = 0 that
        /// DrawElevationMarkers later moves. The pointer is a closed triangle left of the bar, with
        /// its tip toward the bar. Every part starts disabled until DrawElevationMarkers decides
        /// what to show.
        /// </summary>
        private ElevationPanel CreateElevationPanel() {
            Transform panel = Child(instrumentAnchor, "Elevation markers").transform;
            panel.localPosition = ToUnity(ElevationMarkerSettings.PanelAnchor + elevationStyle.OffsetMeters);
            Material lineColor = null;
            float half = elevationStyle.HalfLength;
            float serifOutline = elevationStyle.OutlinedStrokeWidth / 2f;
            HudLine bar = ElevationLine("Elevation bar",
                new[] { new Vector3(0f, half, 0f), new Vector3(0f, -half, 0f) });
            HudLine upper = ElevationLine("Upper bound", new[] {
                new Vector3(-ElevationCapHalfWidth, half, 0f),
                new Vector3(ElevationCapHalfWidth, half, 0f) });
            HudLine lower = ElevationLine("Lower bound", new[] {
                new Vector3(-ElevationCapHalfWidth, -half, 0f),
                new Vector3(ElevationCapHalfWidth, -half, 0f) });
            HudLine ground = ElevationLine("Ground", new[] {
                new Vector3(-ElevationGroundHalfWidth, 0f, 0f),
                new Vector3(ElevationGroundHalfWidth, 0f, 0f) });
            // The pointer tip sits half the outlined stroke width plus a gap to the left of the
            // bar's center line, so it clears the bar's outline.
            float pointerRight = -(serifOutline + ElevationPointerGap);
            HudLine pointer = ElevationLine("You", new[] {
                new Vector3(pointerRight, 0f, 0f),
                new Vector3(pointerRight - ElevationPointerLength, ElevationPointerHalfHeight, 0f),
                new Vector3(pointerRight - ElevationPointerLength, -ElevationPointerHalfHeight, 0f),
            });
            pointer.Loop = true;
            foreach (HudLine line in new[] { bar, upper, lower, ground, pointer }) {
                line.Enabled = false;
            }
            return new ElevationPanel(panel, bar, upper, lower, ground, pointer);

            // Every marker line shares one material in the style's colour and its stroke widths.
            HudLine ElevationLine(string name, Vector3[] points) =>
                Line(panel, name, lineColor ??= ColorMaterial(hitbox.shader, ToColor(elevationStyle.LineColor)),
                    elevationStyle.LineThicknessMeters, elevationStyle.LineOutlineThicknessMeters,
                    DrawOrder.InstrumentLines, points);
        }

        /// <summary>
        /// Null or empty frames hide an existing view and its readout, and no view is created. The
        /// last frame drives the readout, the shared goal and the hand axis; each frame draws into
        /// the structure view with the same index. The readout is drawn before the geometry check,
        /// so it can stay visible while every axis and connector option is off.
        /// </summary>
        public void DrawFlickDisplay(Transform headset, IReadOnlyList<FlickDisplayFrame> frames,
            Vector3? playerCenter) {
            bool showHands = flickDisplayStyle.ShowHandReferenceAxis;
            bool showTargets = flickDisplayStyle.ShowControllerTargetAxes;
            bool showBodies = flickDisplayStyle.ShowStructureOrientationAxes;
            bool showConnectors = flickDisplayStyle.ShowTargetConnectors;
            bool showReadout = flickDisplayStyle.ShowHudReadout;
            if (frames == null || frames.Count == 0) {
                FlickDisplayView hidden = flickDisplay;
                if (hidden != null) {
                    hidden.Root.SetActive(false);
                    hidden.ReadoutRoot.gameObject.SetActive(false);
                }
                return;
            }
            FlickDisplayView view = flickDisplay ?? (flickDisplay = CreateFlickDisplay());
            bool any = showHands || showTargets || showBodies || showConnectors;
            view.Root.SetActive(any);
            view.ReadoutRoot.gameObject.SetActive(showReadout);
            FlickDisplayFrame readout = frames[frames.Count - 1];
            if (showReadout) {
                DrawFlickReadout(view, readout, StructureMaterial(readout.Structure));
            }
            if (!any) {
                return;
            }
            // Positions are written in world space with identity rotation, so the axes keep their
            // world directions.
            view.Goal.SetPositionAndRotation(FlickDisplayPosition(readout.PositionTarget, playerCenter), Quaternion.identity);
            view.Goal.gameObject.SetActive(showHands);
            view.HandSegment.Material = hitbox;
            view.HandSegment.SetPosition(0, FlickDisplayPosition(readout.Left, playerCenter));
            view.HandSegment.SetPosition(1, FlickDisplayPosition(readout.Right, playerCenter));
            view.HandSegment.Enabled = showHands;
            view.Hand.Axis.Material = hitbox;
            // Draws the hand axis from -0.49 to +0.49 times the hand direction, around the shared
            // goal.
            SetAxis(view.Hand, readout.Hand, 0.49f, 1f);
            // Structure views are only ever added. Views past the frame count are deactivated
            // below so later frames can reuse them.
            while (view.Structures.Count < frames.Count) {
                view.Structures.Add(CreateStructureView(view.Root.transform, view.Structures.Count));
            }
            for (int slot = 0; slot < frames.Count; slot++) {
                FlickDisplayFrame sample = frames[slot];
                Material structureColor = StructureMaterial(sample.Structure);
                Material dimStructureColor = DimStructureMaterial(sample.Structure);
                DrawStructure(view.Structures[slot], sample, structureColor, dimStructureColor,
                    1f, playerCenter,
                    showTargets, showBodies, showConnectors);
            }
            for (int i = frames.Count; i < view.Structures.Count; i++) {
                view.Structures[i].Root.SetActive(false);
            }
        }

        /// <summary>
        /// Creates the display under the root and the readout under the instrument anchor at (0,
        /// -0.25, -0.004), with three labels at x = -0.205, 0 and 0.205. Label size is 0.7 of the
        /// physics font size, kept between 4 and 8: a size of 10 gives 7, and 14 gives 8. The hand
        /// segment starts with both endpoints at zero until it is drawn.
        /// </summary>
        private FlickDisplayView CreateFlickDisplay() {
            GameObject root = Child(this.root.transform, "Flick display");
            Transform displayOrigin = Child(root.transform, "Shared geometric goal").transform;
            float lineScale = FlickDisplayStrokeScale;
            FlickAxisView hand = CreateFlickAxisView(displayOrigin, "Shared errorless hand axis", 0.0045f * lineScale);
            Transform readoutRoot = Child(instrumentAnchor, "Latest Flick readout").transform;
            readoutRoot.localPosition = new Vector3(0f, -0.25f, -0.004f);
            float readoutSize = Mathf.Clamp(physicsStyle.TextFontSize * 0.7f, 4f, 8f);
            Il2CppTMPro.TextMeshPro cycle = Label("Cycle", -0.205f, readoutSize);
            Il2CppTMPro.TextMeshPro axisDrift = Label("Axis drift", 0f, readoutSize);
            Il2CppTMPro.TextMeshPro plasticShift = Label("Plastic shift", 0.205f, readoutSize);
            return new FlickDisplayView(root,
                displayOrigin,
                CreateSegment(Child(root.transform, "Left to right hand segment").transform,
                    "Hand segment", hitbox, 0.005f * lineScale,
                    new[] { Vector3.zero, Vector3.zero }),
                hand, readoutRoot,
                cycle,
                axisDrift,
                plasticShift);

            // Readout labels sit side by side on the readout root, centred on their x.
            Il2CppTMPro.TextMeshPro Label(string name, float x, float size) {
                Il2CppTMPro.TextMeshPro label = CreateHudLabel(readoutRoot, name, new Vector2(20f, 2f),
                    Il2CppTMPro.TextAlignmentOptions.Center, size, physicsStyle.TextOutlineWidth);
                label.transform.localPosition = new Vector3(x, 0f, 0f);
                label.enableWordWrapping = false;
                return label;
            }
        }

        /// <summary>
        /// An axis is a segment plus a roll tick under their own child of the origin, both starting
        /// with their endpoints at zero.
        /// </summary>
        private FlickAxisView CreateFlickAxisView(Transform origin, string name, float width) {
            Transform axisRoot = Child(origin, name).transform;
            return new FlickAxisView(
                CreateSegment(axisRoot, "Axis", hitbox, width, new[] { Vector3.zero, Vector3.zero }),
                CreateSegment(axisRoot, "Structure roll tick", hitbox, width, new[] { Vector3.zero, Vector3.zero }));
        }

        /// <summary>
        /// A flick display line; its material is replaced on every draw.
        /// </summary>
        private HudLine CreateSegment(Transform parent, string name, Material material, float width, Vector3[] points)
            => Line(parent, name, material, width, FlickDisplayOutline, DrawOrder.InstrumentLines, points);

        /// <summary>
        /// Each structure gets three anchors: center of mass, geometric goal and controller
        /// equilibrium. The target axis and the body axis are each a segment plus a roll tick under
        /// their own child. The connector hangs from the goal, so its points are in the goal's
        /// local space.
        /// </summary>
        private FlickStructureView CreateStructureView(Transform parent, int slot) {
            FlickAxisView Axis(Transform origin, string name, float width) =>
                CreateFlickAxisView(origin, name, width);
            GameObject root = Child(parent, $"Flick structure {slot + 1}");
            Transform bodyCenter = Child(root.transform, "Structure center of mass").transform;
            Transform goal = Child(root.transform, "Structure geometric goal").transform;
            Transform effectiveGoal = Child(root.transform, "Structure controller equilibrium").transform;
            float lineScale = FlickDisplayStrokeScale;
            HudLine connector = CreateSegment(goal, "Positional target connector", hitbox,
                0.003f * lineScale, new[] { Vector3.zero, Vector3.zero });
            FlickAxisView target = Axis(effectiveGoal, "Structure controller target axis",
                0.007f * lineScale);
            FlickAxisView body = Axis(bodyCenter, "Structure body axis",
                0.006f * lineScale);
            return new FlickStructureView(root, bodyCenter, goal, effectiveGoal, connector, target, body);
        }

        /// <summary>
        /// When there is no effective position, the equilibrium anchor falls back to the position
        /// target. The connector shows only when connectors are enabled, an effective position
        /// exists and the squared shift is above 1e-6, a shift longer than 1 mm. Only the target
        /// axis gets an outline. It is drawn with half-length 0.41, the body axis with 0.33.
        /// </summary>
        private void DrawStructure(FlickStructureView view, FlickDisplayFrame sample,
            Material structureColor, Material dimStructureColor, float positionScale,
            Vector3? playerCenter, bool showTarget, bool showBody, bool showConnectors) {
            view.Root.SetActive(true);
            view.BodyCenter.SetPositionAndRotation(FlickDisplayPosition(sample.Center, playerCenter), Quaternion.identity);
            view.Goal.SetPositionAndRotation(FlickDisplayPosition(sample.PositionTarget, playerCenter), Quaternion.identity);
            Vector3 effective = sample.HasEffectivePosition ? sample.EffectivePositionTarget : sample.PositionTarget;
            view.EffectiveGoal.SetPositionAndRotation(FlickDisplayPosition(effective, playerCenter), Quaternion.identity);
            view.PositionConnector.Material = dimStructureColor;
            view.PositionConnector.SetPosition(0, Vector3.zero);
            // This must follow the goal placement above: InverseTransformPoint uses the goal's
            // just-set pose, which turns the effective point into an offset from the goal.
            view.PositionConnector.SetPosition(1, view.Goal.InverseTransformPoint(FlickDisplayPosition(effective, playerCenter)));
            view.PositionConnector.Enabled = showConnectors && sample.HasEffectivePosition && sample.PositionShift.sqrMagnitude > 1e-6f;
            view.Target.Axis.Material = structureColor;
            view.Target.Tick.Material = structureColor;
            Material outline = FlickTargetOutline(structureColor);
            float outlineThickness = flickDisplayStyle.TargetOutlineThicknessMeters;
            view.Target.Axis.SetOutline(outline, outlineThickness);
            view.Target.Tick.SetOutline(outline, outlineThickness);
            view.Body.Axis.Material = structureColor;
            view.Body.Tick.Material = structureColor;
            SetAxis(view.Target, sample.Target, 0.41f, positionScale);
            SetAxis(view.Body, sample.Body, 0.33f, positionScale);
            view.Target.Axis.Enabled = showTarget;
            view.Target.Tick.Enabled = showTarget;
            view.Body.Axis.Enabled = showBody;
            view.Body.Tick.Enabled = showBody;
        }

        /// <summary>
        /// Passes the world position through unchanged, so every flick anchor sits at its sampled
        /// world position.
        /// </summary>
        private static Vector3 FlickDisplayPosition(Vector3 world, Vector3? playerCenter)
            => world;

        /// <summary>
        /// Value text is white blended 40% toward the structure color. Cycle is wrapped into [0,
        /// 360) and then rounded. The % 360 turns a rounded 360 (for example, from 359.6) into 0,
        /// and "000" pads to three digits, so 7 shows as "007". Drift and shift use invariant
        /// culture with signed sections, so 2.34 degrees shows as "+2.3".
        /// </summary>
        private void DrawFlickReadout(FlickDisplayView view, FlickDisplayFrame sample, Material structureColor) {
            Color valueColor = Color.Lerp(Color.white, structureColor.color, 0.4f);
            view.Cycle.color = view.AxisDrift.color = view.PlasticShift.color = valueColor;
            string cycle = sample.Cycle.HasValue
                ? $"CYCLE (deg)\n{Mathf.RoundToInt(Mathf.Repeat(sample.Cycle.Value, 360f)) % 360:000}"
                : "CYCLE (deg)\n---";
            SetText(view.Cycle, cycle);
            Vector3 drift = sample.AxisDriftDegrees;
            string axisDrift = FormattableString.Invariant(
                $"AXIS DRIFT (deg)\nX {drift.x:+0.0;-0.0;0.0}\nY {drift.y:+0.0;-0.0;0.0}\nZ {drift.z:+0.0;-0.0;0.0}");
            SetText(view.AxisDrift, axisDrift);
            string plasticShift = sample.HasEffectivePosition
                ? FormattableString.Invariant(
                    $"PLASTIC SHIFT (m)\nX {sample.PositionShift.x:+0.000;-0.000;0.000}\nY {sample.PositionShift.y:+0.000;-0.000;0.000}\nZ {sample.PositionShift.z:+0.000;-0.000;0.000}")
                : "PLASTIC SHIFT (m)\nX --\nY --\nZ --";
            SetText(view.PlasticShift, plasticShift);
        }

        /// <summary>
        /// Assigns only when the string changes, so an identical string is not set again each
        /// frame, which would make TextMeshPro regenerate the label.
        /// </summary>
        private static void SetText(Il2CppTMPro.TextMeshPro label, string text) {
            if (label.text != text) {
                label.text = text;
            }
        }

		/// <summary>
		/// The style's multiplier applied to every flick stroke width and outline thickness.
		/// </summary>
		private float FlickDisplayStrokeScale => flickDisplayStyle.LineWidthScale;

		private float FlickDisplayOutline => flickDisplayStyle.LineOutlineThicknessMeters * FlickDisplayStrokeScale;

        /// <summary>
        /// Caches one outline material per structure material. New ones come from ColorMaterial
        /// with the hitbox shader, so they are registered by Keep and destroyed in Dispose. The
        /// color has alpha 1.
        /// </summary>
        private Material FlickTargetOutline(Material structureColor) {
            if (flickTargetOutlines.TryGetValue(structureColor, out Material cached)) {
                return cached;
            }
            Color c = structureColor.color;
            var (r, g, b) = FlickOutlineColor.For(c.r, c.g, c.b);
            return flickTargetOutlines[structureColor] = ColorMaterial(hitbox.shader, new Color(r, g, b));
        }

        /// <summary>
        /// Draws the axis symmetrically from -offset to +offset around the view's local origin. The
        /// roll tick starts at the positive end and runs along axis.Tick for RollTickLength *
        /// scale. For example, direction (0,1,0) with length 0.41 and scale 1 spans y from -0.41 to
        /// 0.41. A view without a tick gets only the axis.
        /// </summary>
        private static void SetAxis(FlickAxisView view, FlickAxis axis, float length, float scale) {
            Vector3 offset = axis.Direction * (length * scale);
            view.Axis.SetPosition(0, -offset);
            view.Axis.SetPosition(1, offset);
            if (view.Tick == null) {
                return;
            }
            view.Tick.SetPosition(0, offset);
            view.Tick.SetPosition(1, offset + axis.Tick * (RollTickLength * scale));
        }

        /// <summary>
        /// FighterFlightPath.IsMoving receives the previous shown state along with the speed, so
        /// whether the path shows can depend on the last frame. When the path is hidden, the
        /// reticle is hidden too.
        /// </summary>
        private void DrawFlightPath(Transform headset, HudMotionSample? motion, Vector3? playerCenter,
            HitWarningMotion? playerPath) {
            System.Numerics.Vector3? travel = motion.HasValue
                ? FighterFlightPath.Direction(motion.Value.LinearVelocityWorld) : null;
            flightPathShown = travel.HasValue && FighterFlightPath.IsMoving(
                motion?.SpeedMetersPerSecond, flightPathShown);
            if (!flightPathShown || travel == null) {
                HideFlightPath();
                return;
            }
            // The reticle always uses this raw eye point; only the path origin may be replaced by
            // the smoothed path below.
            Vector3 rawEye = playerCenter ?? headset.position;
            Vector3? anchoredPlayer = null;
            if (heldStyle.InPhysicsHud) {
                anchoredPlayer = rawEye;
            }
            Vector3 pathOrigin = rawEye;
            // A derived path requires a valid scene player, an active run and the path option. It
            // starts at the smoothed path point and uses smoothOffsets; otherwise a valid scene
            // player supplies scenePlayerOffsets, and with neither, offsets are sampled from the
            // motion. In HUD mode the anchored player moves along with it, so the HUD-relative
            // shift becomes zero.
            bool derivedPath = scenePlayerValid && currentRun != null
                              && flightPathStyle.ShowPredictedPath;
            if (derivedPath) {
                pathOrigin = ToUnity(SmoothPlayerPath(flightPathStyle.PredictedPathSeconds, smoothOffsets));
                if (anchoredPlayer != null) {
                    anchoredPlayer = pathOrigin;
                }
            }
            DrawPredictedPath(ref flightPathLine, flightPathStyle.ShowPredictedPath, playerPath, pathOrigin,
                flightPathStyle.PredictedPathSeconds, hitbox, flightPathStyle.PathWidth,
                flightPathStyle.PathOutlineWidth, anchoredPlayer, derivedPath ? smoothOffsets : scenePlayerValid ? scenePlayerOffsets : null);
            Vector3 direction = ToUnity(travel.Value);
            if (!velocityStyle.ShowReticle) {
                HideReticle();
                return;
            }
            if (!TryPlaceReticle(headset, rawEye, direction, velocityStyle.DistanceMeters,
                    out Vector3 position, out Quaternion rotation)) {
                HideReticle();
                return;
            }
            // The marker is created on first use, and SetActive is called only when the marker is
            // inactive.
            Transform marker = flightPathMarker ?? (flightPathMarker = CreateFlightPathMarker());
            marker.SetPositionAndRotation(position, rotation);
            if (!marker.gameObject.activeSelf) {
                marker.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Places the reticle `distance` along the travel direction from the origin. It fails when
        /// the point is within 0.05 m of the headset, the distance is not finite, or
        /// FighterFlightPath.InView rejects the view direction. The reticle faces along the
        /// headset-to-reticle ray. Within about 5.7 degrees of vertical (|y| &gt; 0.995),
        /// headset.up replaces world up, because LookRotation with an up vector parallel to forward
        /// has no defined roll.
        /// </summary>
#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
        private static bool TryPlaceReticle(Transform headset, Vector3 origin, Vector3 travel,
            float distance, out Vector3 position, out Quaternion rotation) {
            position = origin + travel * distance;
            rotation = Quaternion.identity;
            Vector3 toReticle = position - headset.position;
            float range = toReticle.magnitude;
            if (!float.IsFinite(range) || range < 0.05f) {
                return false;
            }
            Vector3 direction = toReticle / range;
            if (!FighterFlightPath.InView(ToNumerics(direction), ToNumerics(headset.forward))) {
                return false;
            }
            Vector3 helper = Mathf.Abs(direction.y) > 0.995f ? headset.up : Vector3.up;
            rotation = Quaternion.LookRotation(direction, helper);
            return true;
        }
#endif

        /// <summary>
        /// Disabled or missing motion hides an existing line and returns. The line is created once
        /// with 24 points, and its width scale is fixed then. World-space lines (no hudOrigin) are
        /// scaled by the apparent scale at the default distance divided by 0.84, and HUD lines use
        /// 1. Later calls never resize the line.
        /// </summary>
        private void DrawPredictedPath(ref HudLine line, bool enabled, HitWarningMotion? motion,
            Vector3 origin, float seconds, Material color, float width, float outline,
            Vector3? hudOrigin = null,
            System.Numerics.Vector3[]? precomputed = null) {
            if (!enabled || motion == null) {
                if (line != null) {
                    line.Enabled = false;
                }
                return;
            }
            if (line == null) {
                float scale = hudOrigin == null
                              ? FighterFlightPath.ApparentScale(
                                    FighterFlightPath.DistanceMeters.Default) / HudPlaneMeters
                              : 1f;
                line = Line(root.transform, "Predicted path", color, width * scale,
                    outline * scale, DrawOrder.InstrumentLines, new Vector3[24]);
            }
            // CopyTo needs pathOffsets to be at least as long as the precomputed array and throws
            // otherwise.
            if (precomputed != null) {
                precomputed.CopyTo(pathOffsets, 0);
            } else {
                FighterFlightPath.SamplePath(motion.Value, seconds, pathOffsets.AsSpan());
            }
            // In HUD mode each point is anchor.position plus the origin's shift from the player,
            // plus its offset, with the shift and offset both scaled by PhysicsPlacementScale. In
            // world mode each point is origin plus offset.
            Vector3 relative = hudOrigin is Vector3 player
                               ? (origin - player) * PhysicsPlacementScale : Vector3.zero;
            for (int index = 0; index < pathOffsets.Length; index++) {
                System.Numerics.Vector3 offset = pathOffsets[index];
                Vector3 worldOffset = new Vector3(offset.X, offset.Y, offset.Z);
                pathPoints[index] = hudOrigin == null ? origin + worldOffset
                    : anchor.position + relative + worldOffset * PhysicsPlacementScale;
            }
            line.SetPositions(pathPoints, pathOffsets.Length);
            line.Material = color;
            line.Enabled = true;
        }

        /// <summary>
        /// Both the reticle and the line may not exist yet, so each is checked before it is hidden.
        /// </summary>
        private void HideFlightPath() {
            HideReticle();
            if (flightPathLine != null) {
                flightPathLine.Enabled = false;
            }
        }

        private void HideReticle() {
            if (flightPathMarker != null && flightPathMarker.gameObject.activeSelf) {
                flightPathMarker.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Converts a Unity vector into a System.Numerics vector for the FighterFlightPath calls.
        /// </summary>
        private static System.Numerics.Vector3 ToNumerics(Vector3 value) =>
            new System.Numerics.Vector3(value.x, value.y, value.z);
    }
}
