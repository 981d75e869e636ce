using UnityEngine;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
#if REPEATED_COPY // built from FlightHudView.ConstructorAndDraw.cs
    private void DrawImpulses(FlightHudFrame frame, Quaternion worldToView, Vector3? capsuleCenter)
    {
        DrawPush(totalArrow, worldToView * ToUnity(frame.CombinedImpulseWorld));
        if (gravityArrow is not null)
        {
            // With no capsule center, the root goes to the origin and a zero impulse is passed,
            // which hides the arrow.
            gravityArrow.Root.localPosition = capsuleCenter.GetValueOrDefault();
            DrawPush(gravityArrow, capsuleCenter is null ? Vector3.zero : worldToView * ToUnity(frame.GravityImpulseWorld), narrowHead: true);
        }
        if (branches.Length == 0)
            return;
        // Only touching structures are considered. Those with an impulse come first, then larger
        // pushes. Pool generation and instance id break ties, so equal entries keep the same order
        // from frame to frame. At most two are kept.
        var visibleStructures = frame.Structures
            .Where(item => item.Touching)
            .OrderByDescending(item => item.HasImpulse)
            .ThenByDescending(item => item.PushWorld.LengthSquared())
            .ThenBy(item => item.Key.PoolGeneration)
            .ThenBy(item => item.Key.InstanceId)
            .Take(2)
            .ToArray();
        for (var index = 0; index < branches.Length; index++)
        {
            if (index >= visibleStructures.Length)
            {
                // A zero vector falls below the .4 threshold in DrawPush, so spare branches are
                // hidden, not left over from the last frame.
                DrawPush(branches[index], Vector3.zero);
                continue;
            }
            var structure = visibleStructures[index];
            var renderedOffset = perStructureImpulseAtContact
                ? structure.ImpulseContactOffset(frame.GeometryTick) : null;
            var branch = branches[index];
            branch.Root.localPosition = worldToView * ToUnity(renderedOffset ?? new()); DrawPush(branch, worldToView * ToUnity(structure.PushWorld), StructureMaterial(structure.Key), narrowHead: true);
        }
    }
#endif

#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
    private Material StructureMaterial(StructureKey key) => structureMaterials[structureColors[key]];
#endif

#if REPEATED_COPY // built from FlightHudView.ConstructorAndDraw.cs
    private Arrow CreateArrow(Transform parent, string name, Material material, float width, DrawOrder order, bool badge = false)
    {
        var group = Child(parent, name).transform;
        return new(group, Line(group, "Shaft", material, width, order, [Vector3.zero, Vector3.up]),
            Line(group, "Head", material, width, order, [Vector3.left, Vector3.up, Vector3.right]),
            badge ? Line(group, "Structure circle", material, width, order, Arc(.007f, 24)) : null);
    }
#endif

    private void DrawStructureVelocities(FlightHudFrame frame,
        IReadOnlyDictionary<StructureKey, HudStructureVelocity>? velocities, Quaternion worldToView, Quaternion bodyToView)
    {
        var structureUsed = 0;
        if (showStructureVelocity && velocities is not null)
            foreach (var structure in frame.Structures)
                if (velocities.TryGetValue(structure.Key, out var velocity))
                    DrawVelocityArrow(
                        structure.Key, velocity.CenterOffset, velocity.RelativeVelocity, worldToView, ref structureUsed);
        var breakUsed = 0;
        if (showVelocityOnBreak)
            foreach (var structureBreak in frame.Breaks)
                if (structureBreak.PlayerContact?.Placement is { } contact && structureBreak.PlayerContact.RelativeVelocityWorld is { } relativeVelocity)
                {
                    var rotation = LossRotation(contact, bodyToView);
                    var playerPosition = rotation * ToUnity(contact.Offset(structureBreak.PlayerContact.CenterWorld));
                    // When both hit-score velocities exist, two arrows are drawn: the structure's
                    // at the contact point and the player's at the hitbox center. Otherwise one
                    // arrow shows the body's relative velocity.
                    if (structureBreak.HitScore is { PlayerVelocity: { } playerVelocity, StructureVelocity: { } structureVelocity })
                    {
                        DrawBreakVelocity(StructureMaterial(structureBreak.Key), playerPosition, rotation * ToUnity(structureVelocity), ref breakUsed);
                        var hitboxPosition = contact.Player is { } player
                            ? rotation * ToUnity(contact.Offset(player.Center)) : playerPosition;
                        DrawBreakVelocity(hitbox, hitboxPosition, rotation * ToUnity(playerVelocity), ref breakUsed);
                    }
                    else
                        DrawBreakVelocity(StructureMaterial(structureBreak.Key), playerPosition, rotation * ToUnity(relativeVelocity), ref breakUsed);
                }
        HideUnused(velocityArrows, structureUsed);
        HideUnused(breakVelocityArrows, breakUsed);
    }

