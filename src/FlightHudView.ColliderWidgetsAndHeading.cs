/*
 * Builds and updates head-up display widgets from LineRenderer strokes and TextMeshPro labels:
 * structure boxes and meshes, the player capsule, a heading tape, horizon strokes and the Iron
 * Boots approach diagram. Pooled widgets are created on first use, either when an index reaches
 * the pool count or through `??=` on a panel field, and are then reused. Each draw call places the
 * widget's root every time but rewrites its geometry only when the cached inputs differ. Every
 * stroke comes from `Line`, which pairs a coloured renderer with a black outline renderer one
 * sorting step below it.
 */
using Il2CppTMPro;
using MelonLoader;
using System;
using System.Linq;
using UnityEngine;
using Vec3 = System.Numerics.Vector3;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable {
    /// <summary>
    /// Boxes are pooled by index, and a widget is created only when index equals `boxes.Count`.
    /// Callers must therefore draw indices in order from zero, or `boxes[index]` throws. Corners
    /// are stored relative to the box centre and scaled by 0.085, so a corner 2 m from the centre
    /// sits 0.17 local units from the widget root.
    /// </summary>
    private void DrawBox(int index, HudBoxPreview box, HudContactPlacement placement, Material color, Quaternion rotation, bool hitWarning) {
        // Each of the `FlightBoxPreview.Edges` pairs gets its own two-point line without end caps.
        if (index == boxes.Count) {
            var boxRoot = Child(physicsRoot, "Structure box").transform;
            var edgeLines = new HudLine[FlightBoxPreview.Edges.Length];
            for (var i = 0; i < edgeLines.Length; i++) {
                var edge = Line(boxRoot, "Box edge", color, 0.0016f, DrawOrder.Wireframe);
                edge.CapVertices = 0;
                edge.PositionCount = 2;
                edgeLines[i] = edge;
            }
            boxes.Add(new BoxWidget(boxRoot, edgeLines));
        }
        var widget = boxes[index];
        // The offset is turned by the same rotation as the root, so the box keeps its place
        // relative to the other shapes under `physicsRoot`.
        widget.Root.localPosition = rotation * ToUnity(placement.Offset(box.Center));
        widget.Root.localRotation = rotation;
        // Edge positions are rewritten only when the frame, half size or material changes, so an
        // unchanged box costs only the transform update.
        if (widget.Shape?.Frame != box.Frame || widget.Shape?.HalfSize != box.HalfSize || widget.Color != color) {
            widget.Shape = box;
            widget.Color = color;
            for (var edgeIndex = 0; edgeIndex < FlightBoxPreview.Edges.Length; edgeIndex++) {
                var (from, to) = FlightBoxPreview.Edges[edgeIndex];
                var line = widget.Edges[edgeIndex];
                line.Material = color;
                line.SetPosition(0, ToUnity(box.Corners[from] - box.Center) * 0.085f);
                line.SetPosition(1, ToUnity(box.Corners[to] - box.Center) * 0.085f);
            }
        }
        // The outline style is switched only when the warning state flips, not on every frame.
        if (widget.HitWarning != hitWarning) {
            widget.HitWarning = hitWarning;
            foreach (var line in widget.Edges) SetStructureOutline(line, hitWarning);
        }
        widget.Root.gameObject.SetActive(true);
    }

    /// <summary>
    /// The capsule is drawn as two outlines, `Front` in the local XY plane and `Side` in the YZ
    /// plane. The root turns local up onto the player axis, so both outlines lie along the capsule.
    /// The rotated local position is returned to the caller.
    /// </summary>
    private Vector3 DrawPlayerCollider(int index, HudPlayerCollider player, HudContactPlacement placement, Quaternion rotation) {
        if (index == playerColliders.Count) {
            var colliderRoot = Child(physicsRoot, "Player collider").transform;
            var profile = Line(colliderRoot, "Collider profile", hitbox, 0.0017f, DrawOrder.Wireframe);
            var depth = Line(colliderRoot, "Collider depth", hitbox, 0.0011f, DrawOrder.Wireframe);
            // Point count is two caps of `CapsuleCapSteps + 1` points each plus one closing point,
            // so 8 steps give 19 points.
            profile.PositionCount = depth.PositionCount = CapsuleCapSteps * 2 + 3;
            playerColliders.Add(new(colliderRoot, profile, depth));
        }
        var widget = playerColliders[index];
        var localPosition = rotation * ToUnity(placement.Offset(player.Center));
        widget.Root.localPosition = localPosition;
        widget.Root.localRotation = rotation * Quaternion.FromToRotation(Vector3.up, ToUnity(player.Axis));
        // Positions are rebuilt only when span or radius change.
        if (widget.HalfSpan != player.HalfSpan || widget.Radius != player.Radius) {
            widget.HalfSpan = player.HalfSpan;
            widget.Radius = player.Radius;
            var halfSpan = player.HalfSpan * 0.085f;
            var radius = player.Radius * 0.085f;
            // Trace with N steps: step 0 gives (r, h) and step N gives (-r, h), which traces the
            // top cap over the top. The mirrored indices N+1 to 2N+1 run from (-r, -h) to (r, -h)
            // under the bottom. The jump from index N to N+1 draws the left straight side.
            for (var step = 0; step <= CapsuleCapSteps; step++) {
                var angle = step * (Mathf.PI / CapsuleCapSteps);
                var forward = radius * Mathf.Cos(angle);
                var up = halfSpan + radius * Mathf.Sin(angle);
                var sideIndex = step + CapsuleCapSteps + 1;
                widget.Front.SetPosition(step, new(forward, up, 0f));
                widget.Front.SetPosition(sideIndex, new(-forward, -up, 0f));
                widget.Side.SetPosition(step, new(0f, up, forward));
                widget.Side.SetPosition(sideIndex, new(0f, -up, -forward));
            }
            // The last index returns to (r, h), which draws the right straight side and closes the
            // outline without using `Loop`.
            var apex = widget.Front.PositionCount - 1;
            widget.Front.SetPosition(apex, new(radius, halfSpan, 0f));
            widget.Side.SetPosition(apex, new(0f, halfSpan, radius));
        }
        widget.Root.gameObject.SetActive(true);
        return localPosition;
    }

    /// <summary>
    /// A mesh point in collider space, as an offset from the preview's center.
    /// </summary>
    private static Vector3 MeshOffset(Vec3 point, HudMeshPreview mesh)
        => ToUnity(mesh.Offsets.Point(FlightContactPatches.Vector(point)));

    /// <summary>
    /// A mesh preview is drawn either as separate two-point edges or, when `Edges` is null, as one
    /// polyline per section. Lines are pooled per widget, and the mesh widgets themselves are
    /// pooled by index in the same order-dependent way as boxes.
    /// </summary>
    private void DrawMesh(int index, HudMeshPreview mesh, HudContactPlacement placement, Material color, Quaternion rotation, bool hitWarning) {
        if (index == meshes.Count) meshes.Add(new(Child(physicsRoot, "Structure mesh").transform));
        var widget = meshes[index];
        widget.Root.localPosition = rotation * ToUnity(placement.Offset(mesh.Center));
        widget.Root.localRotation = rotation;
        // A redraw happens when the offsets, edges, sections or colour differ from the cached
        // shape.
        if (widget.Shape?.Offsets != mesh.Offsets || widget.Shape?.Edges != mesh.Edges || widget.Shape?.Sections != mesh.Sections || widget.Color != color) {
            widget.Shape = mesh;
            widget.Color = color;
            var lineCount = mesh.Edges?.Length ?? mesh.Sections.Length;
            for (var lineIndex = 0; lineIndex < lineCount; lineIndex++) {
                // A newly grown line copies the current warning outline, because the flip loop
                // below runs only when the state changes and would otherwise leave the new line
                // unstyled.
                if (lineIndex == widget.Lines.Count) {
                    var line = Line(widget.Root, "Collider outline", color, 0.0016f, DrawOrder.Wireframe);
                    line.CapVertices = 0;
                    if (widget.HitWarning) SetStructureOutline(line, true);
                    widget.Lines.Add(line);
                }
                var sourceLine = widget.Lines[lineIndex];
                sourceLine.Material = color;
                if (mesh.Edges is { } edges) {
                    sourceLine.PositionCount = 2;
                    sourceLine.SetPosition(0, MeshOffset(edges[lineIndex].Start, mesh));
                    sourceLine.SetPosition(1, MeshOffset(edges[lineIndex].End, mesh));
                } else {
                    var section = mesh.Sections[lineIndex];
                    sourceLine.PositionCount = section.Length;
                    for (var point = 0; point < section.Length; point++) sourceLine.SetPosition(point, MeshOffset(section[point], mesh));
                }
                sourceLine.Enabled = true;
            }
            // Lines left over from an earlier, larger shape are disabled rather than destroyed, so
            // a later shape can reuse them.
            for (var lineIndex = lineCount; lineIndex < widget.Lines.Count; lineIndex++) widget.Lines[lineIndex].Enabled = false;
        }
        if (widget.HitWarning != hitWarning) {
            widget.HitWarning = hitWarning;
            foreach (var line in widget.Lines) SetStructureOutline(line, hitWarning);
        }
        widget.Root.gameObject.SetActive(true);
    }

    /// <summary>
    /// The warning state chooses both a different outline material and a different thickness from
    /// `physicsStyle`.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.ContactGeometry.cs
    private void SetStructureOutline(HudLine line, bool hitWarning) =>
        line.SetOutline(
            hitWarning ? hitWarningOutline : lineOutline,
            hitWarning ? physicsStyle.HitWarningOutlineThicknessMeters : physicsStyle.LineOutlineThicknessMeters);
#endif

    /// <summary>
    /// Returns the two contact points farthest apart by checking every pair and comparing squared
    /// distances. A single point yields a zero-length span at that point, and an empty array throws
    /// on `points[0]`. Example: points at x = 0, 1 and 3 give squared distances 1, 9 and 4, so the
    /// span is (0, 3). Because the test is a strict `&gt;`, the first pair found wins a tie.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
    private static (Vec3 Start, Vec3 End) PatchSpan(ContactGeometry[] points) {
        var start = FlightContactPatches.Vector(points[0].PointWorld);
        var span = (Start: start, End: start);
        var distance = 0f;
        for (var first = 0; first < points.Length; first++)
            for (var second = first + 1; second < points.Length; second++) {
                var a = FlightContactPatches.Vector(points[first].PointWorld);
                var b = FlightContactPatches.Vector(points[second].PointWorld);
                var candidate = Vec3.DistanceSquared(a, b);
                if (candidate > distance) { span = (a, b); distance = candidate; }
            }
        return span;
    }
#endif

    /// <summary>
    /// This is the forward distance of the tape plane in front of the panel root, which shares the
    /// headset's rotation.
    /// </summary>
    private float HeadingDepth => 0.84f + headingStyle.OffsetZ;

    /// <summary>
    /// The panel follows the headset on every call, raised along headset up by `OffsetY`. Marks and
    /// labels are re-laid only on creation or when the bearing changes. The previous bearing is
    /// passed into `FighterHeading.Bearing` along with the horizontal forward components.
    /// </summary>
    private void DrawHeading(Transform headset, Vector3 forward) {
        var created = headingPanel == null;
        var panel = headingPanel ??= CreateHeadingPanel();
        panel.Root.SetPositionAndRotation(
            headset.position + headset.up * headingStyle.OffsetY,
            headset.rotation);
        var bearing = FighterHeading.Bearing(forward.x, forward.z, headingBearing);

        // Label number n shows `first + n * interval` degrees. Text is set only on visible labels,
        // and `SetActive` is called only when visibility actually changes.
        void DrawLabels(TextMeshPro[] labels, int interval, float height, Func<float, string> format) {
            var first = FirstMark(bearing, interval, panel.HalfSpan);
            for (var number = 0; number < labels.Length; number++) {
                var label = labels[number];
                var degrees = first + number * interval;
                var visible = PlaceMark(label.transform, bearing, degrees, height, panel.HalfSpan);
                if (visible) SetTapeText(label, format(FighterHeading.WrapDegrees(degrees)));
                if (label.gameObject.activeSelf != visible) label.gameObject.SetActive(visible);
            }
        }

        // The panel has already been moved above, so it keeps following the head even on this
        // early return. A null bearing that stays null counts as unchanged.
        if (!created && bearing == headingBearing) return;
        headingBearing = bearing;
        // The index shows formatted degrees in tape mode and a compass direction otherwise, with a
        // dash when there is no bearing.
        SetTapeText(panel.Index, bearing is { } current
            ? showHeadingTape ? FighterHeading.Format(current) : FighterHeading.Direction(current)
            : "—");
        // Example: bearing 93 with a half span of 20 gives `FirstMark` = ceil(73 / 5) * 5 = 75, so
        // ticks fall at 75, 80, and onward. Degrees stay unwrapped here and are wrapped only for
        // label text.
        var firstTick = FirstMark(bearing, HeadingTickInterval, panel.HalfSpan);
        for (var number = 0; number < panel.Ticks.Length; number++) {
            var degrees = firstTick + number * HeadingTickInterval;
            var tick = panel.Ticks[number];
            tick.Enabled = PlaceMark(tick.Transform, bearing, degrees, 0.15f, panel.HalfSpan);
            // Point 1 sets the tick's length. Multiples of `HeadingNumberInterval` get the major
            // height and the rest 0.014.
            if (tick.Enabled) tick.SetPosition(1, Vector3.up * (degrees % HeadingNumberInterval == 0 ? MajorHeadingTickHeight : 0.014f));
        }
        DrawLabels(panel.Numbers, HeadingNumberInterval, panel.NumberHeight, FighterHeading.Format);
        DrawLabels(panel.Directions, 45, panel.DirectionHeight, FighterHeading.Direction);
    }

    /// <summary>
    /// Gives the smallest multiple of the interval that is not below `bearing - halfSpan`, treating
    /// a null bearing as 0. Example: bearing 10, span 30, interval 45 gives ceil(-20 / 45) * 45 =
    /// 0.
    /// </summary>
    private static int FirstMark(float? bearing, int interval, float halfSpan) =>
        Mathf.CeilToInt(((bearing ?? 0f) - halfSpan) / interval) * interval;

    /// <summary>
    /// A mark is hidden when there is no bearing or when it lies more than `halfSpan` degrees from
    /// the bearing. Otherwise `MarkX` maps the angular offset onto half the tape width, and the
    /// mark is placed at the given height on the tape plane.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private bool PlaceMark(Transform mark, float? bearing, int degrees, float height, float halfSpan) {
        if (bearing == null || Mathf.Abs(degrees - bearing.Value) > halfSpan) return false;
        var x = FighterHeading.MarkX(
            degrees - bearing.Value, halfSpan,
            headingStyle.WidthMeters / 2f);
        mark.localPosition = new(x, height, HeadingDepth);
        return true;
    }
