using System.Numerics;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Players;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace RumbleFlightTrainer;

internal sealed partial class StructureTelemetry : IDisposable
{
#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private void ObserveContact(int receiverId, Collision collision, string phase)
    {
        var pair = collision.m_Pair;
        bool flipped = collision.Flipped;
        // The key keeps the player collider as the first ID whichever way the native pair is
        // stored, so enter, stay and exit for one pair share a dictionary key.
        var pairKey = flipped
            ? new ContactKey(ColliderId(pair.m_OtherColliderID), ColliderId(pair.m_ColliderID))
            : new ContactKey(ColliderId(pair.m_ColliderID), ColliderId(pair.m_OtherColliderID));
        // Exit needs only the ID key, so it is handled before any collider lookups. An exit with
        // no stored contact does nothing.
        if (phase == "exit")
        {
            if (contacts.Remove(pairKey, out var ended))
                EndContact(ended.Last, "exit", null);
            return;
        }

        var structureCollider = collision.collider;
        if (structureCollider == null)
            return;
        var playerCollider = flipped ? pair.otherCollider : pair.collider;
        var body = structureCollider.attachedRigidbody;
        var candidate = FindStructure(structureCollider);
        var environmentLayer = structureCollider.gameObject.layer;
        // The "is null" test checks the managed reference, and "== null" uses Unity's check for a
        // destroyed native object.
        if (candidate is null || candidate == null)
            return;
        var tick = session.LastPhysicsTick;
        var entry = FindContactEntry(candidate, tick);
        if (entry == null) return;
        // Repeated callbacks for one pair in one tick with the same phase and structure add
        // nothing, so they are skipped.
        if (contacts.TryGetValue(pairKey, out var active) &&
            active.Last.GeometryTick == tick &&
            active.Last.Phase == phase &&
            active.Last.Structure == entry.Key) return;
        // The same collider ID pair now resolves to a different structure key, so the old interval
        // is closed before the new one starts.
        if (active != null && active.Last.Structure != entry.Key)
            EndContact(active.Last, "interrupted", "collider_identity_changed");

        double elapsed = session.ElapsedSeconds;
        int contactCount = collision.contactCount;
        var points = ReadPlayerContactPoints(collision, candidate.transform, contactCount, false);
        // Report the pair impulse only once per fixed tick; later callbacks for
        // the same pair in that tick keep their contact points but no impulse.
        Vec3? impulse = contactCount > 0 && impulsesThisTick.Add(pairKey)
            ? FlightRuntime.ToVec3(collision.impulse)
            : null;
        var observation = new ContactObservation(
            default, null, phase, pairKey,
            PlayerHitbox(pairKey.PlayerColliderId), receiverId, body == null ? null : body.GetInstanceID(),
            "structure", environmentLayer, entry.Key, entry.Name, points, contactCount, impulse,
            contactCount > 0 ? flipped : null, tick,
            sampledKeys.Contains(entry.Key) || !nearby.TryGetValue(entry.Key, out var nearbyMotion) ? null : nearbyMotion,
            null,
            Time.inFixedTimeStep ? Time.fixedTimeAsDouble : null);
        if (contactCount > 0)
        {
            observation = observation with { RelativeLinearVelocity = TryCollisionLinearVelocity(collision) };
            observation = CaptureContactDetails(
                observation, entry, playerCollider, structureCollider, body, elapsed);
        }
        // A Kill/destruction snapshot has a different on-screen meaning from a
        // normal collision. Record the contact itself, but neither extend a live
        // contact interval nor create a spurious CONTACT HOLD estimate.
        if (entry.Destroyed)
        {
            session.CaptureContact(Time.frameCount, observation);
            return;
        }
        // Kept so a later exit or interruption can report this last observation.
        contacts[pairKey] = new ActiveContact(playerCollider, structureCollider, observation);
        // Iron boots sampling needs a known physics tick.
        if (tick is { } recordedTick)
            SampleIronBoots(recordedTick, elapsed, observation,
                entry, playerCollider, structureCollider);
        session.CaptureContact(Time.frameCount, observation);
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private string PlayerHitbox(int colliderId)
    {
        if (colliderId == footId) return "foot";
        if (colliderId == capsuleId) return "capsule";
        return "other";
    }
#endif

    /// <summary>
    /// A destroyed structure is accepted only in the physics tick it was destroyed in; later
    /// contacts with it return null and are dropped. Otherwise Promote decides, and it refuses
    /// inactive, returned and caged structures.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private Tracked? FindContactEntry(Structure structure, long? tick)
    {
        if (TryTracked(structure, out var direct) && direct?.Destroyed == true)
        {
            return tick is { } recordedTick &&
                direct.DestructionTick == recordedTick ? direct : null;
        }

        return Promote(structure);
    }
#endif

    private static ContactGeometry[] ReadPlayerContactPoints(
        Collision collision, Transform structure, int count, bool structureSide)
    {
        // Collision.GetContact is valid only while Unity is dispatching the
        // collision. Reify at most PhysX's fixed eight-point manifold capacity.
        var reified = new ContactGeometry[Math.Min(count, 8)];
        for (int index = 0; index < reified.Length; index++)
        {
            var contact = collision.GetContact(index);
            // With structureSide set, the normal is negated. Point and normal are also stored in
            // the structure's local space.
            var normal = structureSide ? -contact.normal : contact.normal;
            reified[index] = new ContactGeometry(
                FlightRuntime.ToVec3(contact.point),
                FlightRuntime.ToVec3(normal),
                contact.separation,
                FlightRuntime.ToVec3(structure.InverseTransformPoint(contact.point)),
                FlightRuntime.ToVec3(structure.InverseTransformDirection(normal)));
        }
        return reified;
    }

#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private void AddObserver(Rigidbody? receiver, HashSet<int> receivers)
    {
        // receivers.Add makes this a no-op for a body that already has an observer.
        if (receiver == null || !receivers.Add(receiver.GetInstanceID())) return;
        var observer = receiver.gameObject.AddComponent<FlightContactObserver>();
        observers.Add(observer);
        observer.Bind(this, receiver.GetInstanceID());
        receivingBodies[receiver.GetInstanceID()] = receiver;
    }
#endif

    /// <summary>
    /// Returns true when structures in range may have been left unsampled: capacity was reached,
    /// capacity is zero, or the result buffer was full.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private bool SampleNearby(int capacity)
    {
        nearby.Clear();
        if (nearbyFailed || combatManager == null) return false;
        if (capacity == 0) return true;
        try
        {
            var found = combatManager.GetStructuresInRange(body.worldCenterOfMass, 4f, false, out var total);
            if (found == null) return false;
            // Reads no more than the reported total, the cap or the array length. With total 5 and
            // a 16-slot array, only 5 entries are read.
            int count = Math.Min(total, Math.Min(MaxNearbyResults, found.Length));
            for (int index = 0; index < count; index++)
            {
                var structure = found[index];
                if (structure == null || !structure.gameObject.activeInHierarchy ||
                    returned.Contains(structure.GetInstanceID()) || IsCaged(structure)) continue;
                var key = KeyFor(structure);
                if (!sampledKeys.Contains(key) && !nearby.ContainsKey(key) &&
                    ReadFixedStructureMotion(structure, key, structure.name) is { } motion)
                    nearby[key] = motion;
                // Stops early only if unread results remain. Reaching capacity on the last entry
                // falls through to the buffer-full check.
                if (nearby.Count >= capacity && index + 1 < count) return true;
            }
            // A full result buffer means the query may have missed structures in range.
            return total > MaxNearbyResults || (total > 0 && total >= found.Length);
        }
        catch (Exception error)
        {
            // Once set, later calls return false without querying.
            nearbyFailed = true;
            ReportFailure("nearby_structure_query", error);
            return false;
        }
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private Tracked? Promote(Structure structure, bool combatOnly = false)
    {
        if (!structure.gameObject.activeInHierarchy || returned.Contains(structure.GetInstanceID()) ||
            IsCaged(structure))
            return null;
        var key = KeyFor(structure);
        // Tracking lasts 100 physics ticks past the next tick, and each Promote renews it. With
        // NextPhysicsTick 500, Until becomes 600.
        long until = session.NextPhysicsTick + 100;
        if (tracked.TryGetValue(key, out var entry))
        {
            entry.Until = until;
            // Once promoted by a non-combat path, an entry stays non-combat. The flag can be
            // cleared but never set again.
            entry.CombatOnly &= combatOnly;
            return entry;
        }
        // The MaxNearby cap applies only to new combat-only entries.
        if (combatOnly && tracked.Values.Count(item => item.CombatOnly) >= MaxNearby)
            return null;
        entry = new Tracked(structure, key, structure.name, until) { CombatOnly = combatOnly };
        // The entry is tracked before subscribing, so a failed subscription still leaves it
        // tracked.
        tracked.Add(key, entry);
        try
        {
            entry.DestroyedEvent = structure.onStructureDestroyed;
            if (entry.DestroyedEvent != null)
            {
                // The delegate is kept so Forget removes the same instance.
                entry.DestroyedListener = new Action(() => Guard("structure_destroyed", () => OnDestroyed(entry)));
                entry.DestroyedEvent.AddListener(entry.DestroyedListener);
            }
        }
        catch (Exception error) { ReportFailure("structure_destroy_listener", error); }
        return entry;
    }
#endif

    private StructureKey KeyFor(Structure structure)
    {
        int instanceId = structure.GetInstanceID();
        // The generation counter only grows, so an instance ID reused after OnFetch drops its key
        // gets a new key, and old contacts, HUD keys or hit scores never match the new lifetime.
        if (!keys.TryGetValue(instanceId, out var key))
            keys[instanceId] = key = new StructureKey(instanceId, ++generation);
        return key;
    }

    private bool IsCaged(Structure structure)
    {
        int instanceId = structure.GetInstanceID();
        if (cages.TryGetValue(instanceId, out var cached)) return cached;
        var transform = structure.transform;
        // A structure counts as caged if its own name contains "cage" or any direct child has one
        // of these four names. Grandchildren are not checked. The result is cached until OnFetch.
        cached = transform.name.Contains("cage", StringComparison.OrdinalIgnoreCase);
        for (int i = 0; i < transform.childCount && !cached; i++)
        {
            string child = transform.GetChild(i).name;
            cached = child.Equals("Ballcage", StringComparison.OrdinalIgnoreCase) ||
                child.Equals("Cubecage", StringComparison.OrdinalIgnoreCase) ||
                child.Equals("Wallcage", StringComparison.OrdinalIgnoreCase) ||
                child.Equals("Diskcage", StringComparison.OrdinalIgnoreCase);
        }
        cages[instanceId] = cached;
        return cached;
    }

#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private static bool IsActive(Tracked entry) =>
        !entry.Destroyed && entry.Structure != null && entry.Structure.gameObject.activeInHierarchy;
#endif

#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private StructureMotion? ReadMotion(Structure structure, StructureKey key, string name)
    {
        var rigidbody = structure.Rigidbody;
        if (rigidbody == null) return null;
        return new StructureMotion(
            key,
            name,
            rigidbody.GetInstanceID(),
            new Pose(FlightRuntime.ToVec3(rigidbody.position), FlightRuntime.ToQuat(rigidbody.rotation)),
            FlightRuntime.ToVec3(rigidbody.worldCenterOfMass),
            FlightRuntime.ToVec3(rigidbody.linearVelocity),
            FlightRuntime.ToVec3(rigidbody.angularVelocity),
            structure.PhysicsFrozen);
    }
#endif

    /// <summary>
    /// ironBootsTarget is cleared before CloseContacts, so the EndContact calls it makes cannot
    /// stamp an end time on a target that is being discarded.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    public void ResetContacts()
    {
        // Contacts and impact evidence cannot carry across the coordinate boundary.
        ironBootsTarget = null;
        ironBootsGate.Reset();
        ironBootsPreSolve = default;
        CloseContacts(null, "coordinate_segment_changed");
        foreach (var entry in tracked.Values)
        {
            entry.ModifierForce = null;
            entry.HeldObservedSeconds = null;
            entry.FlickDrive = null;
            entry.HoldDrive = null;
            entry.HoldDrives.Clear();
        }
        nearby.Clear(); sampledKeys.Clear(); impulsesThisTick.Clear();
        fixedBodies.Clear(); requestedBodies.Clear(); descriptors.Clear();
        structureImpactAttempts = 0;
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private void ExpireInvalidContacts()
    {
        // Keys are collected first because removing from the dictionary while enumerating it would
        // throw. ended is a shared scratch list.
        ended.Clear();
        foreach (var (pairKey, active) in contacts)
            if (!ColliderActive(active.PlayerCollider) || !ColliderActive(active.OtherCollider))
                ended.Add(pairKey);
        foreach (var key in ended)
            if (contacts.Remove(key, out var active))
                EndContact(active.Last, "interrupted", "collider_disabled_or_removed");
    }
#endif

    /// <summary>
    /// The Unity null check also covers destroyed colliders.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private static bool ColliderActive(Collider collider) =>
        collider != null && collider.enabled && collider.gameObject.activeInHierarchy;
#endif

#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private void CloseContacts(StructureKey? structure, string reason)
    {
        ended.Clear();
        foreach (var (pairKey, active) in contacts)
            if (structure == null || active.Last.Structure == structure)
                ended.Add(pairKey);
        foreach (var key in ended)
            if (contacts.Remove(key, out var active))
                EndContact(active.Last, "interrupted", reason);
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private void EndContact(ContactObservation last, string phase, string? reason)
    {
        ironBootsGate.End(last.Pair);
        if (ironBootsTarget?.ContactEndedAt == null &&
            ironBootsTarget?.Pair == last.Pair &&
            ironBootsTarget.Approach.Structure == last.Structure)
            ironBootsTarget = ironBootsTarget with
            {
                ContactEndedAt = session.ElapsedSeconds
            };

        // Terminal contact events carry no impulse or impact payloads.
        session.CaptureContact(Time.frameCount, last with
        {
            Phase = phase,
            PairImpulseRaw = null,
            PlayerIsSecondInNativePair = null,
            StructureAtFixedSample = null,
            Impact = null,
            RelativeLinearVelocity = null,
            Reason = reason,
            ObservedFixedGameTimeSeconds = Time.inFixedTimeStep ? Time.fixedTimeAsDouble : null
        });
    }
#endif

    private void Forget(StructureKey key)
    {
        if (!tracked.Remove(key, out var entry)) return;
        // Guarded so a failed listener removal cannot stop Dispose from forgetting the remaining
        // entries.
        Guard("structure_destroy_listener", () =>
        {
            if (entry.DestroyedEvent != null && entry.DestroyedListener != null)
                entry.DestroyedEvent.RemoveListener(entry.DestroyedListener);
        });
    }

#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    public void Guard(string source, Action action)
    {
        try { action(); }
        catch (Exception error) { ReportFailure(source, error); }
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private void ReportFailure(string source, Exception error)
    {
        // Only the first failure from each source is logged.
        if (warnings.Add(source))
            logger.Warning($"Flight telemetry {source} failed: {error.Message}");
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.Contacts.cs
    private void Record(string kind, string source, Tracked? entry = null,
        string? detail = null, long? collisionSequence = null)
        => session.CaptureGameplay(Time.frameCount, new GameplayObservation(
            default, null, kind, source, null, entry?.Key, entry?.Name,
            null, detail, null, null, null, collisionSequence));
#endif

    public void Dispose()
    {
        // disposed is set first, so destroyed callbacks fired during teardown return early and a
        // second Dispose does nothing.
        if (disposed) return;
        disposed = true;
        releasedPredictor?.Dispose(); releasedPredictor = null;
        CloseContacts(null, "session_ended");
        Guard("combat_listener", ReleaseCombatSource);
        // A copy is needed because Forget removes from tracked.
        foreach (var key in tracked.Keys.ToArray()) Forget(key);
        foreach (var observer in observers)
            if (observer != null) Guard("local_collision_observer", () =>
            {
                // Unbinding comes first because Destroy is deferred to the end of the frame, and
                // callbacks may still arrive before then.
                observer.Bind(null, 0);
                UnityEngine.Object.Destroy(observer);
            });
        observers.Clear();
    }

    public bool PlayerHitRegistrationActive => activeHitRegistration?.Structure is not null;

    /// <summary>
    /// Begins a player hit registration for a structure hit by the local
    /// player. Registrations nest; the previous one is restored on end.
    /// </summary>
    public PlayerHitRegistration? BeginPlayerHitRegistration(
        Structure structure, Player? player)
    {
        // A registration with no structure is still pushed while an outer one is active. It masks
        // the outer one for nested hits that are not this player's, and ending it restores the
        // outer one.
        var current = disposed || player?.Controller != controller || structure == null ?
            null : structure;
        if (current == null && activeHitRegistration == null)
            return null;
        return activeHitRegistration = new PlayerHitRegistration(
            this, current, activeHitRegistration);
    }

    public void EndPlayerHitRegistration(PlayerHitRegistration registration)
    {
        // Assumes registrations end in reverse order of beginning.
        activeHitRegistration = registration.Previous;
    }

#if REPEATED_COPY // built from StructureTelemetry.FlickTracking.cs
    public void ReadPlayerHitScore(
        CombatManager manager, UnityEngine.Vector3 playerVelocity,
        UnityEngine.Vector3 structureVelocity, int tier, float score)
    {
        var active = activeHitRegistration;
        if (active?.Structure is not { } structure) return;
        var threshold = manager.playerStructureVelocityFactorTreshold;
        active.Score = PlayerHitScore.Measure(
            FlightContactPatches.Vector(FlightRuntime.ToVec3(playerVelocity)),
            FlightContactPatches.Vector(FlightRuntime.ToVec3(structureVelocity)),
            tier, score,
            structure.BaseStructureTier > 0 && float.IsFinite(threshold)
                ? threshold : null);
    }
#endif

    public void MatchPlayerHitScore(ICombatEvent combat)
    {
        if (activeHitRegistration is not { Structure: { } structure } active ||
            active.Score is not { } score) return;
        if (combat.TryCast<PlayerHitEvent>() is not { } hit ||
            hit.Player?.Controller != controller ||
            hit.StructureSnapshot?.Structure != structure ||
            Promote(structure) is not { Destroyed: false } entry)
            return;
        // The score is keyed by segment and combat timestamp. ReadStoredHitScore returns it only
        // when both match.
        entry.HitScore = (session.Segment, hit.Timestamp, score);
    }

#if REPEATED_COPY // built from StructureTelemetry.FlickTracking.cs
    private PlayerHitScore? ReadStoredHitScore(Tracked? entry, int? timestamp) =>
        entry?.HitScore is { Item1: var segment, Item2: var stored, Item3: var score } &&
        segment == session.Segment && stored == timestamp ? score : null;
#endif

    public void OnFetch(Structure structure)
    {
        int instanceId = structure.GetInstanceID();
        if (keys.Remove(instanceId, out var key))
        {
            // Fetch starts a new object lifetime. A stored HUD key equality or a
            // retained local key must not manufacture an exit or a collapse event
            // belonging to the previous life.
            destroyedHudKeys.Remove(key);
            CloseContacts(key, "new_pool_lifetime");
            Forget(key);
            InvalidateImpactCapture(key);
            nearby.Remove(key); sampledKeys.Remove(key);
        }
        // A fetched object starts a new life, so its cage result and returned mark are dropped.
        cages.Remove(instanceId);
        returned.Remove(instanceId);
    }

    public void OnReturn(Structure structure)
    {
        int instanceId = structure.GetInstanceID();
        // Marked even if untracked, so Promote and SampleNearby ignore it until it is fetched
        // again.
        returned.Add(instanceId);
        if (!keys.TryGetValue(instanceId, out var key)) return;
        destroyedHudKeys.Remove(key);
        if (tracked.TryGetValue(key, out var entry))
            Record("structure_pool_return", "Structure.OnReturnToPool", entry);
        CloseContacts(key, "structure_returned");
        // A destroyed entry stays tracked and keeps its impact capture after return. Other entries
        // are forgotten.
        if (entry?.Destroyed != true)
        {
            Forget(key);
            InvalidateImpactCapture(key);
        }
        nearby.Remove(key); sampledKeys.Remove(key);
    }

    public void OnKill(Structure structure)
    {
        if (TryTracked(structure, out var entry))
            Record("structure_kill_requested", "Structure.Kill", entry,
                collisionSequence: entry is { } value
                    ? DirectEnvironmentImpact(value.Key) : null);
    }

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private void OnDestroyed(Tracked entry)
    {
        // Only the first destroyed event counts. DestructionTick is the tick FindContactEntry
        // compares against.
        if (entry.Destroyed || disposed) return;
        entry.Destroyed = true;
        entry.DestructionTick = session.LastPhysicsTick;
        destroyedHudKeys.Add(entry.Key);
        if (terrainLayer == null)
            session.DropStructureImpact(Time.frameCount,
                "environment_layer_unavailable", entry.Key, null);

        // Attribute the destruction to an enclosing combat health sample for
        // this structure, if any; a normal collapse has none.
        var active = activeCombatHealth;
        while (active != null && active.Structure != entry.Key) active = active.Outer;
        session.CaptureGameplay(Time.frameCount, new GameplayObservation(
            default, null, "structure_destroyed", "Structure.onStructureDestroyed", null,
            entry.Key, entry.Name, null, null,
            active?.CombatTimestamp is { } timestamp ? timestamp : null,
            null, null, DirectEnvironmentImpact(entry.Key),
            Event: active?.Event,
            ContactEstimate: active?.ContactEstimate,
            HitScore: active?.Event == "player_hit"
                ? ReadStoredHitScore(entry, active.CombatTimestamp) : null));
        // Runs after the destroyed record is captured, so that record precedes the interrupted
        // contact records.
        CloseContacts(entry.Key, "structure_destroyed");
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    public void OnModifier(IProcessor processor, StackConfiguration? configuration)
    {
        // Accepted if either the processor or the configuration's processor is the local player's.
        if (!IsLocalProcessor(processor) && !IsLocalProcessor(configuration?.Processor)) return;
        var structure = ModifierStructure(configuration);
        var entry = structure == null ? null : Promote(structure);
        if (entry != null) entry.LocalModifierObserved = true;
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private static Structure? ModifierStructure(StackConfiguration? configuration)
    {
        var target = configuration?.TargetProcessable;
        var processable = target == null ? null : target.TryCast<ProcessableComponent>();
        return processable == null ? null : processable.GetComponentInParent<Structure>();
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.CombatEvents.cs
    private bool IsLocalProcessor(IProcessor? processor)
    {
        var local = processor?.TryCast<PlayerStackProcessor>();
        return local is not null && local == controller.PlayerProcessor;
    }
#endif
}