#if REPEATED_COPY // built from FlightHudView.ConstructorAndDraw.cs
    private void DrawBreakVelocity(Material color, Vector3 position, Vector3 velocity, ref int used)
    {
        var speed = velocity.magnitude;
        // Slow or non-finite velocities return before taking a pool slot, so they consume no
        // arrow.
        if (!float.IsFinite(speed) || speed < MinimumArrowSpeed) return;
        if (used == breakVelocityArrows.Count)
        {
            var arrow = CreateArrow(physicsRoot, "Break velocity", color, .002f, DrawOrder.StructureVelocity);
            arrow.Shaft.CapVertices = 0;
            breakVelocityArrows.Add(arrow);
        }
        var instance = breakVelocityArrows[used++];
        instance.Root.localPosition = position;
        instance.Shaft.Material = color;
        instance.Head.Material = color;
        // Example: 4 m/s gives 4 * .15 * .085 = .051. The .008 floor applies below about .63 m/s,
        // and the .14 cap applies above about 11 m/s.
        var length = Mathf.Clamp(speed * .15f * .085f, .008f, .14f);
        var direction = velocity / speed;
        var head = Mathf.Min(length * .45f, .014f);
        SetArrowDirection(instance, direction, length, head, head * .55f);
        // dashCount is always a multiple of 4: one dash per .012 of length, clamped to 1..12
        // dashes. Example: length .051 gives ceil(4.25) = 5 dashes, which is 20 segments and 21
        // points.
        var dashCount = 4 * Mathf.Clamp(Mathf.CeilToInt(length / .012f), 1, 12);
        // This must follow SetArrowDirection, which only moved shaft point 1 to the tip. The loop
        // below rewrites every shaft point, so the dashed shaft still ends at the tip.
        instance.Shaft.PositionCount = dashCount + 1;
        for (var index = 0; index <= dashCount; index++)
            instance.Shaft.SetPosition(index, direction * (length * index / dashCount));
        if (!breakDashCurves.TryGetValue(dashCount, out var widths))
        {
            var keys = new Keyframe[dashCount + 1];
            for (var index = 0; index <= dashCount; index++)
                keys![index] = new((float)index / dashCount, index % 4 is 1 or 2 ? 1 : 0);
            breakDashCurves[dashCount] = widths = new(keys);
        }
        instance.Shaft.SetWidthCurve(widths);
        instance.Root.gameObject.SetActive(true);
    }
#endif

#if REPEATED_COPY // built from FlightHudView.ConstructorAndDraw.cs
    private void DrawVelocityArrow(
        StructureKey key, Vector3 offset, Vector3 velocity, Quaternion rotation, ref int used)
    {
        var speed = velocity.magnitude;
        if (!float.IsFinite(speed) || speed < MinimumArrowSpeed) return;
        var length = Mathf.Clamp(speed * .15f * .085f, .008f, .14f);
        DrawMotionArrow(velocityArrows, ref used, StructureMaterial(key),
            rotation * offset, rotation * (velocity / speed), length, DrawOrder.StructureVelocity);
    }