#endif

    /// <summary>
    /// The angular half span comes from half the tape width, the tape depth and the styled angular
    /// span. The index label is always created. Tape lines, ticks and numbers exist only in tape
    /// mode, and compass labels only when `ShowCompassLabels` is also set. Otherwise the arrays
    /// stay empty and the draw loops do nothing.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private HeadingPanel CreateHeadingPanel() {
        var panel = Child(root.transform, "Heading instruments").transform;
        var ticks = Array.Empty<HudLine>();
        var numbers = Array.Empty<TextMeshPro>();
        var directions = Array.Empty<TextMeshPro>();
        var numberHeight = 0.214f;
        var directionHeight = 0f;
        var compass = headingStyle.Compass;
        var halfSpan = FighterHeading.HalfSpan(
            headingStyle.WidthMeters / 2f, HeadingDepth,
            headingStyle.AngularSpanDegrees);
        // The smaller of the value size and the tick size is passed as the smallest font for
        // outline backing.
        var headingText = Math.Min(headingStyle.Text.ValueSize, headingStyle.TickSize);
        var index = showHeadingTape
            ? Label("Current heading", headingStyle.Text,
                headingStyle.Text.ValueSize, headingText)
            : Label("Current direction", compass, compass.ValueSize,
                compass.ValueSize);
        index.transform.localPosition =
            new(0f, 0.075f, HeadingDepth);
        if (showHeadingTape) {
            var outlineMaterial = ColorMaterial(hitbox.shader, ToColor(headingStyle.LineColor));
            HudLine TapeLine(string name, Vector3[] points) {
                var line = Line(panel, name, outlineMaterial, headingStyle.LineWidth,
                    headingStyle.LineOutlineWidth, DrawOrder.Wireframe, points);
                line.CapVertices = 0;
                return line;
            }
            // The caret is an inverted V whose apex sits at height 0.138 and whose feet sit 0.018
            // lower. It is pulled 0.003 toward the viewer so it draws in front of the tape.
            var indexPosition = new Vector3(0f, 0.138f, HeadingDepth - 0.003f);
            TapeLine("Heading index", new[] {
                indexPosition + new Vector3(
                    -ElevationCapHalfWidth, -0.018f, 0f),
                indexPosition,
                indexPosition + new Vector3(
                    ElevationCapHalfWidth, -0.018f, 0f)
            });
            // `MarkCount` sizes each pool for the span. Pool entries that fall outside the span
            // are hidden at draw time.
            ticks = new HudLine[MarkCount(5, halfSpan)];
            for (var number = 0; number < ticks.Length; number++)
                ticks[number] = TapeLine("Heading tick",
                    new[] { Vector3.zero, Vector3.up });
            numbers = new TextMeshPro[MarkCount(HeadingNumberInterval, halfSpan)];
            for (var number = 0; number < numbers.Length; number++)
                numbers[number] = Label("Heading tick value", headingStyle.Text,
                    headingStyle.TickSize, headingText);
            var numberRow = MeasureRow(numbers[0], HeadingNumberInterval, FighterHeading.Format,
                headingStyle.Text.OutlineWidth, headingText);
            var numberTop = 0.176f + headingStyle.LineWidth / 2f
                + headingStyle.LineOutlineWidth;
            // The number row is raised when needed so that its lowest glyph clears the top of the
            // major ticks by `HeadingLabelGap`, and it never sits below 0.214. Example: if
            // `numberTop` is 0.18, the gap 0.01 and the row bottom -0.05, the height becomes 0.24.
            numberHeight = Mathf.Max(numberHeight,
                numberTop + HeadingLabelGap - numberRow.Bottom);
            if (headingStyle.ShowCompassLabels) {
                directions = new TextMeshPro[MarkCount(45, halfSpan)];
                for (var direction = 0; direction < directions.Length; direction++)
                    directions[direction] = Label("Compass direction", compass,
                        compass.ValueSize, compass.ValueSize);
                var compassLabel = MeasureRow(directions[0], 45,
                    FighterHeading.Direction, compass.OutlineWidth,
                    compass.ValueSize);
                // The compass row stacks above the number row: the number row's top plus the gap,
                // less the compass row's own bottom.
                directionHeight = numberHeight + numberRow.Top
                    + HeadingLabelGap - compassLabel.Bottom;
            }
        }
        // Each label's backing spans half the tape width and half the source's backing height. It
        // captures `panel`, so it is only valid inside this method.
        TextMeshPro Label(string name, HeadingTextStyle source, float size,
            float smallestOutline) => CreateHudLabel(panel, name,
            new(headingStyle.WidthMeters / 2f, source.BackingHeightMeters / 2f),
            TextAlignmentOptions.Center, size, source.OutlineWidth, smallestOutline,
            source.Font, source.SortingOrder);
        return new(panel, index, ticks, numbers, numberHeight, directions,
            directionHeight, halfSpan);
    }
