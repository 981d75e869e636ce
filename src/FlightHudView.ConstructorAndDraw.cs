/*
 * Builds and updates a head-locked training overlay from per-frame flight data. The constructor
 * creates a hierarchy under root with a yaw-only physics anchor and a headset-following instrument
 * anchor, plus line materials and a fixed set of arrows. Draw then moves both anchors, gives each
 * displayed structure a palette slot, and draws the velocity, impulse and contact arrows before
 * the instruments. Velocity arrows come from growable pools that are filled from index zero each
 * frame, and leftover arrows are hidden. Colour slots persist in structureColors across frames, so
 * the structure material lookups must run after AssignStructureColors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnimationCurve = UnityEngine.AnimationCurve;
using Color = UnityEngine.Color;
using Keyframe = UnityEngine.Keyframe;
using Material = UnityEngine.Material;
using Mathf = UnityEngine.Mathf;
using Quaternion = UnityEngine.Quaternion;
using Shader = UnityEngine.Shader;
using Transform = UnityEngine.Transform;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using TextAlignmentOptions = Il2CppTMPro.TextAlignmentOptions;
using Vec3 = System.Numerics.Vector3;

namespace RumbleFlightTrainer {
internal sealed partial class FlightHudView : IDisposable {
    /// <summary>
    /// Width curves for dashed break-velocity shafts, keyed by segment count. Counts are multiples
    /// of four from 4 to 48, so at most twelve curves are built, and each is then reused.
    /// </summary>
    private readonly Dictionary<int, AnimationCurve> breakDashCurves = new();

    /// <summary>
    /// Copies the display options, works out which instruments get panels, and then builds the
    /// hierarchy, materials and fixed arrows. If anything throws while building, the catch disposes
    /// whatever was created and rethrows, so a caller never receives a half-built view.
    /// </summary>
    public FlightHudView(
        bool showCombinedImpulse,
        bool showPerStructureImpulse,
        bool perStructureImpulseAtContact,
        bool showStructureVelocity,
        bool showNormalSpeed,
        bool showVelocityOnBreak,
        bool showNormalSpeedOnBreak,
        bool showPlayerVelocity,
        HudInstrumentSettings instruments,
        bool showPhysicsHud,
        HudPanelStyle physicsStyle,
        HudPanelStyle ironBootsStyle,
        FlickDisplayStyle flickDisplayStyle,
        HudPaletteColors palette,
        HudPanelStyle slipBallStyle,
        SlipBallOptions slipBallOptions) {
        this.perStructureImpulseAtContact = perStructureImpulseAtContact;
        this.showStructureVelocity = showStructureVelocity;
        this.showNormalSpeed = showNormalSpeed;
        this.showVelocityOnBreak = showVelocityOnBreak;
        this.showNormalSpeedOnBreak = showNormalSpeedOnBreak;
        this.physicsStyle = physicsStyle;
        this.ironBootsStyle = ironBootsStyle;
        this.flickDisplayStyle = flickDisplayStyle;
        this.slipBallStyle = slipBallStyle;
        this.slipBallOptions = slipBallOptions;
        speedTapeStyle = instruments.SpeedTape;
        // PanelPosition yields an offset that may be null. Draw skips any instrument whose offset
        // is null.
        speedTapeOffset = HudInstrumentCatalog.Speed.PanelPosition(instruments.Get(HudInstrumentCatalog.Speed));
        climbRateStyle = instruments.ClimbRate;
        climbRateOffset = HudInstrumentCatalog.ClimbRate.PanelPosition(instruments.Get(HudInstrumentCatalog.ClimbRate));
        altitudeStyle = instruments.Altitude;
        altitudeOffset = HudInstrumentCatalog.Altitude.PanelPosition(instruments.Get(HudInstrumentCatalog.Altitude));
        xzLocationStyle = instruments.XzLocation;
        xzLocationOffset = HudInstrumentCatalog.XzLocation.PanelPosition(instruments.Get(HudInstrumentCatalog.XzLocation));
        showHeadingTape = instruments.Get(HudInstrumentCatalog.Heading).Enabled;
        headingStyle = instruments.Heading;
        showHorizon = instruments.Get(HudInstrumentCatalog.Horizon).Enabled;
        horizonStyle = instruments.Horizon;
        pitchLadderStyle = instruments.PitchLadder;
        bankAngleStyle = instruments.BankAngle;
        showPitchLadder = instruments.Get(HudInstrumentCatalog.PitchLadder).Enabled;
        showBankAngle = instruments.Get(HudInstrumentCatalog.BankAngle).Enabled;
        elevationStyle = instruments.Elevation;
        this.showPhysicsHud = showPhysicsHud;
        flightPathStyle = instruments.FlightPath;
        // Held-structure paths may appear inside the physics HUD only when that HUD is shown. The
        // record copy turns InPhysicsHud off otherwise.
        heldStyle = instruments.Held with { InPhysicsHud = instruments.Held.InPhysicsHud && showPhysicsHud };
        velocityStyle = instruments.Velocity;
        // Each of these passes runs if any one of its parts is enabled.
        showFlightPath = flightPathStyle.ShowPredictedPath || flightPathStyle.ShowProjections;
        showHeld = heldStyle.ShowPredictedPath || velocityStyle.HeldShowReticle;
        root = new UnityEngine.GameObject("Flight Trainer HUD");

        try {
            anchor = Child(root.transform, "Physics HUD").transform;
            physicsRoot = Child(anchor, "Physics HUD contents").transform;
            physicsRoot.localScale = Vector3.one * physicsStyle.Scale;
            instrumentAnchor = Child(root.transform, "Instruments").transform;
            // The root stays inactive while it is built. It is switched on only around the status
            // label creation below and then off again, so nothing shows until the first Draw
            // activates it.
            root.SetActive(false);
            var shader = Shader.Find("Hidden/Internal-Colored");
            // Without this shader no line material can be made. The throw reaches the catch, which
            // disposes and rethrows.
            if (shader == null) {
                throw new InvalidOperationException("The HUD line overlay shader was not available.");
            }
            lineOutline = ColorMaterial(shader, Color.black);
            hitWarningOutline = ColorMaterial(shader, ToColor(palette.Warning));
            hitbox = ColorMaterial(shader, ToColor(palette.Player));
            structureMaterials = palette.Structures.Select(color => ColorMaterial(shader, ToColor(color))).ToArray();
            // Dim materials are the palette colours pulled toward black by
            // InactiveWireframeBrightness. They share indices with structureMaterials, so one
            // colour slot selects both variants.
            dimStructureMaterials = palette.Structures.Select(
                color => ColorMaterial(shader, Color.Lerp(Color.black, ToColor(color), InactiveWireframeBrightness))).ToArray();
            if (showCombinedImpulse) {
                totalArrow = CreateArrow(
                    physicsRoot, "Net impulse", hitbox, 0.0045f, DrawOrder.NetPush);
            }
            if (showPlayerVelocity) {
                playerVelocityArrow = CreateArrow(
                    physicsRoot, "Player velocity", hitbox, 0.002f, DrawOrder.StructureVelocity);
            }
            if (showPerStructureImpulse) {
                var gravity = ColorMaterial(shader, new Color(0.82f, 0.84f, 0.95f));
                gravityArrow = CreateArrow(
                    physicsRoot, "Gravity impulse", gravity, 0.002f, DrawOrder.StructurePush);
                var pushRoot = Child(physicsRoot, "Structure pushes").transform;
                // Two branch arrows show the two largest per-structure pushes. The first-slot
                // material is only a starting value, because DrawImpulses passes each touched
                // structure's own material.
                branches = new Arrow[LiveBranchLimit];
                for (var i = 0; i < branches.Length; i++) {
                    branches[i] = CreateArrow(
                        pushRoot, $"Branch {i + 1}", structureMaterials[0],
                        0.002f, DrawOrder.StructurePush, true);
                }
            }
            root.SetActive(true);
            status = CreateHudLabel(
                physicsRoot, "Contact status",
                new Vector2(32f, 8f), TextAlignmentOptions.Top,
                physicsStyle.TextFontSize, physicsStyle.TextOutlineWidth);
            // Places the contact text below the arrows and slightly toward the viewer.
            status.transform.localPosition = new Vector3(0f, -0.195f, -0.003f);
            // With the physics HUD off, its contents are still built but left inactive, and Draw
            // also skips updating them.
            physicsRoot.gameObject.SetActive(showPhysicsHud);
            root.SetActive(false);
        } catch {
            Dispose();
            throw;
        }
    }

#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    public void Hide() {
        root.SetActive(false);
    }
#endif

    /// <summary>
    /// Runs once per frame, and the order matters. Colours are assigned before any structure arrow
    /// looks one up, and the scene work runs before the projection check that reads sceneImpacts.
    /// </summary>
    public void Draw(
        Transform headset,
        FlightHudFrame frame,
        HudNearbyCollider playerReference,
        Vec3 offset,
        Vec3 ironBootsOffset,
        IronBootsDisplay? ironBoots,
        IReadOnlyDictionary<StructureKey, HudStructureVelocity> velocities,
        IReadOnlySet<StructureKey> hitWarnings,
        IReadOnlyList<HudHeldStructure> held = null,
        Vector3? playerCenter = null,
        HitWarningMotion? playerPath = null,
        IPathWorld pathWorld = null,
        Action<IReadOnlyList<HudHeldStructure>, PathOutputs, float> predictedHits = null,
        Func<HudHeldStructure, PathOutputs, int, float, float?> impactFinder = null,
        ElevationHeights? elevation = null,
        Vec3 slipBallOffset = default,
        SlipBallDisplay? slipBall = null,
        IReadOnlyList<FlickDisplayFrame> flickDisplays = null,
        SlipBallSupport? slipSupport = null,
        SlipBallDisplay? attitudeFace = null) {
        var forward = headset.forward;
        var flatForward = new Vector3(forward.x, 0.0f, forward.z);
        // Yaw is refreshed only when the horizontal part of the unit forward exceeds 0.05 of its
        // length (0.0025 squared, about three degrees off vertical), or when no yaw exists yet.
        if (flatForward.sqrMagnitude > 0.0025f || !hasViewYaw) {
            // Keep the existing yaw while the headset is nearly vertical;
            // at an exact vertical view there is no forward yaw to preserve.
            if (flatForward.sqrMagnitude <= 0.0025f) {
                // Fallback for a first frame that looks straight up or down. The flattened right
                // vector crossed with up gives a forward: right (1,0,0) yields (0,0,1).
                var right = headset.right;
                flatForward = Vector3.Cross(new(right.x, 0f, right.z), Vector3.up);
            }
            if (flatForward.sqrMagnitude > 0.0025f) {
                viewYaw = Quaternion.LookRotation(flatForward, Vector3.up);
            }
            // If even the fallback is degenerate, the flag is still set and viewYaw keeps whatever
            // it held.
            hasViewYaw = true;
        }
        // The view origin sits 0.84 units ahead of and 0.23 below the eyes, along the headset's
        // own axes. The physics offset is then applied along those same axes.
        var viewOrigin = headset.position + forward * HudPlaneMeters - headset.up * 0.23f;
        var physicsOrigin = viewOrigin
            + headset.right * offset.X
            + headset.up * offset.Y
            + forward * offset.Z;
        // The physics anchor turns only with yaw, so its arrows stay level with the world. The
        // instruments follow the full head rotation.
        anchor.SetPositionAndRotation(physicsOrigin, viewYaw);
        instrumentAnchor.SetPositionAndRotation(viewOrigin, headset.rotation);
        // worldToView undoes the yaw, so world vectors land in the anchor's local space.
        // bodyToView does the same for vectors given in the body-yaw frame.
        var worldToView = Quaternion.Inverse(viewYaw);
        var bodyToView = worldToView * ToUnity(frame.BodyYaw);
        // Held structures join the colour set only when a pass that draws them is active.
        AssignStructureColors(
            frame.Structures, frame.Breaks,
            showHeld || (showFlightPath && flightPathStyle.ShowProjections) ? held : null,
            flickDisplays);
        if (showPhysicsHud) {
            DrawStructureVelocities(frame, velocities, worldToView, bodyToView);
            DrawNormalSpeedArrows(frame, velocities, worldToView, bodyToView);
        }
        ComputeScene(held, playerCenter, playerPath, pathWorld, impactFinder);
        TestPredictedHits(held, playerCenter, playerPath, pathWorld, predictedHits);
        if (showPhysicsHud) {
            var (hasContact, capsuleCenter) = DrawContactGeometry(frame, worldToView, bodyToView, playerReference, hitWarnings);
            DrawImpulses(frame, worldToView, capsuleCenter);
            DrawPlayerVelocity(frame.Motion, worldToView, capsuleCenter);
            DrawBreakOutlines(frame.Breaks, bodyToView);
            var outcome = frame.Outcome;
            var text = Status(frame, outcome, hasContact);
            // Assigns the label only when the text changes, rather than setting the same string
            // every frame.
            if (status.text != text) {
                status.text = text;
            }
            status.color = outcome == null ? StatusTextColor : OutcomeTextColor;
        }
        // Turns the root back on after Hide or after construction.
        if (!root.activeSelf) {
            root.SetActive(true);
        }
        // A null offset means that instrument is disabled.
        if (speedTapeOffset is { } tapeOffset) {
            DrawSpeedTape(tapeOffset, frame.Motion?.SpeedMetersPerSecond);
        }
        if (altitudeOffset is { } altitude) {
            DrawAltitudeTape(altitude, AltitudeOf(frame.Motion));
        }
        if (climbRateOffset is { } climb) {
            DrawClimbRate(climb, frame.Motion?.ClimbMetersPerSecond);
        }
        if (xzLocationOffset is { } location) {
            DrawXzLocation(location, frame.Motion?.WorldLocationMeters ?? default);
        }
        if (showHeadingTape || headingStyle.ShowCompassLabels) {
            DrawHeading(headset, forward);
        }
        if (showHorizon) {
            DrawHorizon(headset);
        }
        if (elevationStyle.Show && elevation is { } measured) {
            DrawElevationMarkers(measured);
        }
        // Projections are also drawn whenever sceneImpacts holds entries, even with both path
        // passes off.
        if (showFlightPath || showHeld || sceneImpacts.Count > 0) {
            DrawProjections(playerCenter, showFlightPath && flightPathStyle.ShowProjections);
        }
        if (showFlightPath || velocityStyle.ShowReticle) {
            DrawFlightPath(headset, frame.Motion, playerCenter, playerPath);
        }
        if (showHeld) {
            DrawHeldStructures(headset, held, playerCenter);
        }
        DrawIronBoots(headset, viewOrigin, ironBootsOffset, ironBoots);
        DrawSlipBall(headset, viewOrigin, slipBallOffset, slipBall);
        DrawPitchAndBank(headset, attitudeFace, slipSupport);
    }

    /// <summary>
    /// Draws the player's world velocity, rotated into the view frame, as an arrow from the capsule
    /// centre, or from the anchor origin when there is none. Length is speed × 0.01275, clamped
    /// between 0.008 and 0.14. A speed of 5 gives 0.064, while 20 would give
    /// 0.255 and clamps to 0.14. The diameter passed on is min(0.45 × length, 0.014), together with
    /// 0.55 of that diameter.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private void DrawPlayerVelocity(
        HudMotionSample? motion, Quaternion worldToView, Vector3? capsuleCenter) {
        var arrow = playerVelocityArrow;
        if (arrow == null) {
            return;
        }
        var localVelocity = motion?.LinearVelocityWorld ?? Vec3.Zero;
        var (x, y, z) = localVelocity;
        var view = worldToView * new Vector3(x, y, z);
        var speed = view.magnitude;
        // The arrow is hidden when there is no motion sample, the speed is NaN or infinite, or it
        // is below MinimumArrowSpeed. This also keeps the later division by speed away from zero.
        var visible = motion != null && float.IsFinite(speed) && speed >= MinimumArrowSpeed;
        arrow.Shaft.Enabled = visible;
        arrow.Head.Enabled = visible;
        if (!visible) {
            return;
        }
        var length = Mathf.Clamp(
            speed * VelocityArrowSeconds * 0.085f,
            0.008f, 0.14f);
        var diameter = Mathf.Min(length * 0.45f, 0.014f);
        arrow.Root.localPosition = capsuleCenter ?? Vector3.zero;
        SetArrowDirection(
            arrow, view / speed, length, diameter,
            diameter * 0.55f);
    }
#endif

    /// <summary>
    /// The net arrow stays wherever its root sits. The gravity and branch arrows are moved to their
    /// own anchors each frame.
    /// </summary>
    private void DrawImpulses(FlightHudFrame frame, Quaternion worldToView, Vector3? capsuleCenter) {
        if (totalArrow != null) {
            DrawPush(
                totalArrow, worldToView * ToUnity(frame.CombinedImpulseWorld),
                null, false);
        }
        if (gravityArrow != null) {
            gravityArrow.Root.localPosition = capsuleCenter ?? Vector3.zero;
            // Without a capsule centre, the gravity arrow gets a zero push, the same value given
            // to unused branches.
            DrawPush(
                gravityArrow, capsuleCenter == null
                    ? Vector3.zero : worldToView * ToUnity(frame.GravityImpulseWorld),
                null, true);
        }
        // Returns when no branch arrows were built.
        if (branches.Length == 0) {
            return;
        }
        // Keeps only touching structures and puts those with an impulse first, then larger pushes.
        // Pool generation and instance id break ties, so the branches keep a stable order between
        // frames.
        var sorted = frame.Structures
            .Where(item => item.Touching)
            .OrderByDescending(item => item.HasImpulse)
            .ThenByDescending(item => item.PushWorld.LengthSquared())
            .ThenBy(item => item.Key.PoolGeneration)
            .ThenBy(item => item.Key.InstanceId)
            .Take(branches.Length).ToArray();
        for (var i = 0; i < branches.Length; i++) {
            if (i >= sorted.Length) {
                DrawPush(branches[i], Vector3.zero, null, false);
            } else {
                var item = sorted[i];
                // Each push is anchored at its contact point when that option is on and an offset
                // exists for this geometry tick. Otherwise it starts at the anchor origin.
                var itemAnchor = perStructureImpulseAtContact
                    ? item.ImpulseContactOffset(frame.GeometryTick) : null;
                var arrow = branches[i];
                arrow.Root.localPosition = worldToView * ToUnity(itemAnchor ?? default(Vec3));
                DrawPush(arrow, worldToView * ToUnity(item.PushWorld),
                         StructureMaterial(item.Key), true);
            }
        }
    }

    /// <summary>
    /// Rebuilds the set of structures shown this frame from held items, flick displays, frame
    /// structures, and breaks that have a player placement. It keeps the colour slots of structures
    /// still shown and drops the rest.
    /// </summary>
    private void AssignStructureColors(
        HudStructureFrame[] structures, HudBreak[] breaks,
        IReadOnlyList<HudHeldStructure> held,
        IReadOnlyList<FlickDisplayFrame> flickDisplays) {
        displayedStructures.Clear();
        if (held != null) {
            foreach (var item in held) { displayedStructures.Add(item.Key); }
        }
        if (flickDisplays != null) {
            foreach (var item in flickDisplays) { displayedStructures.Add(item.Structure); }
        }
        foreach (var item in structures) { displayedStructures.Add(item.Key); }
        foreach (var item in breaks) {
            if (item.PlayerContact?.Placement != null) {
                displayedStructures.Add(item.Key);
            }
        }
        var slots = structureMaterials.Length;
        Span<int> counts = stackalloc int[slots]; counts.Clear();
        // Afterwards, counts holds how many kept structures use each slot. On .NET 6, Dictionary
        // allows Remove during its own enumeration.
        foreach (var pair in structureColors) {
            var key = pair.Key;
            var slot = pair.Value;
            if (displayedStructures.Contains(key)) {
                counts[slot]++;
            } else {
                structureColors.Remove(key);
            }
        }
        foreach (var key in displayedStructures) {
            if (structureColors.ContainsKey(key)) { continue; }
            // A new structure starts at PoolGeneration modulo the slot count. If that slot is
            // taken, the scan moves to any slot with a lower count and stops at an empty one. With
            // counts [1,0,2] and generation 5, it starts at slot 2, slot 0 beats it, and slot 1
            // beats that and ends the scan. The palette needs at least one colour, because the
            // modulo divides by the slot count.
            var slot = (int)((uint)key.PoolGeneration % (uint)counts.Length);
            for (var i = 0; i < counts.Length && counts[slot] != 0; i++) {
                if (counts[i] < counts[slot]) { slot = i; }
            }
            structureColors.Add(key, slot);
            counts[slot]++;
        }
    }

    /// <summary>
    /// Throws if the key was not assigned this frame, so only keys that AssignStructureColors saw
    /// may be passed.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
    private Material StructureMaterial(StructureKey key) {
        return structureMaterials[structureColors[key]];
    }
#endif

    private Material DimStructureMaterial(StructureKey key) {
        return dimStructureMaterials[structureColors[key]];
    }

    /// <summary>
    /// Builds an arrow with a two-point shaft, a three-point head chevron and an optional badge
    /// circle, all in the arrow's own local space. The draw methods then place, orient and size it.
    /// </summary>
    private Arrow CreateArrow(
        Transform parent, string name, Material material,
        float width, DrawOrder order, bool badge = false) {
        var objectTransform = Child(parent, name).transform; var shaft = Line(
            objectTransform, "Shaft", material, width, order, new[] { Vector3.zero, Vector3.up });
        var head = Line(
            objectTransform, "Head", material, width, order,
            new[] { Vector3.left, Vector3.up, Vector3.right });
        var circle = badge ? Line(
            objectTransform, "Structure circle", material, width, order, Arc(0.007f, 24)) : null;
        return new(objectTransform, shaft, head, circle);
    }

    /// <summary>
    /// Fills two pools: relative-velocity arrows for current structures that have a velocity entry,
    /// and break arrows for breaks that have a player placement and a relative velocity. Each
    /// counter starts at zero and pooled arrows past it are hidden, so arrows from earlier frames
    /// never linger.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
    private void DrawStructureVelocities(
        FlightHudFrame frame,
        IReadOnlyDictionary<StructureKey, HudStructureVelocity> velocities,
        Quaternion worldToView, Quaternion bodyToView) {
        var used = 0;
        if (showStructureVelocity && velocities != null) {
            foreach (var item in frame.Structures) {
                if (!velocities.TryGetValue(item.Key, out var velocity)) {
                    continue;
                }
                DrawVelocityArrow(
                    item.Key, velocity.CenterOffset, velocity.RelativeVelocity,
                    worldToView, ref used);
            }
        }
        var breakUsed = 0;
        if (showVelocityOnBreak) {
            foreach (var item in frame.Breaks) {
                if (item.PlayerContact is not { } player || player.Placement is not { } contact ||
                    player.RelativeVelocityWorld is not Vec3 relative) {
                    continue;
                }
                // Break arrows use the break's own loss rotation instead of worldToView, and they
                // are placed at the player centre relative to the contact.
                var worldToLoss = LossRotation(contact, bodyToView);
                var position = worldToLoss * ToUnity(contact.Offset(player.CenterWorld));
                // With both scored velocities, it draws two arrows. The structure's arrow goes at
                // the player centre, and the player's arrow, in the hitbox colour, goes at the
                // collider centre or falls back to the player centre. Otherwise it draws a single
                // relative-velocity arrow.
                if (item.HitScore is { } score &&
                    score.PlayerVelocity is Vec3 playerVelocity &&
                    score.StructureVelocity is Vec3 structureVelocity) {
                    DrawBreakVelocity(
                        StructureMaterial(item.Key), position,
                        worldToLoss * ToUnity(structureVelocity), ref breakUsed);
                    var playerPosition = contact.Player is { } collider
                        ? worldToLoss * ToUnity(contact.Offset(collider.Center))
                        : position;
                    DrawBreakVelocity(
                        hitbox, playerPosition, worldToLoss * ToUnity(playerVelocity),
                        ref breakUsed);
                } else {
                    DrawBreakVelocity(
                        StructureMaterial(item.Key), position,
                        worldToLoss * ToUnity(relative), ref breakUsed);
                }
            }
        }
        HideUnused(velocityArrows, used);
        HideUnused(breakVelocityArrows, breakUsed);
    }
#endif

    private void DrawBreakVelocity(
        Material color, Vector3 position, Vector3 velocity, ref int used) {
        var speed = velocity.magnitude;
        if (!float.IsFinite(speed) || speed < MinimumArrowSpeed) {
            return;
        }
        // Grows the pool only when every existing break arrow is already in use this frame.
        if (used == breakVelocityArrows.Count) {
            var arrow = CreateArrow(
                physicsRoot, "Break velocity", color,
                0.002f, DrawOrder.StructureVelocity);
            arrow.Shaft.CapVertices = 0;
            breakVelocityArrows.Add(arrow);
        }
        var item = breakVelocityArrows[used++];
        item.Root.localPosition = position;
        // The material is reassigned on every use, because a pooled arrow may have served another
        // structure or the player.
        item.Shaft.Material = color;
        item.Head.Material = color;
        var length = Mathf.Clamp(
            speed * VelocityArrowSeconds * 0.085f,
            0.008f, 0.14f);
        var direction = velocity / speed;
        var headLength = Mathf.Min(
            length * 0.45f, 0.014f);
        SetArrowDirection(
            item, direction, length, headLength, headLength * 0.55f);
        // The segment count is four times the length measured in 0.012 units,
        // rounded up and clamped to 1..12, which gives 4 to 48 segments. The shaft points are then
        // rewritten at even spacing along the direction.
        var segments = 4 * Mathf.Clamp(
            Mathf.CeilToInt(length / 0.012f), 1, 12);
        item.Shaft.PositionCount = segments + 1;
        for (var i = 0; i <= segments; i++) {
            item.Shaft.SetPosition(i, direction * (length * i / segments));
        }
        // Key values run 0,1,1,0 for each group of four, so 8 segments gives 0,1,1,0,0,1,1,0,0.
        // The width rises, holds, falls and stays at zero for a gap, making one dash per four
        // segments.
        if (!breakDashCurves.TryGetValue(segments, out var curve)) {
            var keys = new Keyframe[segments + 1];
            for (var i = 0; i <= segments; i++) {
                keys[i] = new(
                    (float)i / segments, i % 4 is 1 or 2 ? 1f : 0f);
            }
            breakDashCurves[segments] = curve = new(keys);
        }
        item.Shaft.SetWidthCurve(curve);
        item.Root.gameObject.SetActive(true);
    }

    /// <summary>
    /// Uses the same length rule as the player arrow. The offset and the unit direction are both
    /// rotated before drawing.
    /// </summary>
    private void DrawVelocityArrow(
        StructureKey key, Vector3 offset, Vector3 velocity,
        Quaternion rotation, ref int used) {
        var speed = velocity.magnitude;
        if (!float.IsFinite(speed) || speed < MinimumArrowSpeed) {
            return;
        }
        var length = Mathf.Clamp(
            speed * VelocityArrowSeconds * 0.085f,
            0.008f, 0.14f);
        DrawMotionArrow(
            velocityArrows, ref used, StructureMaterial(key),
            rotation * offset, rotation * (velocity / speed), length,
            DrawOrder.StructureVelocity);
    }

    /// <summary>
    /// Reuses the next pooled arrow or creates one, named and sized by order: normal-speed arrows
    /// get width 0.0025 and others 0.002. The material is reset on every reuse, and the diameter
    /// follows the same min(0.45 × length, 0.014) rule, with 0.55 of it passed alongside.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
    private void DrawMotionArrow(
        List<Arrow> pool, ref int used, Material color,
        Vector3 position, Vector3 direction, float length, DrawOrder order) {
        if (used == pool.Count) {
            var normalSpeed = order == DrawOrder.StructureNormalSpeed;
            pool.Add(CreateArrow(
                physicsRoot, normalSpeed ? "Normal speed" : "Relative velocity", color,
                normalSpeed ? 0.0025f : 0.002f, order));
        }
        var item = pool[used++];
        item.Root.localPosition = position;
        item.Shaft.Material = color;
        item.Head.Material = color;
        var diameter = Mathf.Min(
            length * 0.45f,
            0.014f);
        SetArrowDirection(
            item, direction, length, diameter,
            diameter * 0.55f);
        item.Root.gameObject.SetActive(true);
    }
#endif
}
}