#endif

    private void DrawMotionArrow(
        List<Arrow> pool, ref int used, Material color, Vector3 position, Vector3 direction, float length, DrawOrder order)
    {
        // Pools grow by one arrow when all are in use. Name and width are set at creation, while
        // material and pose are reset on every draw.
        if (used == pool.Count)
        {
            var normal = order == DrawOrder.StructureNormalSpeed;
            pool.Add(CreateArrow(physicsRoot, normal ? "Normal speed" : "Relative velocity",
                color, normal ? .0025f : .002f, order));
        }
        var instance = pool[used++];
        instance.Root.localPosition = position;
        instance.Shaft.Material = color;
        instance.Head.Material = color;
        var head = Mathf.Min(length * .45f, .014f);
        SetArrowDirection(instance, direction, length, head, head * .55f);
        instance.Root.gameObject.SetActive(true);
    }

    /// <summary>
    /// Arrows past the used count are deactivated. Pools never shrink.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.FlickDisplayAndFlightPath.cs
    private static void HideUnused(List<Arrow> arrows, int used)
    {
        for (var index = used; index < arrows.Count; index++)
            arrows[index].Root.gameObject.SetActive(false);
    }
#endif

#if REPEATED_COPY // built from FlightHudView.FlickDisplayAndFlightPath.cs
    private static void DrawPush(Arrow arrow, Vector3 impulse, Material? color = null, bool narrowHead = false)
    {
        var magnitude = impulse.magnitude;
        // Pushes below .4 or with a non-finite length are hidden, along with the badge.
        var visible = float.IsFinite(magnitude) && magnitude >= .4f;
        arrow.Shaft.Enabled = visible;
        arrow.Head.Enabled = visible;
        if (arrow.Badge is { } line) line.Enabled = visible;
        if (!visible) return;
        var direction = impulse / magnitude;
        // Length runs from .019 to .096. Example: half of FullArrowImpulse gives .019 + .0385 =
        // .0575.
        var length = .019f + .077f * Mathf.Clamp01(magnitude / FullArrowImpulse);
        SetArrowDirection(
            arrow, direction, length, narrowHead ? .012f : .016f,
            narrowHead ? .006f : .0095f);
        // Color and badge placement are applied only to arrows that have a badge. Other arrows
        // keep the material they were created with.
        if (color is not null && arrow.Badge is { } badge)
        {
            arrow.Shaft.Material = color;
            arrow.Head.Material = color;
            // The badge sits at the tip, pulled .003 back along -z.
            badge.Transform.localPosition = direction * length + Vector3.back * .003f;
        }
    }
#endif

#if REPEATED_COPY // built from FlightHudView.FlickDisplayAndFlightPath.cs
    private static void SetArrowDirection(
        Arrow arrow, Vector3 direction, float length, float headLength, float headWidth)
    {
        var tip = direction * length;
        // The head spreads sideways within the view plane. When the direction is within about 10°
        // of forward, the cross product is too short, so up is used instead.
        var side = Vector3.Cross(direction, Vector3.forward);
        if (side.sqrMagnitude < .03f) side = Vector3.Cross(direction, Vector3.up);
        side = side.normalized * headWidth;
        var back = tip - direction * headLength;
        arrow.Shaft.SetPosition(1, tip);
        arrow.Head.SetPosition(0, back + side);
        arrow.Head.SetPosition(1, tip);
        arrow.Head.SetPosition(2, back - side);
    }
