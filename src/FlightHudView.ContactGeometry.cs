using MelonLoader;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
namespace RumbleFlightTrainer;
internal sealed partial class FlightHudView : IDisposable
{
#if REPEATED_COPY // built from FlightHudView.HeldPaths.cs
    private PathOutputs RunScene(
        IReadOnlyList<HudHeldStructure> held,
        List<PathStructure2> bodies,
        UnityEngine.Vector3 center,
        HitWarningMotion motion,
        IPathWorld pathWorld,
        float seconds,
        int samples,
        bool withWarningOutputs = false
    ) {
        bodies.Clear();
        if (held is not null) {
            foreach (var item in held) {
                // Massless items are skipped here and in ComputeScene. Both loops must keep the
                // same filter, or body indices stop matching.
                if (item.Mass <= 0) continue;
                bodies.Add(new(
                    ToNumerics(item.CenterWorld), ToNumerics(item.VelocityWorld),
                    item.Mass, item.ContactExtent, item.Hold, item.Flick,
                    item.Rotation, ToNumerics(item.AngularVelocity), item.Inertia,
                    item.Sphere && item.Hull is null, ToNumerics(item.HalfExtents), item.Grounded,
                    item.InContact, item.Material, item.Hull, item.Hold2,
                    ToNumerics(item.Acceleration), ToNumerics(item.AngularAcceleration),
                    item.HasAcceleration));
            }
        }
        var moving = motion.Acceleration.Y > -1f;
        var outputs = new PathOutputs(bodies.Count, samples);
        var warningOutputs = withWarningOutputs ? new PathOutputs(bodies.Count, WarningSamples) : null;
        // The warning run reuses the same list of bodies, so its structure indices line up with
        // `outputs` for ReleasedPaths.Apply. Its 0.4 s horizon must match the .4f used in
        // TestPredictedHits.
        PathScene2.Run(
            new(ToNumerics(center), motion.Velocity, moving, !motion.NoMovementInput),
            CollectionsMarshal.AsSpan(bodies), pathWorld, seconds, outputs,
            PathScene2.CarriedPlayerMass, warningOutputs);
        if (held is not null && ReleasedPredictor.Active is { } predictor) {
            ReleasedPaths.Apply(predictor, held, bodies, outputs, seconds, ToNumerics(center));
            if (warningOutputs is not null)
                ReleasedPaths.Apply(predictor, held, bodies, warningOutputs, 0.4f, ToNumerics(center));
        }
        if (withWarningOutputs) sceneWarningOutputs = warningOutputs;
        return outputs;
    }
#endif
#if REPEATED_COPY // built from FlightHudView.HeldPaths.cs
    private void TestPredictedHits(
        IReadOnlyList<HudHeldStructure>? held,
        UnityEngine.Vector3? playerCenter,
        HitWarningMotion? playerPath,
        IPathWorld pathWorld,
        Action<IReadOnlyList<HudHeldStructure>, PathOutputs, float>? predictedHits
    ) {
        if (predictedHits is null || held is null || held.Count == 0 ||
            playerCenter is not { } center || playerPath is not { } motion) return;
        // Reuses the warning outputs ComputeScene stored this frame. Otherwise a separate 0.4 s
        // run fills `warningRunBodies`, and it does not overwrite `sceneWarningOutputs` because
        // `withWarningOutputs` is false.
        var warning = sceneWarningOutputs ?? RunScene(held, warningRunBodies, center, motion,
            pathWorld, .4f, WarningSamples);
        predictedHits(held, warning, .4f);
    }
#endif
#if REPEATED_COPY // built from FlightHudView.HeldPaths.cs
    private void ComputeScene(
        IReadOnlyList<HudHeldStructure>? held,
        UnityEngine.Vector3? playerCenter,
        HitWarningMotion? playerPath,
        IPathWorld pathWorld,
        Func<HudHeldStructure, PathOutputs, int, float, float?>? impactFinder
    ) {
        // Everything is cleared before the early return, so a frame with no player position leaves
        // no stale paths, impacts or horizons behind.
        scenePlayerValid = false;
        sceneOutputs = sceneWarningOutputs = null;
        sceneStructureOffsets.Clear();
        sceneStructureHorizon.Clear();
        sceneHorizons.Clear();
        sceneImpacts.Clear();
        sceneBodies.Clear();
        sceneItems.Clear();
        var playerSelected = showFlightPath && flightPathStyle.ShowPredictedPath;
        var heldSelected = heldStyle.ShowPredictedPath;
        var projectionsSelected = showFlightPath && flightPathStyle.ShowProjections;
        var hasHeldStructures = held is not null && held.Count > 0;
        if ((!playerSelected && !heldSelected && !projectionsSelected &&
            !hasHeldStructures) || playerCenter is not { } center || playerPath is not { } motion) {
            return;
        }
        if (held is not null) {
            foreach (var item in held) {
                if (item.Mass <= 0) continue;
                sceneItems.Add(item);
                sceneBodies.Add(new(item.Key, ToNumerics(item.CenterWorld), ToNumerics(item.HalfExtents),
                    item.Sphere, item.Wire,
                    item.Rotation == default ? System.Numerics.Quaternion.Identity : item.Rotation,
                    item.ContactExtent, item.InContact,
                    !item.Hold.HasValue && !item.Hold2.HasValue && !item.Flick.HasValue,
                    item.Age, item.Retain));
            }
        }
        var playerSeconds = playerSelected || projectionsSelected ? flightPathStyle.PredictedPathSeconds : 0;
        var structureSeconds = Mathf.Max(heldSelected ? heldStyle.PredictedPathSeconds : 0,
            projectionsSelected ? flightPathStyle.PredictedPathSeconds : 0);
        // Any held structure forces at least 0.5 s, so the 0.4 s warning run fits inside it. For
        // example, player 0 s and held 0.3 s still gives runSeconds 0.5.
        var runSeconds = Mathf.Max(Mathf.Max(playerSeconds, structureSeconds), hasHeldStructures ? .5f : 0);
        // Warning outputs are only built when the run covers the 0.4 s warning horizon, with a 1
        // ms tolerance.
        var outputs = RunScene(held, sceneRunBodies, center, motion, pathWorld, runSeconds, 24, runSeconds >= .4f - .001f);
        scenePlayerValid = true;
        sceneOutputs = outputs;
        sceneCenter = ToNumerics(center);
        LimitPaths(outputs, runSeconds, structureSeconds, sceneItems, impactFinder);
        var shown = playerSeconds;
        for (var i = 0; i < sceneHorizons.Count; i++) shown = Mathf.Max(shown, sceneHorizons[i]);
        sceneSeconds = shown;
        // Reads the unresampled player path. The clone in ResamplePlayer makes the in-place call
        // on the next line safe, but this call must still come first.
        ResamplePlayer(outputs.Player, scenePlayerOffsets, runSeconds, playerSeconds);
        ResamplePlayer(outputs.Player, outputs.Player, runSeconds, shown);
        // Index i matches between sceneBodies, sceneHorizons and outputs.Structures only because
        // RunScene and the loop above skip the same Mass <= 0 items from the same list.
        for (var i = 0; i < sceneBodies.Count; i++) {
            sceneStructureOffsets[sceneBodies[i].Key] = outputs.Structures[i];
            sceneStructureHorizon[sceneBodies[i].Key] = sceneHorizons[i];
        }
    }
#endif
    /// <summary>
    /// Stretches the first length/seconds of `source` across all samples of `target`. For example,
    /// with seconds 1, length 0.5 and 24 points, target[i] is taken at fractional index i * 0.5, so
    /// the last point lands at 11.5. If either value is &lt;= 0, every point becomes the first one.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.HeldPaths.cs
    private static void ResamplePlayer(
        System.Numerics.Vector3[] source,
        System.Numerics.Vector3[] target,
        float seconds,
        float length
    ) {
        var count = Math.Min(source.Length, target.Length);
        // Cloned because `target` may be the same array as `source`.
        var points = (System.Numerics.Vector3[])source.Clone();
        for (var i = 0; i < count; i++) {
            var at = length <= 0 || seconds <= 0 ? 0 : Math.Min(1, length / seconds) * i;
            var a = Math.Min(count - 1, (int)at);
            var b = Math.Min(count - 1, a + 1);
            target[i] = System.Numerics.Vector3.Lerp(points[a], points[b], at - a);
        }
    }
#endif
#if REPEATED_COPY // built from FlightHudView.HeldPaths.cs
    private void LimitPaths(
        PathOutputs outputs,
        float seconds,
        float shown,
        IReadOnlyList<HudHeldStructure?> heldItems,
        Func<HudHeldStructure, PathOutputs, int, float, float?>? impactFinder
    ) {
        for (var i = 0; i < sceneBodies.Count; i++) {
            var body = sceneBodies[i];
            var horizon = Math.Min(shown, seconds);
            var current = seconds;
            SceneImpact? impact = null;
            if (body.Released) {
                // Remaining lifetime, clamped at 0 so an overdue body shows no path rather than a
                // negative horizon.
                var age = Math.Max(0, body.Retain - body.Age);
                horizon = Math.Min(horizon, age);
                current = Math.Min(current, age);
            }
            // Impacts are only sought for bodies not already in contact. Times at or below 30 ms
            // are ignored, and so are times beyond what the body will still be shown for, with a 1
            // ms tolerance. `heldItems[i]` must be aligned with sceneBodies.
            if (!body.InContact && impactFinder is not null && heldItems[i] is { } item &&
                impactFinder(item, outputs, i, seconds) is { } time &&
                time > .03f && time <= current + .001f) {
                var (structure, rotation) = StructureAt(outputs, i, seconds, time);
                impact = new(time, true, structure, rotation, PlayerAt(outputs, seconds, time));
                horizon = Math.Min(horizon, time);
            }
            ResamplePath(outputs, i, seconds, horizon);
            sceneHorizons.Add(horizon);
            sceneImpacts.Add(impact);
        }
    }
#endif
    private static (System.Numerics.Vector3 Position, System.Numerics.Quaternion Rotation)
        StructureAt(PathOutputs outputs, int index, float seconds, float time) {
        var points = outputs.Structures[index];
        var rotations = outputs.Rotations[index];
        // Fractional sample index. For example, with seconds 0.5, time 0.2 and 24 points, position
        // = 0.4 * 23 = 9.2, so the result lies between samples 9 and 10 with blend = 0.2.
        var position = seconds <= 0
            ? 0
            : Math.Clamp(time / seconds, 0, 1) * (points.Length - 1);
        var low = Math.Min(points.Length - 1, (int)position);
        var high = Math.Min(points.Length - 1, low + 1);
        var blend = position - low;
        return (System.Numerics.Vector3.Lerp(points[low], points[high], blend),
            System.Numerics.Quaternion.Slerp(rotations[low], rotations[high], blend));
    }
#if REPEATED_COPY // built from FlightHudView.HeldPaths.cs
    private static System.Numerics.Vector3 PlayerAt(PathOutputs outputs, float seconds, float time) {
        var points = outputs.Player;
        var at = seconds <= 0 ? 0 : Math.Clamp(time / seconds, 0, 1) * (points.Length - 1);
        var a = Math.Min(points.Length - 1, (int)at);
        var b = Math.Min(points.Length - 1, a + 1);
        return System.Numerics.Vector3.Lerp(points[a], points[b], at - a);
    }
#endif