#endif

    /// <summary>
    /// Writes every label text from 0 up to 360 in steps of `interval` into one label and forces a
    /// mesh update so `textBounds` is current. It tracks the lowest and highest glyph extents,
    /// scaled by the label's y scale, then pads both ends by the outline backing radius. An
    /// interval of 45 measures 8 strings. The text is cleared afterwards so no measured value stays
    /// visible.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private static (float Bottom, float Top) MeasureRow(TextMeshPro label,
        int interval, Func<float, string> format, float outlineWidth,
        float smallestFont) {
        var minimum = float.PositiveInfinity;
        var maximum = float.NegativeInfinity;
        var scale = label.transform.localScale.y;
        for (var degrees = 0; degrees < 360; degrees += interval) {
            label.text = format(degrees);
            label.ForceMeshUpdate();
            var bounds = label.textBounds;
            minimum = Mathf.Min(minimum, bounds.min.y * scale);
            maximum = Mathf.Max(maximum, bounds.max.y * scale);
        }
        label.text = string.Empty;
        var radius = HudTextOutline.BackingRadiusMeters(outlineWidth, smallestFont);
        return (minimum - radius, maximum + radius);
    }
#endif

    /// <summary>
    /// The root sits at the head with yaw only, so the horizon ignores pitch and roll.
    /// </summary>
    private void DrawHorizon(Transform headset) {
        var panel = horizonPanel ??= CreateHorizonPanel();
        var forward = headset.forward;
        // Yaw is updated only when the horizontal part of forward exceeds 0.05 (0.0025 squared),
        // where `Atan2` is steady. Looking almost straight up or down keeps the last yaw. Example:
        // forward (0.03, 0.999, 0.03) gives 0.0018, so yaw is kept.
        if (forward.x * forward.x + forward.z * forward.z > 0.0025f)
            panel.YawDegrees =
                Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        panel.Root.SetPositionAndRotation(headset.position,
            Quaternion.Euler(0f, panel.YawDegrees, 0f));
    }

    /// <summary>
    /// Each stroke is a closed 16-point line: 8 points on a quarter ellipse, then the same points
    /// raised by 0.0001. The right stroke runs from -90° (0, -Y) to 0° (X, 0). The left stroke
    /// mirrors it through `PI - direction`, running from (0, -Y) to (-X, 0), so the two strokes
    /// meet at the bottom.
    /// </summary>
    private HorizonPanel CreateHorizonPanel() {
        var panel = Child(root.transform, "Artificial horizon").transform;
        var color = ColorMaterial(hitbox.shader, ToColor(horizonStyle.LineColor));
        var scale = FighterHorizon.StrokeScale(horizonStyle.DistanceMeters);
#if UNCALLED_HELPER // reads an ellipse size and a depth that nothing defines; the arcs come from Confine
        HudLine Stroke(string name, bool left) {
            var line = Line(panel, name, color, 0.0017f, DrawOrder.InstrumentLines,
                Vector3.zero, new(0f, 0.0001f, 0f));
            line.PositionCount = 16;
            line.CapVertices = 0;
            line.Loop = true;
            for (var index = 0; index < 8; index++) {
                var direction = index * (Mathf.PI / 14f) - Mathf.PI / 2f;
                direction = left ? Mathf.PI - direction : direction;
                var point = new Vector3(
                    Mathf.Cos(direction) * scale.X, Mathf.Sin(direction) * scale.Y,
                    HeadingDepthMeters);
                line.SetPosition(index, point);
                point.y += 0.0001f;
                line.SetPosition(15 - index, point);
            }
            return line;
        }
#endif
        var arcs = new ConfinedLinesArgs { panel = panel, color = color, scale = scale };
        return new(panel, Confine("Horizon left", true, ref arcs), Confine("Horizon right", false, ref arcs));
    }

    /// <summary>
    /// Rising has its own colour. Approaching blends green to yellow over `Progress` 0 to 0.5, then
    /// yellow to orange over 0.5 to 1. Every other kind is red. Example: Progress 0.75 gives the
    /// colour halfway between yellow and orange.
    /// </summary>
    private static Color IronBootsWarningColor(IronBootsWarning warning) => warning.Kind switch {
        IronBootsWarningKind.Rising => IronBootsRising,
        IronBootsWarningKind.Approaching => warning.Progress < 0.5f
            ? Color.Lerp(IronBootsGreen, IronBootsYellow, warning.Progress * 2f)
            : Color.Lerp(IronBootsYellow, IronBootsOrange, (warning.Progress - 0.5f) * 2f),
        _ => IronBootsRed,
    };

    /// <summary>
    /// A null frame hides the panel and clears the cached sample and diagram, so the next sample is
    /// always rebuilt. The diagram is rebuilt only when the sample reference changes. When the new
    /// sample shares the previous structure, the previous plane normal is passed to `Build`;
    /// otherwise null is passed.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private void DrawIronBoots(Transform headset, Vector3 defaultHudPosition, Vec3 offset, IronBootsDisplay? frame) {
        if (frame is not { } shown) {
            if (ironBootsPanel is { Root.activeSelf: true })
                ironBootsPanel.Root.SetActive(false);
            shownIronBoots = null;
            shownDiagram = null;
            return;
        }
        var sample = shown.Sample;
        var retained = shown.Retained;
        var changed = !ReferenceEquals(shownIronBoots, sample);
        if (changed) {
            var planeNormal = shownIronBoots?.Structure == sample.Structure
                ? shownDiagram?.PlaneNormal : null;
            shownDiagram = IronBootsDiagram.Build(sample, planeNormal);
            shownIronBoots = sample;
        }
        var diagram = shownDiagram;
        // The sample is cached even when `Build` returns null, so the same sample is not rebuilt
        // on every frame.
        if (diagram == null) {
            ironBootsPanel?.Root.SetActive(false);
            return;
        }
        var panel = ironBootsPanel ??= CreateIronBootsPanel();
        // The panel is placed every frame: the default position plus the offset expressed along
        // the headset's right, up and forward axes.
        var position = defaultHudPosition + headset.right * offset.X
            + headset.up * offset.Y + headset.forward * offset.Z;
        panel.Root.transform.SetPositionAndRotation(position, headset.rotation);
        // All diagram geometry, colours and text are written only when the sample changes. The
        // player, foot and arc paths are disabled when empty, and the velocity line follows the
        // arrowhead's emptiness.
        if (changed) {
            SetDiagramPath(panel.Box, diagram.Section);
            SetDiagramPath(panel.Player, diagram.Player);
            panel.Player.Enabled = diagram.Player.Length != 0;
            SetDiagramPath(panel.Foot, diagram.Foot);
            panel.Foot.Enabled = diagram.Foot.Length != 0;
            panel.Velocity.SetPosition(0, DiagramPoint(diagram.Feet));
            panel.Velocity.SetPosition(1, DiagramPoint(diagram.VelocityTip));
            panel.Velocity.Enabled = diagram.Arrowhead.Length != 0;
            SetDiagramPath(panel.Arrowhead, diagram.Arrowhead);
            panel.Arrowhead.Enabled = panel.Velocity.Enabled;
            panel.OriginRay.SetPosition(0, DiagramPoint(diagram.Feet));
            panel.OriginRay.SetPosition(1, DiagramPoint(diagram.Origin));
            SetDiagramDot(panel.Origin, diagram.Origin);
            SetDiagramDot(panel.Feet, diagram.Feet);
            panel.Contact.Transform.localPosition = DiagramPoint(diagram.Contact);
            SetDiagramPath(panel.Arc, diagram.Arc);
            // The arc also needs an alignment, the same value the angle text depends on.
            panel.Arc.Enabled = diagram.Arc.Length != 0 &&
                sample.Alignment != null;
            var warningColor = IronBootsWarningColor(IronBootsWarning.Evaluate(sample));
            // A single arc material is created lazily and then recoloured through `_Color`. The
            // angle text uses the warning colour blended 30% toward white.
            var arcMaterial = ironBootsArcMaterial
                ??= ColorMaterial(hitbox.shader, warningColor);
            arcMaterial.SetColor("_Color", warningColor);
            panel.Arc.Material = arcMaterial;
            panel.Angle.color = Color.Lerp(warningColor, Color.white, 0.3f);
            panel.Angle.text = sample.Alignment == null
                ? string.Empty
                : FormattableString.Invariant($"{sample.Alignment.Value.AngleDegrees:F0} deg");
            panel.Angle.transform.localPosition =
                DiagramPoint(diagram.AngleLabel) + Vector3.back * 0.004f;
            // An explicitly assigned colour index wins. Otherwise `PoolGeneration` modulo the
            // material count picks the material. Example: 5 materials and generation 12 give index
            // 2.
            var materialIndex = (int)(sample.Structure.PoolGeneration %
                (uint)structureMaterials.Length);
            var structureMaterial = structureColors.TryGetValue(sample.Structure,
                out var assignedColor) ? structureMaterials[assignedColor]
                : structureMaterials[materialIndex];
            panel.Box.Material = structureMaterial;
            panel.OriginRay.Material = structureMaterial;
            panel.Origin.Material = structureMaterial;
        }
        // The last-contact label tracks `Retained` on every frame, independent of whether the
        // sample changed.
        if (panel.LastContact.gameObject.activeSelf != retained)
            panel.LastContact.gameObject.SetActive(retained);
        if (!panel.Root.activeSelf) panel.Root.SetActive(true);
    }
