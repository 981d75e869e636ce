using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Pools;
using Il2CppRUMBLE.Environment;
using Il2CppRUMBLE.Physics;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.Players.Subsystems.Hitboxes;
using Il2CppRUMBLE.Players.Utilities;
using Il2CppRUMBLE.Utilities;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace RumbleFlightTrainer;

internal sealed partial class StructureTelemetry : IDisposable
{
    private float hudPoseStepSeconds = 0.02f;
#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private void RefreshCombatSource()
    {
        if (combatManager == null)
        {
            // A failed lookup is never retried, so one exception disables combat telemetry for
            // this instance.
            if (combatManagerFailed) return;
            try
            {
                combatManager = SceneSingleton<CombatManager>.instance;
                if (combatManager == null) return;
                string layerName = combatManager.environmentLayerName;
                int layer = string.IsNullOrEmpty(layerName) ? -1 : LayerMask.NameToLayer(layerName);
                // An empty or unknown layer name leaves terrainLayer null, because NameToLayer
                // returns -1.
                terrainLayer = layer >= 0 ? layer : null;
                // A newly found manager drops any listener on the old event, so the code below
                // subscribes afresh.
                Guard("combat_listener_cleanup", ReleaseCombatSource);
            }
            catch (Exception exception)
            {
                combatManagerFailed = true;
                ReportFailure("combat_manager", exception);
                return;
            }
        }

        if (combatListener != null || combatListenerFailed) return;
        try
        {
            combatEvent = CombatManager.OnProcessCombatEvent;
            if (combatEvent == null) return;
            // Guard keeps exceptions thrown here from reaching the game's event dispatch.
            combatListener = (UnityAction<ICombatEvent>)(Action<ICombatEvent>)((combat) =>
                Guard("combat_callback", () => OnCombat(combat)));
            combatEvent.AddListener(combatListener);
        }
        catch (Exception exception)
        {
            combatListenerFailed = true;
            ReportFailure("combat_listener", exception);
            Guard("combat_listener_cleanup", ReleaseCombatSource);
        }
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private void ReleaseCombatSource()
    {
        // Fields are cleared before RemoveListener, so a throw there still leaves the source empty
        // and able to subscribe again.
        var listener = combatListener;
        var owner = combatEvent;
        combatListener = null;
        combatEvent = null;
        if (owner != null && listener != null) owner.RemoveListener(listener);
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private void OnCombat(ICombatEvent combat)
    {
        if (disposed) return;

        // The first matching event type wins; each branch returns.
        PlayerHitEvent playerHit = combat.TryCast<PlayerHitEvent>();
        if (playerHit != null)
        {
            RecordLocalCombat("player_hit", playerHit.Player, playerHit.StructureSnapshot, combat.Timestamp);
            return;
        }

        PlayerHitFromBeneathEvent beneathHit = combat.TryCast<PlayerHitFromBeneathEvent>();
        if (beneathHit != null)
        {
            RecordLocalCombat("player_hit_from_beneath", beneathHit.Player,
                beneathHit.StructureSnapshot, combat.Timestamp);
            return;
        }

        JumpOnStructureEvent jump = combat.TryCast<JumpOnStructureEvent>();
        if (jump != null)
        {
            RecordLocalCombat("jump_on_structure", jump.Player, jump.StructureSnapshot, combat.Timestamp, new(
                ReadCombatVelocity(jump.StructureSnapshot.Velocity), null, null,
                ReadCombatVelocity(jump.PlayerPhysicsBodyVelocitySnapshot), null), jump);
            return;
        }

        StructureCollisionEvent collision = combat.TryCast<StructureCollisionEvent>();
        if (collision != null) RecordStructureCollision(collision, combat.Timestamp);
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    public CombatHealthSample BeginCombatHealth(Player player, StructureSnapshot snapshot, string kind, int timestamp)
    {
        // The pattern test bypasses Unity's overloaded null check, so the explicit == null also
        // rejects a destroyed structure.
        if (disposed || player == null ||
            player.Controller != controller || player.Data is not PlayerData data ||
            snapshot?.Structure is not { } structure || structure == null) return null;
        Tracked entry = Promote(structure, false);
        if (entry is not { Destroyed: false }) return null;
        // Samples nest through Outer; each sample returned here must be passed to EndCombatHealth
        // to pop it.
        var sample = new CombatHealthSample(player, entry.Key, kind, timestamp,
            data.HealthPoints, session.Segment, activeCombatHealth);
        Guard("player_break_contact_estimate", () => sample.ContactEstimate =
            ReadHudBreakEstimate(entry, new(ReadCombatVelocity(snapshot.Velocity), null, null, null, null)));
        return activeCombatHealth = sample;
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    public void EndCombatHealth(CombatHealthSample before, bool completed)
    {
        // The stack is restored before the other checks, so it unwinds even after disposal or a
        // segment change.
        activeCombatHealth = before.Outer;
        // A sample begun in an earlier segment is dropped without being recorded.
        if (disposed || before.Segment != session.Segment) return;
        if (completed && before.Player.Data is PlayerData data)
            session.CaptureCombatHealth(Time.frameCount, before.Structure, before.Event,
                before.CombatTimestamp, before.HealthBefore, data.HealthPoints);
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private void RecordLocalCombat(string kind, Player player, StructureSnapshot snapshot, int timestamp,
        CombatMeasurement measurement = null, JumpOnStructureEvent jump = null)
    {
        if (player?.Controller != controller) return;
        Structure structure = snapshot.Structure;
        Tracked playerEntry = structure == null ? null : Promote(structure, false);
        StructureKey? key = playerEntry?.Key;
        // The stored key is the fallback when Promote gives no entry.
        if (!key.HasValue && structure != null && keys.TryGetValue(structure.GetInstanceID(), out StructureKey id))
            key = id;

        IronBootsBreakEvidence? iron = null;
        IronBootsApproach ironApproach = null;
        if (jump != null && measurement != null && playerEntry != null && IsActive(playerEntry))
        {
            // The VR body velocity is read in its own try, so a failure there still lets the break
            // measurement run.
            try
            {
                measurement = measurement with
                {
                    PlayerVrBody = ReadCombatVelocity(jump.PlayerVRBodyVelocitySnapshot),
                };
            }
            catch (Exception exception)
            {
                ReportFailure("iron_boots_jump_velocity", exception);
            }
            try { iron = MeasureIronBootsBreak(playerEntry, measurement, out ironApproach); }
            catch (Exception exception) { ReportFailure("iron_boots_jump_event", exception); }
        }
        measurement ??= new(ReadCombatVelocity(snapshot.Velocity), null, null, null, null);
        HudPlayerBreakContact contactEstimate = null;
        if (playerEntry is not null && IsActive(playerEntry))
        {
            Guard(
                "player_break_contact_estimate",
                () => contactEstimate = ReadHudBreakEstimate(playerEntry, measurement));
        }
        PlayerHitScore hitScore = kind == "player_hit"
            ? ReadStoredHitScore(playerEntry, timestamp)
            : null;

        session.CaptureGameplay(Time.frameCount, new GameplayObservation(
            default,
            null,
            kind,
            "CombatManager.OnProcessCombatEvent",
            actor,
            key,
            playerEntry?.Name ?? snapshot.StructureName,
            null,
            null,
            timestamp,
            measurement,
            null,
            null,
            iron,
            ironApproach,
            contactEstimate,
            null,
            hitScore
        ));
    }
#endif

    private void RecordStructureCollision(StructureCollisionEvent collision, int timestamp)
    {
        StructureSnapshot first = collision.FirstStructureSnapshot;
        StructureSnapshot second = collision.SecondStructureSnapshot;
        Structure firstStructure = first.Structure;
        Structure secondStructure = second.Structure;
        TryTracked(firstStructure, out Tracked firstEntry);
        TryTracked(secondStructure, out Tracked secondEntry);
        // The collision is recorded only when at least one side is fully tracked; combat-only
        // entries do not count.
        if (firstEntry is null or { CombatOnly: true } &&
            secondEntry is null or { CombatOnly: true })
        {
            return;
        }
        // An untracked side is promoted as combat-only.
        if (firstStructure != null && firstEntry == null)
            firstEntry = Promote(firstStructure, true);
        if (secondStructure != null && secondEntry == null)
            secondEntry = Promote(secondStructure, true);

        session.CaptureGameplay(Time.frameCount, new GameplayObservation(
            default,
            null,
            "structure_collision",
            "CombatManager.OnProcessCombatEvent",
            null,
            firstEntry is not null ? firstEntry.Key : CombatCounterpartKey(firstStructure),
            firstEntry?.Name ?? first.StructureName,
            secondEntry is not null ? secondEntry.Key :
                CombatCounterpartKey(secondStructure),
            secondEntry?.Name ?? second.StructureName,
            timestamp,
            new(
                ReadCombatVelocity(first.Velocity),
                ReadCombatVelocity(second.Velocity),
                FlightRuntime.ToVec3(collision.CollisionPoint),
                null,
                null),
            null,
            null,
            null,
            null,
            null,
            null,
            null
        ));
    }

    private static CombatVelocity ReadCombatVelocity(Il2CppRUMBLE.Physics.VelocitySnapshot snapshot) =>
        new(FlightRuntime.ToVec3(snapshot.Positional), FlightRuntime.ToVec3(snapshot.Angular));

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private StructureKey? CombatCounterpartKey(Structure structure)
    {
        // Caged structures get no key. Returned ones reuse an existing key and never get a new
        // one.
        if (structure == null || IsCaged(structure)) return null;
        int instanceId = structure.GetInstanceID();
        if (returned.Contains(instanceId))
            return keys.TryGetValue(instanceId, out StructureKey key) ? key : null;
        return KeyFor(structure);
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private bool TryTracked(Structure structure, out Tracked entry)
    {
        entry = null;
        return structure != null &&
            keys.TryGetValue(structure.GetInstanceID(), out StructureKey key) &&
            tracked.TryGetValue(key, out entry);
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private bool IsSettled(StructureKey key, Rigidbody body, Vector3 velocity, Vector3 angularVelocity)
    {
        double now = session.ElapsedSeconds;
        // The limits are squared: 0.15 m/s linear and 0.3 rad/s angular. Any faster sample ends
        // the resting run.
        if (velocity.sqrMagnitude >= 0.0225f || angularVelocity.sqrMagnitude >= 0.09f)
        {
            restStates.Remove(key);
            return false;
        }
        // A gap above 0.25 s since the last slow sample restarts the run. Slow samples at 0 s and
        // 0.1 s, then one at 1.0 s, start a new run at 1.0 s.
        if (!restStates.TryGetValue(key, out var state) || now - state.Latest > 0.25)
            state = (now, now);
        restStates[key] = (state.Start, now);
        // Sleeping bodies count as settled at once; awake ones must stay slow for RestSeconds.
        return body.IsSleeping() || now - state.Start >= RestSeconds;
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private void ResetHudHitWarnings(bool enabled, bool observeModifiers)
    {
        hudHitWarnings.Clear();
        hudTouchingKeys.Clear();
        hudHitboxes.Clear();
        hudWarningContext = null;
        hudWarningContextRead = false;
        hudWarningEnabled = enabled;
        // Turning modifier observation off drops per-entry modifier data, so a later re-enable
        // starts without stale values.
        if (ObserveHudModifierSteps && !observeModifiers)
        {
            foreach (Tracked entry in tracked.Values)
            {
                entry.ModifierForce = null;
                entry.HeldObservedSeconds = null;
            }
        }
        ObserveHudModifierSteps = observeModifiers;
        if (!enabled) return;

        // Structures already touching the player are seeded as touching and so never raise a
        // warning.
        foreach (ActiveContact contact in contacts.Values)
            if (contact.Last.Structure is { } key) hudTouchingKeys.Add(key);
    }
#endif

    private HudHitWarningContext? EnsureHudWarningContext()
    {
        // The flag is set before the read, so a null result is kept and not retried until the next
        // reset.
        if (!hudWarningContextRead)
        {
            hudWarningContextRead = true;
            hudWarningContext = ReadHudHitWarningContext(
                hudWarningPlayerCenter, hudWarningPull);
        }
        return hudWarningContext;
    }

    private HudHitWarningContext? ReadHudHitWarningContext(
        Vector3 playerCenter, float pullForce)
    {
        try
        {
            CombatManager manager = SceneSingleton<CombatManager>.instance;
            Player player = controller.AssignedPlayer;
            PlayerHitboxSystem system = controller.PlayerHitboxSystem;
            Rigidbody vrBody = controller.PlayerPhysics?.VRrigidbody;
            if (manager == null || player == null || system == null ||
                !system.isActiveAndEnabled || vrBody == null)
            {
                return null;
            }
            Il2CppSystem.Collections.Generic.List<PlayerHitbox> hitboxes = system.Hitboxes;
            if (hitboxes == null) return null;
            for (int index = 0, count = hitboxes.Count; index < count; index++)
            {
                PlayerHitbox item = hitboxes[index];
                // PlayerVCMuteHitbox entries and inactive colliders are left out; with no hitbox
                // left there is no context and so no warnings.
                if (item == null || item.TryCast<PlayerVCMuteHitbox>() != null) continue;
                Collider collider = item.AttachedCollider;
                if (!ColliderActive(collider)) continue;
                Transform transform = collider.transform;
                hudHitboxes.Add(new(
                    collider, collider.bounds, transform.position, transform.rotation));
            }
            return hudHitboxes.Count == 0 ? null : new(
                manager,
                player,
                system.CollisionMask.value,
                vrBody.linearVelocity,
                body.linearVelocity,
                ReadHudGravity(body, controller.PlayerMovement.IsGrounded()),
                manager.MinStructureSpeedForImpact,
                manager.playerStructureVelocityFactorTreshold,
                playerCenter,
                pullForce);
        }
        catch (Exception exception)
        {
            ReportFailure("hud_hit_warning_setup", exception);
            return null;
        }
    }

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private void AddHudHitWarning(
        StructureKey key, Structure structure, Collider collider, HudHitWarningContext context)
    {
        if (hudHitWarnings.Contains(key)) return;
        try
        {
            Rigidbody body = collider.attachedRigidbody ?? structure.Rigidbody;
            // The collider layer must be in the hitbox collision mask, tested as a single bit.
            if (destroyedHudKeys.Contains(key) ||
                (context.CollisionMask & (1 << collider.gameObject.layer)) == 0 ||
                body == null || structure.PhysicsFrozen || structure.Indistructable ||
                structure.IsInPool)
            {
                return;
            }
            bool grounded = structure.IsGrounded;
            Vector3 velocity = body.linearVelocity;
            Vector3 gravity = ReadHudGravity(body, grounded);
            Vector3 angularVelocity = body.angularVelocity;
            if (IsSettled(key, body, velocity, angularVelocity))
                gravity = Vector3.zero;
            Bounds bounds = collider.bounds;
            Vector3 centerOfMass = body.worldCenterOfMass;
            Transform transform = collider.transform;
            Vector3 position = transform.position;
            Quaternion rotation = transform.rotation;
            var drive = ReadHudModifierDrive(key, body, grounded);
            if (!IsFreeStructure(key)) return;

            // A predictor projection is used only with no modifier drive and at least 0.5 m/s.
            // When it yields poses it decides alone, even on a miss; otherwise the sweep below
            // runs.
            ReleasedPredictor predictor = ReleasedPredictor.Active;
            if (predictor != null && drive.Duration == 0f &&
                IsFreeStructure(key) && velocity.sqrMagnitude >= 0.25f &&
                ProjectPredictedHit(predictor, structure, body, collider, bounds,
                    transform.position, transform.rotation, centerOfMass,
                    context, out Vector3 predictedHit) is { } projected)
            {
                if (projected == HudHitApproach.Hit && PassesHudHitScore(
                    structure, context, predictedHit))
                {
                    hudHitWarnings.Add(key);
                }
                return;
            }
            var motion = new HitWarningMotion(
                Numerics(velocity),
                Numerics(gravity),
                grounded ? System.Numerics.Vector3.Zero : Numerics(angularVelocity),
                bounds.extents.magnitude + (bounds.center - centerOfMass).magnitude,
                drive);
            // A direct hit, supporting contact, or no pull ends the test. Otherwise a path bent
            // toward the player by the pull is tried as well.
            if (TestMotion(motion, out HudHitApproach approach) ||
                approach == HudHitApproach.GentleSupport || context.PullForce <= 0f)
            {
                return;
            }
            HitWarningTurn turn = HitWarningTurn.TowardPlayer(
                motion.Velocity, Numerics(context.PlayerCenter - centerOfMass),
                context.PullForce, body.mass, grounded);
            if (turn.IsActive)
            {
                HitWarningMotion turned = motion;
                turned.Turn = turn;
                TestMotion(turned, out _);
            }

            bool TestMotion(HitWarningMotion sweep, out HudHitApproach result)
            {
                result = HudHitApproach.Miss;
                if (!FlightHitWarningSweep.Test(
                        predictionHitboxes ??= new FlightHitWarningSweep.HitboxView[hudHitboxes.Count],
                        hudHitboxes.Count, sweep,
                        (body, collider.GetInstanceID(), Numerics(position), Numerics(rotation),
                            Numerics(centerOfMass)),
                        FlightRuntime.Config.Physics.HitWarningClosureSeconds,
                        out FlightHitWarningSweep.HitResult hit))
                {
                    return false;
                }
                result = HudHitApproach.Hit;
                // A hit that fails the score still counts as a hit, so the turned path is not
                // tried.
                if (PassesHudHitScore(
                    structure, context, UnityVector(hit.ImpactVelocity)))
                {
                    hudHitWarnings.Add(key);
                }
                return true;
            }
        }
        catch (Exception exception)
        {
            ReportFailure("hud_hit_warning", exception);
        }
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private static Vector3 PredictedVrVelocity(
        HudHitWarningContext context, System.Numerics.Vector3[] player,
        float seconds, float time)
    {
        // Path samples are evenly spaced over the window. With 5 samples over 0.4 s the step is
        // 0.1 s, and time 0.23 s uses the segment from sample 2 to sample 3.
        if (player.Length < 2 || seconds <= 0f) return context.VrVelocity;
        float sampleSeconds = seconds / (player.Length - 1);
        int index = Math.Clamp((int)(time / sampleSeconds), 0, player.Length - 2);
        Vector3 playerVelocity = UnityVector(
            (player[index + 1] - player[index]) / sampleSeconds);
        // The body's predicted change in velocity is added to the current VR velocity; a
        // non-finite result falls back to the current value.
        Vector3 predicted = context.VrVelocity +
            (playerVelocity - context.BodyVelocity);
        return float.IsFinite(predicted.sqrMagnitude) ? predicted : context.VrVelocity;
    }
#endif

    private static bool PassesHudHitScore(
        Structure structure, HudHitWarningContext context, Vector3 impactVelocity,
        Vector3? playerVelocity = default)
    {
        float speed = impactVelocity.magnitude;
        // No warning is given below the game's minimum impact speed, or when the game already has
        // an event registered for this structure and player.
        if (!float.IsFinite(speed) || !float.IsFinite(context.MinimumSpeed) ||
            speed < context.MinimumSpeed || context.Manager.HasEventRegistered(
                structure, context.Player))
        {
            return false;
        }
        // A structure with base tier zero or below passes on speed alone; any other needs a
        // positive impact tier and a factor strictly above the threshold.
        if (structure.BaseStructureTier <= 0) return true;
        int tier = ReadHudImpactTier(structure, speed);
        Vector3 vrVelocity = playerVelocity ?? context.VrVelocity;
        if (tier <= 0 || !float.IsFinite(vrVelocity.sqrMagnitude)) return false;
        float factor = context.Manager.GetPjotrVelocityFactor(
            vrVelocity, 0, impactVelocity, tier);
        return float.IsFinite(factor) && factor > context.ScoreThreshold;
    }

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private bool IsFreeStructure(StructureKey key)
    {
        // A structure counts as free when untracked, never seen held, or last held more than 0.25
        // s ago.
        return !tracked.TryGetValue(key, out var entry) ||
            entry.HeldObservedSeconds is not { } heldAt ||
            session.ElapsedSeconds - heldAt > 0.25;
    }
#endif

    private HudHitApproach? ProjectPredictedHit(
        ReleasedPredictor predictor, Structure structure, Rigidbody structureBody,
        Collider collider, Bounds bounds, Vector3 position, Quaternion rotation,
        Vector3 centerOfMass, HudHitWarningContext context,
        out Vector3 impactVelocity)
    {
        impactVelocity = default;
        // This returns null when the predictor has no poses for the structure, letting the caller
        // fall back to the sweep.
        if (!predictor.TryGetPoses(structure, 0.35f, 0.02f, hudPoses))
            return null;
        hudPoseStepSeconds = 0.02f;
        return TestPoses(
            structureBody, collider, bounds, position, rotation, centerOfMass,
            context, out impactVelocity);
    }

#if REPEATED_COPY // built from StructureTelemetry.HitPrediction.cs
    private HudHitApproach TestPoses(
        Rigidbody structureBody, Collider collider, Bounds bounds,
        Vector3 position, Quaternion rotation, Vector3 centerOfMass,
        HudHitWarningContext context, out Vector3 impactVelocity)
    {
        impactVelocity = default;
        float extent = bounds.extents.magnitude + (bounds.center - centerOfMass).magnitude;
        var origin = Quaternion.Inverse(structureBody.rotation);
        bool gentleSupport = false;
        // Each pose is taken as the structure's centre of mass at time frame * step seconds; the
        // collider is placed by turning its offset from that centre through the rotation change
        // since now.
        for (int frame = 0; frame < hudPoses.Count; ++frame)
        {
            float time = frame * hudPoseStepSeconds;
            // The hitboxes are shifted by the player's predicted displacement, v*t + a*t*t/2. At
            // 0.1 s with 2 m/s and no acceleration that is 0.2 m.
            Vector3 correction = context.BodyVelocity * time +
                0.5f * context.BodyAcceleration * time * time;
            var (sourcePosition, sourceRotation, sourceVelocity) = hudPoses[frame];
            var delta = sourceRotation * origin;
            Vector3 candidatePosition = sourcePosition +
                delta * (position - centerOfMass);
            Quaternion candidateRotation = delta * rotation;
            // The velocity is taken relative to the player body, so two bodies moving together
            // read as not closing.
            Vector3 candidateVelocity = sourceVelocity - (context.BodyVelocity + context.BodyAcceleration * time);
            for (int hitboxIndex = 0; hitboxIndex < hudHitboxes.Count; ++hitboxIndex)
            {
                var hitbox = hudHitboxes[hitboxIndex];
                var swept = new Bounds(hitbox.Bounds.center + correction, hitbox.Bounds.size);
                // Cheap reject: the radius is the bounds' half-diagonal plus the offset of the
                // bounds centre from the centre of mass, which encloses the collider about its
                // centre of mass.
                if (swept.SqrDistance(sourcePosition) > extent * extent) continue;
                if (!Physics.ComputePenetration(
                    hitbox.Collider, hitbox.Position + correction, hitbox.Rotation,
                    collider, candidatePosition, candidateRotation, out Vector3 direction,
                    out float depth))
                {
                    continue;
                }
                // An overlap already present now only counts while the structure pushes along the
                // direction the hitbox must move to get out; one moving away is ignored.
                if (frame == 0 &&
                    Vector3.Dot(candidateVelocity, direction) <= 0f)
                    continue;
                // Supporting contact does not end the scan; a later real hit still wins, and
                // GentleSupport is returned only when no frame hits.
                if (FlightHitWarningSweep.IsGentleSupport(
                    Numerics(direction), Numerics(candidateVelocity)))
                {
                    gentleSupport = true;
                    continue;
                }
                // The absolute structure velocity is reported as the impact speed, not the
                // relative one, and the hit time is kept for the player-velocity lookup.
                impactVelocity = sourceVelocity;
                lastHitSeconds = time;
                return HudHitApproach.Hit;
            }
        }
        return gentleSupport ? HudHitApproach.GentleSupport : HudHitApproach.Miss;
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.HitPrediction.cs
    public void TestPredictedHits(
        System.Collections.Generic.IReadOnlyList<HudHeldStructure> held, PathOutputs outputs, float seconds)
    {
        if (!hudWarningEnabled || EnsureHudWarningContext() is not HudHitWarningContext context)
            return;
        int included = 0;
        for (int structureOffset = 0; structureOffset < held.Count; ++structureOffset)
        {
            HudHeldStructure candidate = held[structureOffset];
            if (candidate.Mass <= 0f) continue;
            // The slot is taken before the skip checks, because the path outputs hold one entry
            // for each positive-mass candidate in order.
            int index = included++;
            Structure structure = candidate.Source;
            StructureKey key = candidate.Key;
            if (structure == null ||
                hudHitWarnings.Contains(key) ||
                hudTouchingKeys.Contains(key) ||
                destroyedHudKeys.Contains(key))
            {
                continue;
            }
            Rigidbody body = structure.Rigidbody;
            Collider collider = structure.Collider;
            if (body == null || collider == null || !ColliderActive(collider) ||
                (context.CollisionMask & (1 << collider.gameObject.layer)) == 0 ||
                structure.PhysicsFrozen || structure.Indistructable || structure.IsInPool)
            {
                continue;
            }
            var poses = outputs.Structures[index];
            var rotations = outputs.Rotations[index];
            float sampleSeconds = seconds / Math.Max(1, poses.Length - 1);
            // Only the first 0.35 s is tested. The small addend stops rounding from losing a
            // sample: 1 s over 21 poses gives 0.05 s steps, and 0.35 / 0.05 can land just under 7,
            // yet this still yields 8 samples.
            int sampleCount = Math.Min(poses.Length, (int)(0.35f / sampleSeconds + 0.0001f) + 1);
            Vector3 centerOfMass = body.worldCenterOfMass;
            hudPoses.Clear();
            for (int frame = 0; frame < sampleCount; ++frame)
            {
                // Frame 0 uses the measured velocity; later frames difference consecutive path
                // points. The points are offsets from the current centre of mass.
                Vector3 velocity = frame == 0 ? candidate.VelocityWorld :
                    UnityVector((poses[frame] - poses[frame - 1]) / sampleSeconds);
                var rotation = rotations[frame];
                hudPoses.Add((
                    centerOfMass + UnityVector(poses[frame]),
                    new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W),
                    velocity));
            }
            var bounds = collider.bounds;
            var transform = collider.transform;
            hudPoseStepSeconds = sampleSeconds;
            var result = TestPoses(
                body, collider, bounds, transform.position, transform.rotation,
                centerOfMass, context, out Vector3 impactVelocity);
            // The player's velocity is re-predicted at the hit time only when there is a hit to
            // score.
            Vector3? predictedPlayer = result != HudHitApproach.Hit ? null :
                PredictedVrVelocity(context, outputs.Player, seconds, lastHitSeconds);
            if (result == HudHitApproach.Hit &&
                PassesHudHitScore(structure, context, impactVelocity, predictedPlayer))
            {
                hudHitWarnings.Add(key);
            }
        }
    }
#endif
}