    /// <summary>
    /// Squeezes the first `end` seconds of a path into all samples in place. The formula reduces to
    /// end / seconds * i, so with end 0.25 and seconds 0.5 sample i reads index i * 0.5. It returns
    /// early when `end` already covers the run.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.HeldPaths.cs
    private static void ResamplePath(PathOutputs outputs, int index, float seconds, float end) {
        if (end >= seconds - .001f) return;
        var count = outputs.Structures[index].Length;
        // Snapshots are needed because the loop writes into the arrays it reads from.
        var points = (System.Numerics.Vector3[])outputs.Structures[index].Clone();
        var rotations = (System.Numerics.Quaternion[])outputs.Rotations[index].Clone();
        var flags = (PathFlags[])outputs.Flags[index].Clone();
        for (var i = 0; i < count; i++) {
            var time = end <= 0 ? 0 : end * i / Math.Max(1, count - 1) / seconds * (count - 1);
            var a = Math.Min(count - 1, (int)time);
            var b = Math.Min(count - 1, a + 1);
            var u = time - a;
            outputs.Structures[index][i] = System.Numerics.Vector3.Lerp(points[a], points[b], u);
            outputs.Rotations[index][i] = System.Numerics.Quaternion.Slerp(rotations[a], rotations[b], u);
            // Flags cannot be blended, so the nearer sample's flags are kept.
            outputs.Flags[index][i] = u < .5f ? flags[a] : flags[b];
        }
    }
#endif
    private (bool LiveContact, UnityEngine.Vector3? Center) DrawContactGeometry(
        FlightHudFrame frame,
        UnityEngine.Quaternion worldToView,
        UnityEngine.Quaternion bodyToView,
        HudNearbyCollider? playerReference = null,
        IReadOnlySet<StructureKey>? hitWarnings = null
    ) {
        drawnPlayerColliders.Clear();
        retainedPlayerColliders.Clear();
        var boxCount = 0;
        var meshCount = 0;
        var playerColliderCount = 0;
        var markerCount = 0;
        var lossMarkerCount = 0;
        var live = false;
        UnityEngine.Vector3? capsuleCenter = null;

        foreach (var structure in frame.Structures) {
            var colorIndex = structureColors[structure.Key];
            var material = structureMaterials[colorIndex];
            var color = structure.Touching ? material : dimStructureMaterials[colorIndex];
            var hitWarning = hitWarnings?.Contains(structure.Key) == true;
            // Reset per structure, so a collider reached through both an active pair and the
            // nearby list is outlined only once for that structure.
            drawnStructureColliders.Clear();
            foreach (var active in structure.ActivePairs) {
                var geometry = active.Geometry;
                // Geometry from an older tick gets a null placement. DrawContactMarkers then
                // returns true, which sets `live`.
                var placement = geometry.Tick == frame.GeometryTick ? geometry.Placement : null;
                if (placement?.Player is { } activePlayer)
                    DrawPlayerColliderOnce(geometry.Pair.PlayerColliderId,
                        activePlayer, placement, worldToView, false);
                if (placement?.Box is { } box && drawnStructureColliders.Add(geometry.Pair.OtherColliderId))
                    DrawBox(boxCount++, box, placement, color, worldToView, hitWarning);
                if (placement?.Mesh is { } mesh && drawnStructureColliders.Add(geometry.Pair.OtherColliderId))
                    DrawMesh(meshCount++, mesh, placement, color, worldToView, hitWarning);
                live |= DrawContactMarkers(geometry, placement, worldToView, material,
                    false, liveMarkers, ref markerCount);
            }
            if (structure.NearbyGeometry is not null) {
                foreach (var nearby in structure.NearbyGeometry) {
                    if (!drawnStructureColliders.Add(nearby.ColliderId)) continue;
                    var placement = nearby.Placement;
                    if (placement.Box is { } box)
                        DrawBox(boxCount++, box, placement, color, worldToView, hitWarning);
                    if (placement.Mesh is { } mesh)
                        DrawMesh(meshCount++, mesh, placement, color, worldToView, hitWarning);
                }
            }

            foreach (var mark in structure.Losses) {
                // Contacts are visited newest tick first.
                foreach (var geometry in mark.Contacts.OrderByDescending(contact => contact.Tick)) {
                    var placement = geometry.Placement;
                    if (placement is null) continue;
                    var rotation = LossRotation(placement, bodyToView);
                    var before = lossMarkerCount;
                    var breakPlayer = mark.Break?.PlayerContact is
                        { Placement: not null, Patch.WorldPoint: not null } contact;
                    // When the break carries a placed player contact, the breaks loop below draws
                    // that marker instead.
                    if (!breakPlayer)
                        DrawContactMarkers(geometry, placement, rotation, material, true,
                            lossMarkers, ref lossMarkerCount);
                    var playerColliderId = geometry.Pair.PlayerColliderId;
                    // Keeps only the newest geometry per player collider across all losses. Those
                    // colliders are drawn after the breaks loop as expired.
                    if (lossMarkerCount > before || breakPlayer && placement.Player is not null) {
                        if (retainedPlayerColliders.TryGetValue(playerColliderId, out var retained) &&
                            !(geometry.Tick > retained.Tick))
                            continue;
                        retainedPlayerColliders[playerColliderId] = geometry;
                    }
                }
            }
        }
        foreach (var breakMark in frame.Breaks) {
            if (breakMark.PlayerContact is not
                { Placement: { } placement, Patch.WorldPoint: { } playerContact }) continue;
            var marker = GetMarker(lossMarkers, lossMarkerCount++, true);
            var rotation = LossRotation(placement, bodyToView);
            if (placement.Player is { } player) {
                // Snaps the break point onto the player collider surface, falling back to the
                // contact centre and then to the raw point.
                playerContact = player.PointOnSurface(playerContact) ??
                    player.PointOnSurface(breakMark.PlayerContact.CenterWorld) ?? playerContact;
                if (breakMark.PlayerContact.PlayerColliderId is { } playerColliderId)
                    DrawPlayerColliderOnce(playerColliderId, player, placement, rotation, true);
            }
            DrawMarker(marker, breakMark.PlayerContact.Patch, rotation * ToUnity(placement.Offset(playerContact)),
                bodyToView, StructureMaterial(breakMark.Key),
                !breakMark.PlayerContact.EstimatedContact);
            // Break markers never show a span line.
            marker.Span.Enabled = false;
        }
        // Runs after active pairs and breaks, so DrawPlayerColliderOnce's de-duplication lets live
        // or break placements win over retained ones.
        foreach (var (colliderId, geometry) in retainedPlayerColliders) {
            if (geometry.Placement?.Player is { } player)
                DrawPlayerColliderOnce(colliderId, player, geometry.Placement,
                    LossRotation(geometry.Placement, bodyToView), true);
        }
        if (playerReference?.Placement is { Player: { } referencePlayer } referencePlacement) {
            DrawPlayerColliderOnce(playerReference.ColliderId, referencePlayer, referencePlacement, worldToView, false);
            // If this collider was already drawn, the call above returns without a centre, so the
            // centre is computed directly.
            capsuleCenter ??= worldToView * ToUnity(referencePlacement.Offset(referencePlayer.Center));
        }

        // Pooled widgets past this frame's counts are hidden rather than destroyed.
        for (var i = boxCount; i < boxes.Count; i++) boxes[i].Root.gameObject.SetActive(false);
        for (var i = meshCount; i < meshes.Count; i++) meshes[i].Root.gameObject.SetActive(false);
        for (var i = playerColliderCount; i < playerColliders.Count; i++)
            playerColliders[i].Root.gameObject.SetActive(false);
        HideUnused(liveMarkers, markerCount);
        HideUnused(lossMarkers, lossMarkerCount);
        return (live, capsuleCenter);

        void DrawPlayerColliderOnce(
            int colliderId,
            HudPlayerCollider player,
            HudContactPlacement placement,
            UnityEngine.Quaternion rotation,
            bool expired
        ) {
            if (!drawnPlayerColliders.Add(colliderId)) return;
            var center = DrawPlayerCollider(playerColliderCount++, player, placement, rotation);
            // Only non-expired colliders supply the returned capsule centre, and the first one
            // drawn wins.
            if (!expired) capsuleCenter ??= center;
        }
    }
    /// <summary>
    /// Uses the body-to-view rotation with the placement origin's yaw removed, instead of the
    /// current world-to-view rotation.
    /// </summary>
    private static UnityEngine.Quaternion LossRotation(
        HudContactPlacement placement,
        UnityEngine.Quaternion bodyToView
    ) =>
        bodyToView * UnityEngine.Quaternion.Inverse(ToUnity(placement.Origin.Yaw));
#if REPEATED_COPY // built from FlightHudView.HeldPaths.cs
    private bool DrawContactMarkers(
        HudPairGeometry geometry,
        HudContactPlacement? placement,
        UnityEngine.Quaternion worldToHud,
        Material color,
        bool lost,
        List<Marker> pool,
        ref int count
    ) {
        // A missing placement, an empty patch list, or any patch that cannot be placed makes the
        // result true.
        if (placement is null) return true;
        var orientation = worldToHud * ToUnity(placement.Origin.Yaw);
        var incomplete = geometry.Patches.Length == 0;
        foreach (var patch in geometry.Patches) {
            // Lost markers use the stored world point, snapped to the player surface when
            // possible. Live markers ask the placement for their point.
            var point = lost && patch.WorldPoint is { } retained
                ? placement.Player?.PointOnSurface(retained) ?? retained
                : placement.MarkerPoint(patch);
            if (point is not { } typed) {
                incomplete = true;
                continue;
            }
            var position = worldToHud * ToUnity(placement.Offset(typed));
            var marker = GetMarker(pool, count++, lost);
            DrawMarker(marker, patch, position, orientation, color);
            marker.Span.Enabled = patch.Points.Length > 1;
            if (marker.Span.Enabled) {
                var (start, end) = PatchSpan(patch.Points);
                marker.Span.Enabled = start != end;
                marker.Span.Material = color;
                // Span endpoints are relative to the marker position.
                marker.Span.SetPosition(0, worldToHud * ToUnity(placement.Offset(start)) - position);
                marker.Span.SetPosition(1, worldToHud * ToUnity(placement.Offset(end)) - position);
            }
        }
        return incomplete;
    }
#endif
#if REPEATED_COPY // built from FlightHudView.ColliderWidgetsAndHeading.cs
    private void DrawBox(
        int index,
        HudBoxPreview box,
        HudContactPlacement placement,
        Material color,
        UnityEngine.Quaternion rotation,
        bool hitWarning
    ) {
        // The pool grows one entry at a time, so callers must pass consecutive indices from 0, as
        // the `boxCount++` calls do.
        if (index == boxes.Count) {
            var parent = Child(physicsRoot, "Structure box").transform;
            var edges = new HudLine[FlightBoxPreview.Edges.Length];
            for (var i = 0; i < edges.Length; i++) {
                var edge = Line(parent, "Box edge", color, .0016f, DrawOrder.Wireframe);
                edge.CapVertices = 0;
                edge.PositionCount = 2;
                edges[i] = edge;
            }
            boxes.Add(new(parent, edges));
        }
        var widget = boxes[index];
        widget.Root.localPosition = rotation * ToUnity(placement.Offset(box.Center));
        widget.Root.localRotation = rotation;
        // Edges are rebuilt only when frame, size or colour change. The outline is updated
        // separately, only when the warning state flips.
        if (widget.Shape?.Frame != box.Frame ||
            widget.Shape?.HalfSize != box.HalfSize ||
            widget.Color != color) {
            widget.Shape = box;
            widget.Color = color;
            for (var i = 0; i < FlightBoxPreview.Edges.Length; i++) {
                var (a, b) = FlightBoxPreview.Edges[i];
                var edge = widget.Edges[i];
                edge.Material = color;
                // Corners are taken relative to the box centre and scaled by the same .085 used
                // for every collider outline.
                edge.SetPosition(0, ToUnity(box.Corners[a] - box.Center) * .085f);
                edge.SetPosition(1, ToUnity(box.Corners[b] - box.Center) * .085f);
            }
        }
        if (widget.HitWarning != hitWarning) {
            widget.HitWarning = hitWarning;
            foreach (var edge in widget.Edges)
                SetStructureOutline(edge, hitWarning);
        }
        widget.Root.gameObject.SetActive(true);
    }
#endif
#if REPEATED_COPY // built from FlightHudView.ColliderWidgetsAndHeading.cs
    private UnityEngine.Vector3 DrawPlayerCollider(
        int index,
        HudPlayerCollider player,
        HudContactPlacement placement,
        UnityEngine.Quaternion rotation
    ) {
        if (index == playerColliders.Count) {
            var parent = Child(physicsRoot, "Player collider").transform;
            var front = Line(parent, "Collider profile", hitbox, .0017f, DrawOrder.Wireframe);
            var side = Line(parent, "Collider depth", hitbox, .0011f, DrawOrder.Wireframe);
            // Each line holds two arcs of CapsuleCapSteps + 1 points plus one closing point. Both
            // this count and the PI / 16 angle step assume a matching CapsuleCapSteps.
            front.PositionCount = side.PositionCount = 35;
            playerColliders.Add(new(parent, front, side));
        }
        var widget = playerColliders[index];
        var center = rotation * ToUnity(placement.Offset(player.Center));
        widget.Root.localPosition = center;
        // The capsule is drawn along local up, then turned onto the collider axis.
        widget.Root.localRotation = rotation * UnityEngine.Quaternion.FromToRotation(
            UnityEngine.Vector3.up, ToUnity(player.Axis));
        if (widget.HalfSpan != player.HalfSpan || widget.Radius != player.Radius) {
            widget.HalfSpan = player.HalfSpan;
            widget.Radius = player.Radius;
            var halfSpan = player.HalfSpan * .085f;
            var radius = player.Radius * .085f;
            for (var i = 0; i <= CapsuleCapSteps; i++) {
                var angle = i * (Mathf.PI / 16);
                var x = radius * Mathf.Cos(angle);
                var lateral = halfSpan + radius * Mathf.Sin(angle);
                var j = i + CapsuleCapSteps + 1;
                widget.Front.SetPosition(i, new(x, lateral, 0));
                // The second arc is the first mirrored through the centre, tracing the opposite
                // cap.
                widget.Front.SetPosition(j, new(-x, -lateral, 0));
                widget.Side.SetPosition(i, new(0, lateral, x));
                widget.Side.SetPosition(j, new(0, -lateral, -x));
            }
            var last = widget.Front.PositionCount - 1;
            // Returns to the first point to close the outline.
            widget.Front.SetPosition(last, new(radius, halfSpan, 0));
            widget.Side.SetPosition(last, new(0, halfSpan, radius));
        }
        widget.Root.gameObject.SetActive(true);
        return center;
    }
#endif
#if REPEATED_COPY // built from FlightHudView.ColliderWidgetsAndHeading.cs
    private void DrawMesh(
        int index,
        HudMeshPreview mesh,
        HudContactPlacement placement,
        Material color,
        UnityEngine.Quaternion rotation,
        bool hitWarning
    ) {
        if (index == meshes.Count)
            meshes.Add(new(Child(physicsRoot, "Structure mesh").transform));
        var widget = meshes[index];
        widget.Root.localPosition = rotation * ToUnity(placement.Offset(mesh.Center));
        widget.Root.localRotation = rotation;
        if (widget.Shape?.Offsets != mesh.Offsets ||
            widget.Shape?.Edges != mesh.Edges ||
            widget.Shape?.Sections != mesh.Sections ||
            widget.Color != color) {
            widget.Shape = mesh;
            widget.Color = color;
            // Edges take precedence over Sections when both are present.
            var lineCount = mesh.Edges?.Length ?? mesh.Sections.Length;
            for (var i = 0; i < lineCount; i++) {
                if (i == widget.Lines.Count) {
                    var line = Line(widget.Root, "Collider outline", color, .0016f, DrawOrder.Wireframe);
                    line.CapVertices = 0;
                    // The warning toggle below only runs on a state change, so new lines take the
                    // current outline when they are created.
                    if (widget.HitWarning) SetStructureOutline(line, true);
                    widget.Lines.Add(line);
                }
                var lineView = widget.Lines[i];
                lineView.Material = color;
                if (mesh.Edges is { } edges) {
                    lineView.PositionCount = 2;
                    lineView.SetPosition(0, ToUnity(mesh.Offsets[edges[i].Start]) * .085f);
                    lineView.SetPosition(1, ToUnity(mesh.Offsets[edges[i].End]) * .085f);
                } else {
                    var section = mesh.Sections[i];
                    lineView.PositionCount = section.Length;
                    for (var j = 0; j < section.Length; j++)
                        lineView.SetPosition(j, ToUnity(mesh.Offsets[section[j]]) * .085f);
                }
                lineView.Enabled = true;
            }
            // Lines left over from a larger previous mesh are disabled, not removed.
            for (var i = lineCount; i < widget.Lines.Count; i++)
                widget.Lines[i].Enabled = false;
        }
        if (widget.HitWarning != hitWarning) {
            widget.HitWarning = hitWarning;
            foreach (var line in widget.Lines)
                SetStructureOutline(line, hitWarning);
        }
        widget.Root.gameObject.SetActive(true);
    }
#endif
    private void SetStructureOutline(HudLine line, bool hitWarning) =>
        line.SetOutline(
            hitWarning ? hitWarningOutline : lineOutline,
            hitWarning
                ? physicsStyle.HitWarningOutlineThicknessMeters
                : physicsStyle.LineOutlineThicknessMeters);
    /// <summary>
    /// Picks the widest pair by squared distance, checking every pair. It needs at least one point.
    /// With one point it returns the same point twice, which the caller treats as no span.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
    private static (System.Numerics.Vector3 First, System.Numerics.Vector3 Second) PatchSpan(
        ContactGeometry[] points
    ) {
        var first = FlightContactPatches.Vector(points[0].PointWorld);
        var selected = (first, first);
        var widest = 0f;
        for (var a = 0; a < points.Length; a++) {
            for (var b = a + 1; b < points.Length; b++) {
                var one = FlightContactPatches.Vector(points[a].PointWorld);
                var two = FlightContactPatches.Vector(points[b].PointWorld);
                var span = System.Numerics.Vector3.DistanceSquared(one, two);
                if (span <= widest) continue;
                selected = (one, two);
                widest = span;
            }
        }
        return selected;
    }
#endif
#if REPEATED_COPY // built from FlightHudView.ColliderWidgetsAndHeading.cs
    private float HeadingDepth => .84f + headingStyle.OffsetZ;
#endif
}