#endif

    /// <summary>
    /// The diagram is parented to `anchor` and scaled by the style. The local `Line` hides the
    /// member `Line` so that every stroke lands under `diagram` with the Iron Boots stroke and outline.
    /// </summary>
    private IronBootsPanel CreateIronBootsPanel() {
        var panel = Child(anchor, "Iron Boots diagram");
        var diagram = panel.transform;
        diagram.localScale = Vector3.one * ironBootsStyle.Scale;
        HudLine Line(string name, Material material, float width, DrawOrder order, params Vector3[] points) =>
            this.Line(diagram, name, material, width * ironBootsStyle.LineWidthScale,
                ironBootsStyle.LineOutlineThicknessMeters, order, points);
        var box = Line("Box cross-section", hitbox, 0.0016f, DrawOrder.Wireframe);
        box.Loop = true;
        var player = Line("Player profile", hitbox, 0.0018f, DrawOrder.Wireframe);
        player.Loop = true;
        var foot = Line("Foot collider section", hitbox, 0.0014f, DrawOrder.Wireframe);
        foot.Loop = true;
        var velocity = Line("VR velocity", hitbox, 0.0022f, DrawOrder.StructurePush,
            Vector3.zero, Vector3.one);
        // The arrowhead starts with no points and receives its path from `SetDiagramPath`.
        var arrowhead = Line("Velocity arrowhead", hitbox, 0.0022f, DrawOrder.StructurePush);
        var origin = Line("Ray to structure origin", hitbox, 0.0022f, DrawOrder.StructurePush,
            Vector3.zero, Vector3.one);
        // The origin and feet markers are short, wide lines that `SetDiagramDot` makes nearly zero
        // in length, so they render as dots.
        var originPoint = Line("Structure origin", hitbox, 0.0055f, DrawOrder.LiveRim,
            Vector3.zero, Vector3.one);
        var feet = Line("Feet", hitbox, 0.0055f, DrawOrder.LiveRim,
            Vector3.zero, Vector3.one);
        var contact = Line("Contact on box surface", hitbox, 0.0012f, DrawOrder.LiveRim,
            Arc(0.006f, 24));
        var arc = Line("Approach angle arc", hitbox, 0.0018f, DrawOrder.LiveFace);
        var angle = CreateHudLabel(diagram, "Approach angle", new(8f, 4f),
            TextAlignmentOptions.Center, ironBootsStyle.TextFontSize,
            ironBootsStyle.TextOutlineWidth);
        // The label is placed above the diagram and stays hidden until a retained contact is
        // shown.
        var last = CreateHudLabel(diagram, "Last contact", new(28f, 4f),
            TextAlignmentOptions.Center, ironBootsStyle.TextFontSize,
            ironBootsStyle.TextOutlineWidth);
        last.text = "Last contact";
        last.transform.localPosition = new(0f, 0.095f, -0.004f);
        last.gameObject.SetActive(false);
        return new(panel, box, player, foot, velocity, arrowhead, origin, originPoint,
            feet, contact, arc, angle, last);
    }

    /// <summary>
    /// Maps 2D diagram points onto z = 0 and changes the point count only when it differs.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private static void SetDiagramPath(HudLine line, System.Numerics.Vector2[] points) {
        if (line.PositionCount != points.Length) line.PositionCount = points.Length;
        for (var point = 0; point < points.Length; point++)
            line.SetPosition(point, DiagramPoint(points[point]));
    }
