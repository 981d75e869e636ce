/*
 * Logs combat, collision and destruction events for structures the local player interacts with,
 * and judges whether free structures are about to hit that player so the HUD can warn.
 * RefreshCombatSource finds the CombatManager scene singleton, resolves its environment layer and
 * attaches a guarded listener to the combat event. OnCombat sorts each event by concrete type and
 * sends it to RecordLocalCombat or RecordStructureCollision, which pass observations to the
 * session. BeginCombatHealth and EndCombatHealth bracket a hit by pushing and popping a
 * CombatHealthSample chain through Outer, and OnDestroyed walks that chain to attach hit context
 * to a destruction. The HUD path caches one warning context until ResetHudHitWarnings clears it,
 * then tests each structure with the released-trajectory predictor or with motion assessment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.Players.Subsystems.Hitboxes;
using Il2CppRUMBLE.Pools;
using Il2CppRUMBLE.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;

#pragma warning disable CS8632

namespace RumbleFlightTrainer;

internal sealed partial class StructureTelemetry : IDisposable
{
    private void OnDestroyed(Tracked entry)
    {
        // The Destroyed flag makes this run once per entry, so a repeated destruction callback
        // adds no second observation.
        if (entry.Destroyed || disposed) return;
        entry.Destroyed = true;
        ClearFlickDisplay(entry.Structure);
        entry.DestructionTick = session.LastPhysicsTick;
        destroyedHudKeys.Add(entry.Key);
        // With no environment layer resolved, environment impacts cannot be attributed, so the
        // session is told this structure's impact is dropped.
        if (terrainLayer is null) session.DropStructureImpact(Time.frameCount, "environment_layer_unavailable", entry.Key, null);
        // The walk goes from the innermost active health sample outward to the first one for this
        // structure, so a structure destroyed in the middle of a hit carries that hit's timestamp,
        // contact estimate and event kind.
        CombatHealthSample owner = activeCombatHealth;
        while (owner is not null && owner.Structure != entry.Key) owner = owner.Outer;
        session.CaptureGameplay(Time.frameCount, new GameplayObservation(default, null, "structure_destroyed",
            "Structure.onStructureDestroyed", null, entry.Key, entry.Name, null, null,
            owner?.CombatTimestamp is { } timestamp ? timestamp : null, null, null, DirectEnvironmentImpact(entry.Key), null,
            null, owner?.ContactEstimate, owner?.Event, owner?.Event == "player_hit" ? ReadStoredHitScore(entry, owner.CombatTimestamp) : null));
        // Contacts are closed only after the destruction observation has been captured.
        CloseContacts(entry.Key, "structure_destroyed");
    }

    public void OnModifier(IProcessor processor, StackConfiguration configuration)
    {
        // Either the processor itself or the configuration's processor may identify the local
        // player, so this method accepts both.
        if (!IsLocalProcessor(processor) && !IsLocalProcessor(configuration?.Processor)) return;
        Structure structure = ModifierStructure(configuration);
        Tracked entry = structure == null ? null : Promote(structure, false);
        if (entry != null) entry.LocalModifierObserved = true;
    }

    private static Structure ModifierStructure(StackConfiguration configuration)
    {
        // The result is null when the target is missing or is not a ProcessableComponent;
        // otherwise it is the nearest Structure on the target or one of its parents.
        ProcessableComponent target = configuration?.TargetProcessable?.TryCast<ProcessableComponent>();
        return target == null ? null : target.GetComponentInParent<Structure>();
    }

    private bool IsLocalProcessor(IProcessor processor)
    {
        // Processors of other types cast to null and are treated as not local; a cast processor
        // counts as local only when it matches the controller's PlayerProcessor.
        PlayerStackProcessor stack = processor?.TryCast<PlayerStackProcessor>();
        return stack != null && stack == controller.PlayerProcessor;
    }

    /// <summary>
    /// This is safe to call repeatedly. Each half stops for good after its own failure flag is set,
    /// while a null manager or null event only returns early, so a later call tries again.
    /// </summary>
    private void RefreshCombatSource()
    {
        if (combatManager == null)
        {
            if (combatManagerFailed) return;
            try
            {
                combatManager = SceneSingleton<CombatManager>.instance;
                if (combatManager == null) return;
                string layerName = combatManager.environmentLayerName;
                // An empty layer name and an unknown name, for which NameToLayer returns -1, both
                // leave terrainLayer null.
                int layer = string.IsNullOrEmpty(layerName) ? -1 : LayerMask.NameToLayer(layerName);
                terrainLayer = layer >= 0 ? layer : null;
                // Any listener still attached to an earlier event source is detached before the
                // new subscription below.
                Guard("combat_listener_cleanup", ReleaseCombatSource);
            }
            catch (Exception error)
            {
                combatManagerFailed = true;
                ReportFailure("combat_manager", error);
                return;
            }
        }
        if (combatListener != null || combatListenerFailed) return;
        try
        {
            combatEvent = CombatManager.OnProcessCombatEvent;
            // The failure flag stays unset here, so a later refresh can subscribe once the event
            // exists.
            if (combatEvent == null) return;
            // The callback runs OnCombat inside Guard under the "combat_callback" label, so an
            // exception in OnCombat goes to Guard and not into the game's event dispatch.
            combatListener = new Action<ICombatEvent>(combat => Guard("combat_callback", () => OnCombat(combat)));
            combatEvent.AddListener(combatListener);
        }
        catch (Exception error)
        {
            combatListenerFailed = true;
            ReportFailure("combat_listener", error);
            // A half-finished subscription is undone so combatListener stays null together with
            // the failure flag.
            Guard("combat_listener_cleanup", ReleaseCombatSource);
        }
    }

    private void ReleaseCombatSource()
    {
        // Both fields are cleared before RemoveListener runs, so a throwing removal still leaves
        // no stale listener or source behind.
        UnityAction<ICombatEvent> listener = combatListener;
        UnityEvent<ICombatEvent> source = combatEvent;
        combatListener = null;
        combatEvent = null;
        if (source != null && listener != null) source.RemoveListener(listener);
    }

    private void OnCombat(ICombatEvent combat)
    {
        if (disposed) return;
        // The casts are tried in a fixed order and the first match returns. Event types that match
        // none of these casts are ignored.
        PlayerHitEvent hit = combat.TryCast<PlayerHitEvent>();
        if (hit != null)
        {
            RecordLocalCombat("player_hit", hit.Player, hit.StructureSnapshot, combat.Timestamp);
            return;
        }
        PlayerHitFromBeneathEvent beneath = combat.TryCast<PlayerHitFromBeneathEvent>();
        if (beneath != null)
        {
            RecordLocalCombat("player_hit_from_beneath", beneath.Player, beneath.StructureSnapshot, combat.Timestamp);
            return;
        }
        JumpOnStructureEvent jump = combat.TryCast<JumpOnStructureEvent>();
        if (jump != null)
        {
            // Only jump events get a prebuilt measurement, holding the structure's velocity and
            // the player physics body's velocity.
            RecordLocalCombat("jump_on_structure", jump.Player, jump.StructureSnapshot, combat.Timestamp,
                new CombatMeasurement(ReadCombatVelocity(jump.StructureSnapshot.Velocity), null, null, ReadCombatVelocity(jump.PlayerPhysicsBodyVelocitySnapshot), null), jump);
            return;
        }
        StructureCollisionEvent structureCollision = combat.TryCast<StructureCollisionEvent>();
        if (structureCollision != null) RecordStructureCollision(structureCollision, combat.Timestamp);
    }

    public CombatHealthSample BeginCombatHealth(Player player, StructureSnapshot snapshot, string kind, int timestamp)
    {
        // A sample is created only for this controller's player with readable Data, and the caller
        // must later pass it to EndCombatHealth.
        if (disposed || player == null || player.Controller != controller || player.Data is not { } data)
            return null;
        Structure subject = snapshot?.Structure;
        // The first test catches a plain null reference and the second catches a destroyed Unity
        // object through Unity's overloaded equality.
        if (subject is null || subject == null)
            return null;
        Tracked entry = Promote(subject, false);
        if (entry == null || entry.Destroyed) return null;
        // The new sample records health before the hit and links the current active sample as
        // Outer, forming a stack for nested hits.
        CombatHealthSample sample = new(player, entry.Key, kind, timestamp, data.HealthPoints, session.Segment, activeCombatHealth);
        // Guard keeps a failing estimate from blocking the sample, in which case ContactEstimate
        // stays unset.
        Guard("player_break_contact_estimate", () =>
            sample.ContactEstimate = ReadHudBreakEstimate(entry, new CombatMeasurement(ReadCombatVelocity(snapshot.Velocity), null, null, null, null)));
        return activeCombatHealth = sample;
    }

    public void EndCombatHealth(CombatHealthSample before, bool completed)
    {
        // The sample is popped before the disposed and segment checks, so the chain unwinds even
        // when nothing is recorded.
        activeCombatHealth = before.Outer;
        if (disposed || before.Segment != session.Segment) return;
        // Health is captured as a before and after pair only for completed hits; for example,
        // HealthBefore 20 and a final 15 give a recorded drop of 5.
        if (completed && before.Player.Data is { } finalData)
            session.CaptureCombatHealth(Time.frameCount, before.Structure, before.Event, before.CombatTimestamp, before.HealthBefore, finalData.HealthPoints);
    }

    private void RecordLocalCombat(string kind, Player player, StructureSnapshot snapshot, int timestamp, CombatMeasurement measurement = null, JumpOnStructureEvent jump = null)
    {
        // Combat events that involve other players are ignored.
        if (player?.Controller != controller) return;
        Structure structure = snapshot.Structure;
        Tracked entry = structure == null ? null : Promote(structure, false);
        StructureKey? key = entry?.Key;
        // When Promote yields no entry, a key stored earlier for this instance id still labels the
        // observation.
        if (key == null && structure != null && keys.TryGetValue(structure.GetInstanceID(), out StructureKey resolved)) key = resolved;
        IronBootsBreakEvidence? breakEvidence = null;
        IronBootsApproach ironBootsApproach = null;
        // The iron boots analysis runs only for jump events on active tracked entries. Its two try
        // blocks are separate, so a failed VR body velocity read leaves that field null and the
        // break measurement still runs.
        if (jump != null && measurement != null && entry != null && IsActive(entry))
        {
            try
            {
                measurement = measurement with { PlayerVrBody = ReadCombatVelocity(jump.PlayerVRBodyVelocitySnapshot) };
            }
            catch (Exception error)
            {
                ReportFailure("iron_boots_jump_velocity", error);
            }
            try
            {
                breakEvidence = MeasureIronBootsBreak(entry, measurement, out ironBootsApproach);
            }
            catch (Exception error)
            {
                ReportFailure("iron_boots_jump_event", error);
            }
        }
        // Events other than jumps, and jumps that built no measurement, fall back to the
        // snapshot's structure velocity alone.
        measurement ??= new CombatMeasurement(ReadCombatVelocity(snapshot.Velocity), default, null, null, null);
        HudPlayerBreakContact contactEstimate = null;
        if (entry != null && IsActive(entry))
            Guard("player_break_contact_estimate", () =>
                contactEstimate = ReadHudBreakEstimate(entry, measurement));
        // A stored hit score is attached only to "player_hit" events.
        PlayerHitScore hitScore = kind == "player_hit" ? ReadStoredHitScore(entry, timestamp) : null;
        session.CaptureGameplay(Time.frameCount, new GameplayObservation(default, null, kind,
            "CombatManager.OnProcessCombatEvent", actor, key, entry?.Name ?? snapshot.StructureName,
            null, null, timestamp, measurement, null, null, breakEvidence, ironBootsApproach, contactEstimate, null, hitScore));
    }

#if REPEATED_COPY // built from StructureTelemetry.HitWarningContext.cs
    private void RecordStructureCollision(StructureCollisionEvent collision, int timestamp)
    {
        StructureSnapshot firstSnapshot = collision.FirstStructureSnapshot;
        StructureSnapshot secondSnapshot = collision.SecondStructureSnapshot;
        Structure first = firstSnapshot.Structure;
        Structure second = secondSnapshot.Structure;
        TryTracked(first, out Tracked firstEntry);
        TryTracked(second, out Tracked secondEntry);
        // CombatOnly != false is true for an untracked side and for a side tracked as combat-only.
        // A collision is therefore logged only when at least one side is tracked with CombatOnly
        // set to false.
        if (firstEntry?.CombatOnly != false && secondEntry?.CombatOnly != false) return;
        // Untracked sides are promoted with the combat-only flag set.
        if (first != null && firstEntry == null) firstEntry = Promote(first, true);
        if (second != null && secondEntry == null) secondEntry = Promote(second, true);
        // A side with no tracked entry gets its key from CombatCounterpartKey and its name from
        // the snapshot.
        session.CaptureGameplay(Time.frameCount, new GameplayObservation(default, null, "structure_collision",
            "CombatManager.OnProcessCombatEvent", null, firstEntry?.Key ?? CombatCounterpartKey(first), firstEntry?.Name ?? firstSnapshot.StructureName,
            secondEntry?.Key ?? CombatCounterpartKey(second), secondEntry?.Name ?? secondSnapshot.StructureName,
            timestamp, new CombatMeasurement(ReadCombatVelocity(firstSnapshot.Velocity), ReadCombatVelocity(secondSnapshot.Velocity), FlightRuntime.ToVec3(collision.CollisionPoint), null, null), null,
            null, null, null, null, null, null));
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.HitWarningContext.cs
    private static CombatVelocity ReadCombatVelocity(Il2CppRUMBLE.Physics.VelocitySnapshot snapshot)
        => new(FlightRuntime.ToVec3(snapshot.Positional), FlightRuntime.ToVec3(snapshot.Angular));
#endif

    private StructureKey? CombatCounterpartKey(Structure structure)
    {
        // Caged structures give no key. For an instance in the returned set, only a key already
        // stored for it is reused, and KeyFor is not called.
        if (structure == null || IsCaged(structure)) return null;
        int instance = structure.GetInstanceID();
        if (returned.Contains(instance)) return keys.TryGetValue(instance, out StructureKey key) ? key : null;
        return KeyFor(structure);
    }

    private bool TryTracked(Structure structure, out Tracked entry)
    {
        entry = null;
        // The lookup takes two steps, instance id to key and then key to entry, and any miss
        // returns false with entry null.
        return structure != null && keys.TryGetValue(structure.GetInstanceID(), out StructureKey key) && tracked.TryGetValue(key, out entry);
    }

    private bool IsSettled(StructureKey key, Rigidbody body, Vector3 velocity, Vector3 angularVelocity)
    {
        double now = session.ElapsedSeconds;
        // The thresholds are squared: linear speed below 0.15 units/s and angular speed below 0.3
        // rad/s. Any faster motion clears the rest record at once.
        if (!(velocity.sqrMagnitude < 0.0225f && angularVelocity.sqrMagnitude < 0.09f))
        { restStates.Remove(key); return false; }
        // A gap of more than 0.25 s since the last calm reading restarts the rest window at the
        // current time.
        if (!restStates.TryGetValue(key, out var state) || now - state.LastSeconds > 0.25)
            state = (now, now);
        restStates[key] = (state.FirstSeconds, now);
        // A sleeping body settles at once; otherwise the body must stay calm for 0.1 s. For
        // example, with the first calm reading at 1.00 s, readings at 1.05 s and 1.12 s give false
        // and then true.
        return body.IsSleeping() || now - state.FirstSeconds >= RestSeconds;
    }

    private void ResetHudHitWarnings(bool enabled, bool observeModifiers)
    {
        // Every per-pass cache is emptied, including the context read flag, so the next
        // EnsureHudWarningContext call reads the context again.
        hudHitWarnings.Clear();
        hudTouchingKeys.Clear();
        hudHitboxes.Clear();
        hudWarningContext = null;
        hudWarningContextRead = false;
        hudWarningEnabled = enabled;
        // Turning modifier observation off drops each entry's stored modifier force and its last
        // held time.
        if (ObserveHudModifierSteps && !observeModifiers)
            foreach (Tracked entry in tracked.Values)
            {
                entry.ModifierForce = null;
                entry.HeldObservedSeconds = null;
            }
        ObserveHudModifierSteps = observeModifiers;
        if (!enabled) return;
        // When warnings are enabled, the touching set is filled again from the last structure of
        // each active contact.
        foreach (ActiveContact contact in contacts.Values)
            if (contact.Last.Structure is { } key) hudTouchingKeys.Add(key);
    }

#if REPEATED_COPY // built from StructureTelemetry.HitWarningContext.cs
    private HudHitWarningContext? EnsureHudWarningContext()
    {
        // The flag is set before the read, so a null context is also cached until the next reset.
        if (!hudWarningContextRead)
        {
            hudWarningContextRead = true;
            hudWarningContext = ReadHudHitWarningContext(hudWarningPlayerCenter, hudWarningPull);
        }
        return hudWarningContext;
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.HitWarningContext.cs
    private HudHitWarningContext? ReadHudHitWarningContext(Vector3 playerCenter, float pullForce)
    {
        try
        {
            CombatManager manager = SceneSingleton<CombatManager>.instance;
            Player player = controller.AssignedPlayer;
            PlayerHitboxSystem hitboxes = controller.PlayerHitboxSystem;
            Rigidbody vrrigidbody = controller.PlayerPhysics?.VRrigidbody;
            if (manager == null || player == null || hitboxes == null || !hitboxes.isActiveAndEnabled || vrrigidbody == null) return null;
            Il2CppSystem.Collections.Generic.List<PlayerHitbox> list = hitboxes.Hitboxes;
            if (list == null) return null;
            for (int index = 0, count = list.Count; index < count; ++index)
            {
                PlayerHitbox item = list[index];
                // Mute hitboxes and inactive colliders are skipped, and each remaining hitbox's
                // bounds and pose are captured now.
                if (item == null || item.TryCast<PlayerVCMuteHitbox>() != null) continue;
                Collider collider = item.AttachedCollider;
                if (!ColliderActive(collider)) continue;
                Transform transform = collider.transform;
                hudHitboxes.Add(new HudPlayerHitbox(collider, collider.bounds, transform.position, transform.rotation));
            }
            // With no usable hitboxes there is no context, and warnings are skipped for this pass.
            return hudHitboxes.Count == 0 ? null : new HudHitWarningContext(
                manager, player, hitboxes.CollisionMask.value, vrrigidbody.linearVelocity, body.linearVelocity,
                ReadHudGravity(body, controller.PlayerMovement.IsGrounded()), manager.MinStructureSpeedForImpact,
                manager.playerStructureVelocityFactorTreshold, playerCenter, pullForce);
        }
        catch (Exception error)
        {
            ReportFailure("hud_hit_warning_setup", error);
            return null;
        }
    }
#endif

    private void AddHudHitWarning(StructureKey key, Structure structure, Collider collider, HudHitWarningContext context)
    {
        // Each key is considered at most once between resets.
        if (hudHitWarnings.Contains(key)) return;
        try
        {
            Rigidbody structureBody = collider.attachedRigidbody ?? structure.Rigidbody;
            // The collider's layer must be set in the hitbox collision mask; for example, layer 9
            // needs bit value 512.
            if (destroyedHudKeys.Contains(key) || (context.CollisionMask & (1 << collider.gameObject.layer)) == 0 || structureBody == null ||
                structure.PhysicsFrozen || structure.Indistructable || structure.IsInPool) return;
            bool grounded = structure.IsGrounded;
            Vector3 velocity = structureBody.linearVelocity;
            Vector3 gravity = ReadHudGravity(structureBody, grounded);
            Vector3 angularVelocity = structureBody.angularVelocity;
            // A settled structure gets zero gravity, so a resting structure is not predicted to
            // fall into the player.
            if (IsSettled(key, structureBody, velocity, angularVelocity))
                { gravity = Vector3.zero; }
            Bounds bounds = collider.bounds;
            Vector3 centerOfMass = structureBody.worldCenterOfMass;
            Transform transform = collider.transform;
            Vector3 position = transform.position;
            Quaternion rotation = transform.rotation;
            HitWarningDrive drive = ReadHudModifierDrive(key, structureBody, grounded);
            // A structure seen held within the last 0.25 s is skipped.
            if (!IsFreeStructure(key)) return;
            ReleasedPredictor predictor = ReleasedPredictor.Active;
            // The predictor is used only when there is no modifier drive and the speed is at least
            // 0.5 units/s, which is 0.25 squared.
            if (predictor != null && drive.Duration == 0f && IsFreeStructure(key) &&
                velocity.sqrMagnitude >= 0.25f &&
                ProjectPredictedHit(predictor, structure, structureBody, collider, bounds, position, rotation,
                    centerOfMass, context, out Vector3 predictedVelocity) is { } predictedApproach)
            {
                if (predictedApproach == HudHitApproach.Hit && HudPlayerOverlapsImpact(predictedVelocity, context))
                    hudHitWarnings.Add(key);
                // Once the predictor gives an approach, that result is final, even when it is not
                // a hit.
                return;
            }
            // Angular velocity is ignored while the structure is grounded. The radius adds the
            // collider's extent to the offset of the bounds center from the center of mass,
            // covering the collider as it turns about that point.
            HitWarningMotion motion = new(Numerics(velocity), Numerics(gravity), grounded ? System.Numerics.Vector3.Zero
                : Numerics(angularVelocity), bounds.extents.magnitude + (bounds.center - centerOfMass).magnitude, drive, default, false);
            // Motion assessment stops here when it returns true, when the approach is gentle
            // support, or when there is no pull force.
            if (AssessHudMotion(motion, out HudHitApproach approach, ref context, ref structureBody) || approach == HudHitApproach.GentleSupport ||
                context.PullForce <= 0f) return;
            // The structure is then assessed again with a turn toward the player center, built
            // from the pull force and the structure's mass.
            HitWarningTurn turn = HitWarningTurn.TowardPlayer(motion.Velocity,
                Numerics(context.PlayerCenter - centerOfMass), context.PullForce, structureBody.mass, grounded);
            if (turn.IsActive)
                AssessHudMotion(motion with { Turn = turn }, out _, ref context, ref structureBody);

            // The motion is taken relative to the player's body and swept against the hitboxes for
            // 0.35 s. A hit that fails the score still counts as a hit, so the turned path is not
            // tried; the score uses the motion's own velocity at the hit time.
            bool AssessHudMotion(HitWarningMotion candidate, out HudHitApproach result,
                ref HudHitWarningContext warning, ref Rigidbody body)
            {
                HitWarningMotion relative = candidate.RelativeTo(
                    Numerics(warning.BodyVelocity), Numerics(warning.BodyAcceleration));
                result = ProjectHudHitApproach(collider, bounds, position, rotation, centerOfMass,
                    body.angularVelocity, relative, 0.35f, out float time);
                if (result != HudHitApproach.Hit) return false;
                if (HudPlayerOverlapsImpact(UnityVector(candidate.VelocityAt(time)), warning))
                    hudHitWarnings.Add(key);
                return true;
            }
        }
        catch (Exception error) { ReportFailure("hud_hit_warning", error); }

        // An impact warns only when the game would score it against the player.
        bool HudPlayerOverlapsImpact(Vector3 impactVelocity, HudHitWarningContext warning)
            => PassesHudHitScore(structure, warning, impactVelocity);
    }

    private static Vector3 PredictedVrVelocity(HudHitWarningContext context, System.Numerics.Vector3[] player, float seconds, float time)
    {
        // With fewer than two samples or no duration, there is no rate to take, so the current VR
        // velocity is used.
        if (player.Length < 2 || seconds <= 0f) return context.VrVelocity;
        float interval = seconds / (player.Length - 1);
        // For example, 5 samples over 0.4 s give an interval of 0.1 s. A time of 0.25 s selects
        // samples 2 and 3, and later times clamp to the last pair.
        int index = Math.Clamp((int)(time / interval), 0, player.Length - 2);
        Vector3 playerAcceleration = UnityVector((player[index + 1] - player[index]) / interval);
        // The current VR velocity is shifted by how far the sampled rate differs from the current
        // body velocity. A non-finite result falls back to the current VR velocity.
        Vector3 velocity = context.VrVelocity + (playerAcceleration - context.BodyVelocity);
        return float.IsFinite(velocity.sqrMagnitude) ? velocity : context.VrVelocity;
    }

#if REPEATED_COPY // built from StructureTelemetry.HitWarningContext.cs
    private static bool PassesHudHitScore(Structure structure, HudHitWarningContext context, Vector3 impactVelocity, Vector3? playerVelocity = null)
    {
        float speed = impactVelocity.magnitude;
        // Impacts slower than the manager's minimum fail the score, as do impacts for which the
        // manager already has an event registered for this structure and player.
        if (!float.IsFinite(speed) || !float.IsFinite(context.MinimumSpeed) || speed < context.MinimumSpeed ||
            context.Manager.HasEventRegistered(structure, context.Player)) return false;
        // Structures with a base tier of zero or less pass on speed alone.
        if (structure.BaseStructureTier <= 0) return true;
        int tier = ReadHudImpactTier(structure, speed);
        Vector3 vrVelocity = playerVelocity ?? context.VrVelocity;
        if (tier <= 0 || !float.IsFinite(vrVelocity.sqrMagnitude)) return false;
        float score = context.Manager.GetPjotrVelocityFactor(vrVelocity, 0, impactVelocity, tier);
        // The manager's velocity factor must be finite and strictly greater than the threshold.
        return float.IsFinite(score) && score > context.ScoreThreshold;
    }
#endif

    private bool IsFreeStructure(StructureKey key)
    {
        // A structure never observed held counts as free; otherwise it counts as free only after
        // 0.25 s since it was last seen held.
        if (tracked.TryGetValue(key, out Tracked entry) && entry.HeldObservedSeconds is { } held)
            return session.ElapsedSeconds - held > 0.25;
        return true;
    }

#if REPEATED_COPY // built from StructureTelemetry.HitWarningContext.cs
    private HudHitApproach? ProjectPredictedHit(ReleasedPredictor predictor, Structure structure,
        Rigidbody structureBody, Collider collider, Bounds bounds, Vector3 position, Quaternion rotation,
        Vector3 centerOfMass, HudHitWarningContext context, out Vector3 impactVelocity)
    {
        impactVelocity = default;
        // A null result tells AddHudHitWarning to fall back to motion assessment. The shared
        // hudPoses buffer is passed to both TryGetPoses and TestPoses.
        if (!predictor.TryGetPoses(structure, 0.35f, 0.02f, hudPoses)) return null;
        return TestPoses(structureBody, collider, bounds, position, rotation, centerOfMass,
            context, out impactVelocity);
    }
#endif
}