#endif

    private Marker GetMarker(List<Marker> pool, int index, bool lost)
    {
        // Callers must request indices in order. Only one marker is added per call, so index must
        // not exceed pool.Count.
        if (index < pool.Count) return pool[index];
        var root = Child(physicsRoot, lost ? "Lost contact" : "Live contact");
        var radius = lost ? .017f : .01f;
        var segments = lost ? 72 : 24;
        var arc = Arc(radius, segments);
        var faceOrder = lost ? DrawOrder.LossFace : DrawOrder.StructureNormalSpeed;
        var rimOrder = lost ? DrawOrder.LossRim : DrawOrder.LiveRim;
        // This is a placeholder material. DrawMarker sets the real color on every draw.
        var structureColor = structureMaterials[0];
        var rim = Line(root.transform, "Outline", structureColor, .0024f, rimOrder, arc);
        var face = Line(root.transform, "Contact face", structureColor, .0018f, faceOrder, Arc(radius + .006f, segments));
        var span = Line(root.transform, "Contact span", structureColor, .0022f, faceOrder,
            [Vector3.zero, Vector3.one]);
        var dot = Line(root.transform, "Contact point", structureColor, lost ? .005f : .009f,
            rimOrder, [Vector3.left * .001f, Vector3.right * .001f]);
        if (lost)
        {
            var widths = DashWidth();
            rim.SetWidthCurve(widths);
            face.SetWidthCurve(widths);
        }
        pool.Add(new(root, rim, dot, face, span));
        return pool[index];
    }

    private static void DrawMarker(Marker marker, HudContactPatch patch, Vector3 position,
        Quaternion directionToHud, Material color, bool measured)
    {
        marker.Root.transform.localPosition = position;
        marker.Rim.Material = color;
        marker.Face.Material = color;
        marker.Dot.Material = color;
        marker.Dot.Enabled = measured;
        marker.Face.Enabled = patch.BodyNormal is not null;
        // The face ring lies in the XY plane, so its +z is turned onto the contact normal in HUD
        // space.
        if (patch.BodyNormal is { } normal)
            marker.Face.Transform.localRotation = Quaternion.FromToRotation(
                Vector3.forward, directionToHud * ToUnity(normal));
        marker.Root.SetActive(true);
    }

#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
    private static void HideUnused(List<Marker> pool, int used)
    {
        for (var index = used; index < pool.Count; index++) pool[index].Root.SetActive(false);
    }
#endif

#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
    private string Status(FlightHudFrame frame, string? outcome, bool missingLocation)
    {
        var lines = new List<string>();
        if (!frame.ObserverAvailable)
            lines.Add("Contact data unavailable");
        if (frame.TouchingCount > 1)
        {
            var text = $"{frame.TouchingCount} touching, {frame.MeasuredCount} measured";
            // Only two branches are drawn, so any other touching structures are counted here.
            if (branches.Length != 0 && frame.TouchingCount > 2)
                text += $", +{frame.TouchingCount - 2} more";
            lines.Add(text);
        }
        if (frame.PartialImpulse)
            lines.Add(frame.MeasuredCount == 0 ? "Impulse unavailable" : "Partial impulse");
        if (missingLocation)
            lines.Add("Contact location unavailable");
        if (outcome is not null) lines.Add(outcome);
        return string.Join("\n", lines);
    }
#endif

    private Material ColorMaterial(Shader shader, Color color)
    {
        var material = new Material(shader);
        Keep(material);
        material.SetColor("_Color", color);
        // No culling, ZTest Always, no depth writes, and queue 4000 draw these lines over the
        // scene from both sides. Each material goes through Keep so Dispose can destroy it.
        material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        material.SetInt("_ZWrite", 0);
        material.renderQueue = 4000;
        return material;
    }
#if REPEATED_COPY // built from FlightHudView.FlickDisplayAndFlightPath.cs
    private static GameObject Child(Transform parent, string name)
    {
        var value = new GameObject(name);
        // Passing false keeps the child at local identity under the parent.
        value.transform.SetParent(parent, false);
        return value;
    }
#endif

    private static Vector3[] Arc(float radius, int segments)
    {
        // segments + 1 points: the last one repeats the first and closes the loop. segments must
        // be above zero.
        var points = new Vector3[segments + 1];
        for (var index = 0; index <= segments; index++)
        {
            var angle = index * (2 * Mathf.PI / segments);
            points[index] = new(radius * Mathf.Cos(angle),
                radius * Mathf.Sin(angle), 0);
        }
        return points;
    }

    private static AnimationCurve DashWidth(int dashCount = LossDashes)
    {
        // Four keys per dash, 6 by default, for 25 keys. Width is 1 up to .55 of each dash, falls
        // to 0 by .59, stays 0 until .96, then rises for the next dash.
        var keys = new Keyframe[dashCount * 4 + 1];
        for (var index = 0; index <= dashCount; index++)
        {
            keys[index * 4] = new((float)index / dashCount, 1);
            if (index != dashCount)
            {
                keys[index * 4 + 1] = new((index + .55f) / dashCount, 1);
                keys[index * 4 + 2] = new((index + .59f) / dashCount, 0);
                keys[index * 4 + 3] = new((index + .96f) / dashCount, 0);
            }
        }
        return new(keys);
    }