#endif

    /// <summary>
    /// The two points lie 0.0008 apart, so the wide line with its end caps appears as a dot centred
    /// on the point.
    /// </summary>
    private static void SetDiagramDot(HudLine line, System.Numerics.Vector2 point) {
        var position = DiagramPoint(point);
        line.SetPosition(0, position + Vector3.left * 0.0004f);
        line.SetPosition(1, position + Vector3.right * 0.0004f);
    }

#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private static Vector3 DiagramPoint(System.Numerics.Vector2 point) => new(point.X, point.Y, 0f);
#endif

    /// <summary>
    /// Physics strokes scale their width by `LineWidthScale` and use the physics outline thickness.
    /// The heading tape calls the other overload to pass its own width and outline.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
    private HudLine Line(Transform parent, string name, Material material, float width,
        DrawOrder order, params Vector3[] points) =>
        Line(parent, name, material, width * physicsStyle.LineWidthScale,
            physicsStyle.LineOutlineThicknessMeters, order, points);
#endif

#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private HudLine Line(Transform parent, string name, Material material, float width,
        float outlineThickness, DrawOrder order, params Vector3[] points) {
        var baseOrder = (int)order * 2;
        var lineRenderer = CreateLineRenderer(Child(parent, name), material, width, baseOrder + 1);
        var outlineRenderer = CreateLineRenderer(Child(lineRenderer.transform, "Black outline"), lineOutline,
            width + 2f * outlineThickness, baseOrder);
        var line = new HudLine(lineRenderer, outlineRenderer, width, outlineThickness) { PositionCount = points.Length };
        for (var pointIndex = 0; pointIndex < points.Length; pointIndex++) line.SetPosition(pointIndex, points[pointIndex]);
        return line;
    }
#endif

    /// <summary>
    /// Positions are local to the owner, so lines follow their parent transforms. Width is constant
    /// along the line, and the 5 cap vertices round each end unless `CapVertices` is later set to
    /// 0.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private static LineRenderer CreateLineRenderer(GameObject owner, Material material, float width, int sortingOrder) {
        var lineRenderer = owner.AddComponent<LineRenderer>();
        lineRenderer.useWorldSpace = false;
        lineRenderer.sharedMaterial = material;
        lineRenderer.sortingOrder = sortingOrder;
        lineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lineRenderer.receiveShadows = false;
        lineRenderer.allowOcclusionWhenDynamic = false;
        lineRenderer.startWidth = width;
        lineRenderer.endWidth = width;
        lineRenderer.numCapVertices = 5;
        return lineRenderer;
    }
#endif
}