#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
    private static Vector3 ToUnity(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
#endif
#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
    private static Quaternion ToUnity(System.Numerics.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
#endif

    public void Dispose()
    {
        if (root != null)
        {
            // Destroy takes effect at the end of the frame. Deactivating first hides the HUD right
            // away.
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
        }
        // Materials made with new Material are not destroyed along with the GameObject, so they
        // are destroyed here.
        foreach (var material in materials)
            if (material != null) UnityEngine.Object.Destroy(material);
        materials.Clear();
    }

#if REPEATED_COPY // built from FlightHudView.FlickDisplayAndFlightPath.cs
    private void DrawFlightPath(Transform headset, HudMotionSample? motion, Vector3? playerCenter,
        HitWarningMotion? playerPath)
    {
        var direction = motion is { } sample ? FighterFlightPath.Direction(sample.LinearVelocityWorld) : null;
        // IsMoving also receives last frame's result for the flight path.
        flightPathShown = direction is not null && FighterFlightPath.IsMoving(
            motion!.Value.SpeedMetersPerSecond, flightPathShown);
        if (!flightPathShown || direction is not { } travel) { HideFlightPath(); return; }
        var body = playerCenter ?? headset.position;
        Vector3? hudOrigin = heldStyle.InPhysicsHud ? body : null;
        DrawPredictedPath(ref flightPathLine, flightPathStyle.ShowPredictedPath, playerPath, body,
            flightPathStyle.PredictedPathSeconds, hitbox, flightPathStyle.PathWidth,
            flightPathStyle.PathOutlineWidth, flightPathStyle.DistanceMeters, hudOrigin,
            scenePlayerValid ? scenePlayerOffsets : null);
        var directionToHud = ToUnity(travel);
        if (!flightPathStyle.ShowReticle
            || !TryPlaceReticle(headset, body, directionToHud, flightPathStyle.DistanceMeters,
                out var position, out var rotation))
        { HideReticle(); return; }
        var marker = flightPathMarker ??= CreateFlightPathMarker();
        marker.SetPositionAndRotation(position, rotation);
        if (!marker.gameObject.activeSelf) marker.gameObject.SetActive(true);
    }
#endif

    private static bool TryPlaceReticle(Transform headset, Vector3 origin, Vector3 travel, float distance,
        out Vector3 position, out Quaternion rotation)
    {
        position = origin + travel * distance;
        rotation = Quaternion.identity;
        var toward = position - headset.position;
        var distanceToMarker = toward.magnitude;
        // No reticle is placed when it would sit within 5 cm of the headset or the distance is
        // non-finite. This also keeps the division below away from zero.
        if (!float.IsFinite(distanceToMarker) || distanceToMarker < .05f) return false;
        var direction = toward / distanceToMarker;
        if (!FighterFlightPath.InView(ToNumerics(direction), ToNumerics(headset.forward))) return false;
        // LookRotation needs an up vector that is not parallel to the view direction. Within about
        // 5.7° of vertical, the headset's up is used.
        var up = Mathf.Abs(direction.y) > .995f ? headset.up : Vector3.up;
        rotation = Quaternion.LookRotation(direction, up);
        return true;
    }

    private void DrawPredictedPath(ref HudLine? line, bool enabled, HitWarningMotion? motion, Vector3 origin,
        float seconds, Material color, float width, float outline, float distance, Vector3? hudOrigin = null,
        System.Numerics.Vector3[]? precomputed = null)
    {
        if (!enabled || motion is not { } path) { if (line is not null) line.Enabled = false; return; }
        if (line is null)
        {
            // The width scale is fixed when the line is first created. Later changes to distance
            // do not resize an existing line.
            var scale = hudOrigin is null ? FighterFlightPath.ApparentScale(distance) / HudPlaneMeters : 1;
            line = Line(root.transform, "Predicted path", color,
                width * scale, outline * scale, DrawOrder.InstrumentLines, new Vector3[24]);
        }
        // Array.CopyTo throws if precomputed is longer than pathOffsets.
        if (precomputed is not null) precomputed.CopyTo(pathOffsets, 0);
        else FighterFlightPath.SamplePath(path, seconds, pathOffsets);
        // In HUD mode, points are placed relative to the HUD center and scaled by .085, then hung
        // from the anchor. Example: an origin 2 m from the center lands .17 from the anchor.
        var sceneOrigin = hudOrigin is { } center ? (origin - center) * .085f : Vector3.zero;
        for (var index = 0; index < pathOffsets.Length; index++)
        {
            var offset = pathOffsets[index];
            var local = new Vector3(offset.X, offset.Y, offset.Z);
            if (hudOrigin is null)
                line.SetPosition(index, origin + local);
            else
            {
                var scenePoint = sceneOrigin + local * .085f;
                line.SetPosition(index, anchor!.position + scenePoint);
            }
        }
        line.Material = color;
        line.Enabled = true;
    }

#if REPEATED_COPY // built from FlightHudView.FlickDisplayAndFlightPath.cs
    private void HideFlightPath()
    { HideReticle(); if (flightPathLine is not null) flightPathLine.Enabled = false; }
#endif

#if REPEATED_COPY // built from FlightHudView.FlickDisplayAndFlightPath.cs
    private void HideReticle() { if (flightPathMarker != null && flightPathMarker.gameObject.activeSelf) flightPathMarker.gameObject.SetActive(false); }
#endif
#if REPEATED_COPY // built from FlightHudView.FlickDisplayAndFlightPath.cs
    private static System.Numerics.Vector3 ToNumerics(Vector3 value) => new(value.x, value.y, value.z);
#endif

#if REPEATED_COPY // built from FlightHudView.HeldPaths.cs
    private Transform CreateFlightPathMarker()
    {
        var marker = Child(root.transform, "Flight path marker").transform;
        var color = ColorMaterial(hitbox.shader, ToColor(flightPathStyle.LineColor));
        var scale = FighterFlightPath.ApparentScale(flightPathStyle.DistanceMeters);
        var size = flightPathStyle.SizeMeters * scale;
        var lineWidth = flightPathStyle.LineWidth * scale / .84f;
        var outline = flightPathStyle.LineOutlineWidth * scale / .84f;
        void AddLine(string name, Vector3[] points) => Line(
            marker, name, color, lineWidth, outline, DrawOrder.InstrumentLines, points);
        AddLine("Circle", Arc(size, 32));
        AddLine("Left wing", [new(-size, 0, 0), new(-2 * size, 0, 0)]);
        AddLine("Right wing", [new(size, 0, 0), new(2 * size, 0, 0)]);
        AddLine("Fin", [new(0, size, 0), new(0, 1.6f * size, 0)]);
        return marker;
    }
#endif

#if REPEATED_COPY // built from FlightHudView.HeldPaths.cs
    private void DrawHeldStructures(Transform headset, IReadOnlyList<HudHeldStructure>? held, Vector3? playerCenter)
    {
        var markerUsed = 0; var pathUsed = 0;
        if (held is not null)
            foreach (var item in held)
            {
                var velocity = item.VelocityWorld;
                var direction = FighterFlightPath.Direction(new(velocity.x, velocity.y, velocity.z));
                heldShown.TryGetValue(item.Key, out var wasVisible);
                var visible = direction is not null && FighterFlightPath.IsMoving(velocity.magnitude, wasVisible);
                heldShown[item.Key] = visible;
                if (!visible || direction is not { } travel) continue;
                var color = StructureMaterial(item.Key);
                Vector3? sceneCenter = null;
                if (heldStyle.InPhysicsHud)
                    sceneCenter = playerCenter ?? headset.position;
                // The horizon test is written as !(horizon < .04), so a NaN horizon still draws
                // the path. The path is skipped only when a horizon is recorded and is below .04.
                if (heldStyle.ShowPredictedPath && (!sceneStructureHorizon.TryGetValue(item.Key, out var horizon) || !(horizon < .04f)))
                {
                    // A null slot is reserved. DrawPredictedPath creates the line through ref, and
                    // it is stored back below.
                    if (pathUsed == heldPaths.Count) heldPaths.Add(null);
                    var path = heldPaths[pathUsed];
                    DrawPredictedPath(ref path, true, item.Motion, item.CenterWorld, heldStyle.PredictedPathSeconds, color,
                        heldStyle.PathWidth, heldStyle.PathOutlineWidth, heldStyle.DistanceMeters, sceneCenter,
                        sceneCenter is null || !sceneStructureOffsets.TryGetValue(item.Key, out var trace) ? null : trace);
                    heldPaths[pathUsed++] = path!;
                }
                var directionToHud = ToUnity(travel);
                if (sceneCenter is { } sceneAnchor)
                {
                    // The offset along the travel direction is capped at HudReticleGapMeters.
                    var physicsHudScale = Mathf.Min(heldStyle.DistanceMeters * .085f,
                        HudReticleGapMeters);
                    var position = anchor!.position + (item.CenterWorld - sceneAnchor) * .085f
                        + directionToHud * physicsHudScale;
                    var toward = position - headset.position;
                    // A near-zero look vector would make LookRotation degenerate, so identity is
                    // used.
                    var rotation = toward.sqrMagnitude > 1e-6f
                        ? Quaternion.LookRotation(toward, Vector3.up) : Quaternion.identity;
                    if (heldStyle.ShowReticle)
                    {
                        if (markerUsed == heldMarkers.Count) heldMarkers.Add(CreateHeldMarker());
                        var indicator = heldMarkers[markerUsed++];
                        indicator.Material = color;
                        indicator.Transform.SetPositionAndRotation(position, rotation);
                        indicator.Enabled = true;
                    }
                    // In HUD mode, the world-space reticle placement below is skipped.
                    continue;
                }
                if (!TryPlaceReticle(headset, item.CenterWorld, directionToHud, heldStyle.DistanceMeters,
                    out var placedPosition, out var placedRotation)) continue;
                if (heldStyle.ShowReticle)
                {
                    if (markerUsed == heldMarkers.Count) heldMarkers.Add(CreateHeldMarker());
                    var indicator = heldMarkers[markerUsed++];
                    indicator.Material = color;
                    indicator.Transform.SetPositionAndRotation(placedPosition, placedRotation);
                    indicator.Enabled = true;
                }
            }
        for (var index = markerUsed; index < heldMarkers.Count; index++) heldMarkers[index].Enabled = false;
        for (var index = pathUsed; index < heldPaths.Count; index++) if (heldPaths[index] is not null) heldPaths[index].Enabled = false;
        // Keys no longer held are collected first, because heldShown cannot be changed while its
        // keys are being enumerated.
        heldStale.Clear();
        foreach (var key in heldShown.Keys) if (held is null || !held.Any(item => item.Key == key)) heldStale.Add(key);
        foreach (var key in heldStale) heldShown.Remove(key);
    }
#endif

#if REPEATED_COPY // built from FlightHudView.HeldPaths.cs
    private HudLine CreateHeldMarker()
    {
        // Inside the physics HUD, no apparent-distance scale or .84 division is applied, and size
        // shrinks to .4.
        var scale = heldStyle.InPhysicsHud ? 1 : FighterFlightPath.ApparentScale(heldStyle.DistanceMeters);
        var size = heldStyle.SizeMeters * (heldStyle.InPhysicsHud ? .4f : scale);
        var lineWidth = heldStyle.LineWidth * scale / (heldStyle.InPhysicsHud ? 1 : .84f);
        var outline = heldStyle.LineOutlineWidth * scale / (heldStyle.InPhysicsHud ? 1 : .84f);
        return Line(root.transform, "Held structure marker",
            structureMaterials[0], lineWidth, outline, DrawOrder.InstrumentLines,
            Arc(size, 32));
    }
#endif
}
