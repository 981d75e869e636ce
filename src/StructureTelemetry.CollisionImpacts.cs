using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRUMBLE.Environment;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Players;
using UnityEngine;

namespace RumbleFlightTrainer;

internal sealed partial class StructureTelemetry : IDisposable
{
    private const int MaxStructureImpactsPerTick = 16;
    private const int MaxPreviousMotionTicks = 3;
    private const float FrameToleranceSquared = 1e-8f;
#if REPEATED_COPY // built from StructureTelemetry.cs
    private long fixedTick;
#endif
#if REPEATED_COPY // built from StructureTelemetry.cs
    private double fixedGameTime;
#endif
    private int structureImpactAttempts;

    private const float NearbyRadius = 4f;
    private const int MaxNearby = 24;
    private const int MaxNearbyResults = 64;
    private const int MaxSnapshots = 16;
    private const int KeepAfterRelevanceTicks = 100;
    private const int MaxContactPoints = 8;
    private readonly FlightObservationStream session;
    private readonly PlayerController controller;
    private readonly Rigidbody body;
    private readonly MelonLoader.MelonLogger.Instance logger;
    private readonly short actor;
    private readonly int footId;
    private readonly int capsuleId;
    private readonly bool ironBootsEnabled;
    private int generation;
    private int? terrainLayer;
    private bool nearbyFailed, contactFailed, disposed;
    private ReleasedPredictor releasedPredictor;
    private CombatManager combatManager;
    private UnityEngine.Events.UnityEvent<ICombatEvent> combatEvent;
    private UnityEngine.Events.UnityAction<ICombatEvent> combatListener;
    private bool combatManagerFailed, combatListenerFailed;
    private CombatHealthSample? activeCombatHealth;
    private PlayerHitRegistration? activeHitRegistration;
    private HudHitWarningContext? hudWarningContext;
    private bool hudWarningContextRead, hudWarningEnabled;
    private Vector3 hudWarningPlayerCenter;
    private float hudWarningPull;
    internal EnvironmentCollision ActiveEnvironmentCollision { get; set; }
    private const float RestSpeed = 0.15f, RestSpin = 0.3f;
    private const double RestSeconds = 0.1;
    private float lastHitSeconds;
    private const float HudRangeMetres = 2.5f;
    private Il2CppReferenceArray<Collider> hudOverlap;
    private bool hudOverlapFailed;
#if REPEATED_COPY // built from StructureTelemetry.cs
    private readonly IronBootsContactGate ironBootsGate = new();
#endif
    private (long Tick, Rigidbody Rigidbody, float Scale)? ironBootsPreSolve;
    private IronBootsTarget ironBootsTarget;
    private bool? floorAvailable;
    private int floorLogs;
    private MapPathWorld pathWorld;

    /// <summary>
    /// The structure is looked up from the collider's parents first, then from its attached
    /// rigidbody's parents. This catches colliders attached to a structure body outside the
    /// structure's hierarchy.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.cs
    private static Structure FindStructure(Collider collider)
    {
        var owner = collider.GetComponentInParent<Structure>();
        var body = collider.attachedRigidbody;
        return owner != null ? owner : body == null ? null : body.GetComponentInParent<Structure>();
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.cs
    private void StartFixedCapture(
        long tick,
        PhysicsState player,
        double playerSampleSeconds)
    {
        // Drop motion samples more than MaxPreviousMotionTicks old. At tick 10 a sample from tick
        // 7 stays and one from tick 6 goes, so MotionAt can still return samples up to three ticks
        // old.
        foreach (var (id, record) in fixedBodies)
            if (tick - record.Sample.Tick > MaxPreviousMotionTicks)
                fixedBodies.Remove(id);
        // The impact budget is per tick. Both structure-pair and environment impacts draw from
        // this counter.
        structureImpactAttempts = 0;
        fixedTick = tick;
        fixedGameTime = player.FixedGameTimeSeconds;
        fixedSimulationMode = Physics.simulationMode.ToString();
        var playerId = body.GetInstanceID();
        // The player is cached with a null owner, and MotionAt must be asked with a null owner to
        // find it. It is stamped with the player's own sample time, not the current elapsed time.
        CacheBody(null, new(playerId, player.BodyWorldPose,
            player.WorldCenterOfMass, player.LinearVelocityWorld,
            player.AngularVelocityWorld), playerSampleSeconds, null);
        // The player id is skipped so this generic read cannot overwrite the PhysicsState sample
        // cached just above.
        foreach (var (id, receiver) in receivingBodies)
            if (id != playerId && receiver != null
                && receiver.gameObject.activeInHierarchy)
                CacheBody(null, ReadBody(receiver), session.ElapsedSeconds, null);
    }
#endif

    private StructureMotion ReadFixedStructureMotion(
        Structure structure,
        StructureKey key,
        string name)
    {
        // The timestamp is taken before the read. MotionAt rejects samples stamped later than the
        // observation they are paired with.
        var now = session.ElapsedSeconds;
        var motion = ReadMotion(structure, key, name);
        if (motion is not null)
            CacheBody(key, new(motion.RigidbodyId, motion.WorldPose,
                motion.WorldCenterOfMass, motion.LinearVelocityWorld,
                motion.AngularVelocityWorld), now, motion.Frozen);
        return motion;
    }

    private void CacheBody(
        StructureKey? owner,
        BodyKinematics motion,
        double sampledAt,
        bool? frozen)
    {
        // Invalid kinematics are not cached. Any older record for the body stays, with an older
        // tick, so HasCurrentSample reports false for it.
        if (!Valid(motion))
            return;
        // There is one record per body id, and the last write in a tick wins, including its owner.
        fixedBodies[motion.BodyId] = (owner, new(
            motion,
            fixedTick,
            session.Segment,
            sampledAt,
            fixedGameTime,
            fixedSimulationMode,
            frozen));
    }

#if REPEATED_COPY // built from StructureTelemetry.cs
    private int SampleRequestedBodies()
    {
        var count = 0;
        foreach (var (id, request) in requestedBodies)
        {
            // A request ends when it expires, when its body or structure is gone or inactive, or
            // when the instance id now maps to a different key.
            if (request.Until < fixedTick
                || request.Body == null
                || request.Structure == null
                || !request.Body.gameObject.activeInHierarchy
                || !request.Structure.gameObject.activeInHierarchy
                || !keys.TryGetValue(request.Key.InstanceId, out var current)
                || current != request.Key)
            {
                requestedBodies.Remove(id);
                continue;
            }
            // Bodies already sampled this tick under the same owner are not read again and are not
            // counted.
            if (HasCurrentSample(id, request.Key))
                continue;
            var sampledAt = session.ElapsedSeconds;
            CacheBody(request.Key, ReadBody(request.Body),
                sampledAt,
                request.Body == request.Structure.Rigidbody
                    ? request.Structure.PhysicsFrozen : null);
            count++;
        }
        return count;
    }
#endif

    private bool RequestBody(
        Rigidbody rigidbody,
        Structure structure,
        StructureKey key)
    {
        if (rigidbody == null)
            return false;
        var id = rigidbody.GetInstanceID();
        // The main body is already sampled for this tick, so there is nothing to request.
        if (rigidbody == structure.Rigidbody && sampledKeys.Contains(key)
            && HasCurrentSample(id, key))
            return false;
        // At most MaxNearby distinct bodies are tracked. A new body past the cap is refused and
        // true reports the capture as limited. Bodies already tracked still get their expiry
        // extended.
        if (!requestedBodies.ContainsKey(id) && requestedBodies.Count >= MaxNearby)
            return true;
        requestedBodies[id] = new(
            rigidbody,
            structure,
            key,
            session.NextPhysicsTick + KeepAfterRelevanceTicks);
        return false;
    }

#if REPEATED_COPY // built from StructureTelemetry.cs
    private bool HasCurrentSample(int id, StructureKey owner) =>
        fixedBodies.TryGetValue(id, out var record)
        && record.Owner == owner
        && record.Sample.Tick == fixedTick;
#endif

#if REPEATED_COPY // built from StructureTelemetry.cs
    private void InvalidateImpactCapture(StructureKey key)
    {
        foreach (var (id, request) in requestedBodies)
            if (request.Key == key) requestedBodies.Remove(id);
        foreach (var (id, record) in fixedBodies)
            if (record.Owner == key) fixedBodies.Remove(id);
        foreach (var (id, _) in descriptors)
            if (id.Owner == key) descriptors.Remove(id);
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.cs
    private AgedMotionSample MotionAt(
        int? id,
        StructureKey? owner,
        double observedAt,
        double? observedFixedTime)
    {
        // Returns null for an unknown body, a different owner, a sample from another segment, or a
        // sample stamped after the observation. This keeps the reported age non-negative.
        if (id is not { } bodyId
            || !fixedBodies.TryGetValue(bodyId, out var record)
            || record.Owner != owner
            || record.Sample.Segment != session.Segment
            || record.Sample.SampleSeconds > observedAt)
            return null;
        var sample = record.Sample;
        // matchesLatest needs the last physics tick and an exactly equal fixed time. Outside the
        // fixed step the observed time is null, so this is always false there.
        var matchesLatest = sample.Tick == session.LastPhysicsTick
            && observedFixedTime == sample.FixedGameTimeSeconds;
        return new(sample, observedAt - sample.SampleSeconds, matchesLatest);
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.cs
    private ContactObservation CaptureContactDetails(
        ContactObservation contact,
        Tracked entry,
        Collider own,
        Collider other,
        Rigidbody otherBody,
        double now)
    {
        var requestedStructure = !entry.Destroyed
            && RequestBody(otherBody, entry.Structure, entry.Key);
        // Motion is attached before the geometry try block, so a geometry failure still returns
        // the contact with its motion.
        contact = contact with
        {
            Impact = new(
                MotionAt(contact.PlayerBodyId, null, now,
                    contact.ObservedFixedGameTimeSeconds),
                MotionAt(contact.OtherBodyId, entry.Key, now,
                    contact.ObservedFixedGameTimeSeconds),
                "collision_callback",
                now,
                requestedStructure)
        };
        try
        {
            var structure = entry.Structure.transform;
            receivingBodies.TryGetValue(contact.PlayerBodyId,
                out var receiver);
            // Without an own collider, the receiving body stands in for the own body.
            var ownBody = own == null ? receiver : own.attachedRigidbody;
            var ownFrame = own == null ? null : CaptureCollider(
                own,
                ownBody,
                null,
                controller.transform,
                receiver,
                false);
            var otherFrame = CaptureCollider(
                other,
                otherBody,
                entry.Key,
                structure,
                entry.Structure.Rigidbody,
                true);
            var playerBody = receiver == null
                ? null
                : new ContactBodyFrame(
                    contact.PlayerBodyId,
                    ReadPose(receiver),
                    FlightRuntime.ToVec3(receiver.worldCenterOfMass));
            return contact with
            {
                Frames = new(ownFrame, otherFrame, playerBody,
                    Frame(structure.localToWorldMatrix),
                    FlightRuntime.ToVec3(otherBody == null
                        ? other.bounds.center
                        : otherBody.worldCenterOfMass))
            };
        }
        catch (Exception exception)
        {
            ReportFailure("contact_geometry_capture", exception);
            return contact;
        }
    }
#endif

    /// <summary>
    /// Records a player contact as seen from the structure's collision callback. Only colliders on
    /// receiving bodies count.
    /// </summary>
    internal void CaptureStructureSidePlayerContact(
        Structure structure,
        UnityEngine.Collision collision,
        string phase)
    {
        if (disposed || structure == null || collision == null
            || session.LastPhysicsTick is not { } tick)
            return;
        var playerCollider = collision.collider;
        var playerBody = playerCollider == null
            ? null : playerCollider.attachedRigidbody;
        if (playerBody == null
            || !receivingBodies.ContainsKey(playerBody.GetInstanceID())
            || playerCollider == null)
            return;
        var pair = collision.m_Pair;
        // Flipped decides which side of the native pair is the structure-side collider.
        var structureCollider = collision.Flipped
            ? pair.otherCollider : pair.collider;
        var contactCount = collision.contactCount;
        if (structureCollider == null || contactCount == 0)
            return;
        var key = new ContactKey(
            playerCollider.GetInstanceID(),
            structureCollider.GetInstanceID());
        var entry = FindContactEntry(structure, tick);
        // Skip when this collider pair already has geometry with points for the same structure in
        // this tick.
        if (entry == null
            || (contacts.TryGetValue(key, out var previous)
                && previous.Last.Structure == entry.Key
                && previous.Last.GeometryTick == tick
                && previous.Last.Points.Length != 0))
            return;
        var structureBody = structureCollider.attachedRigidbody;
        var points = ReadPlayerContactPoints(
            collision,
            structure.transform,
            contactCount,
            true);
        session.CaptureContact(Time.frameCount, CaptureContactDetails(
            new ContactObservation(
                new TraceStamp(),
                null,
                phase,
                key,
                PlayerHitbox(key.PlayerColliderId),
                playerBody.GetInstanceID(),
                structureBody == null ? null : structureBody.GetInstanceID(),
                "structure",
                structureCollider.gameObject.layer,
                entry.Key,
                entry.Name,
                points,
                contactCount,
                null,
                !collision.Flipped,
                tick,
                null,
                null,
                UnityEngine.Time.inFixedTimeStep
                    ? Time.fixedTimeAsDouble : null,
                null,
                null,
                TryCollisionLinearVelocity(collision),
                true),
            entry, playerCollider, structureCollider, structureBody, session.ElapsedSeconds));
    }

    /// <summary>
    /// Records a structure-to-structure impact with participants, contact points, motion and pair
    /// collider ids.
    /// </summary>
    public void OnStructureCollision(
        Structure first,
        Structure second,
        UnityEngine.Collision collision)
    {
        if (disposed || first == null || second == null || collision == null)
            return;
        // Ignore unrelated structure bursts without the 16-attempt cap.
        if (!LocallyRelevant(first) && !LocallyRelevant(second))
            return;
        // Post-increment means attempts 0 to 15 are captured and the 17th and later are dropped.
        // The counter keeps climbing until the next tick resets it.
        if (structureImpactAttempts++ >= MaxStructureImpactsPerTick)
        {
            session.DropStructureImpact(
                Time.frameCount,
                "CombatManager.RegisterStructureCollisionEvent",
                CombatCounterpartKey(first),
                CombatCounterpartKey(second));
            return;
        }
        Promote(first, true);
        Promote(second, true);
        var observedAt = session.ElapsedSeconds;
        double? observedFixedTime = Time.inFixedTimeStep
            ? Time.fixedTimeAsDouble : null;
        var pair = collision.m_Pair;
        var receiverCollider = collision.Flipped
            ? pair.otherCollider : pair.collider;
        var otherCollider = collision.collider;
        var receiverStructure = receiverCollider == null
            ? null : FindStructure(receiverCollider);
        var otherStructure = otherCollider == null
            ? null : FindStructure(otherCollider);
        // When the receiver cannot be matched to first or second, both participant colliders stay
        // null and the direction is labelled unresolved.
        var directionFirst = ReceiverIsFirst(
            receiverStructure,
            otherStructure,
            first,
            second);
        var firstCollider = directionFirst switch
        {
            true => receiverCollider,
            false => otherCollider,
            _ => null
        };
        var secondCollider = directionFirst switch
        {
            true => otherCollider,
            false => receiverCollider,
            _ => null
        };
        var firstParticipant = Participant(
            first,
            firstCollider,
            out var firstLimited);
        var secondParticipant = Participant(
            second,
            secondCollider,
            out var secondLimited);
        int count = collision.contactCount;
        // At most MaxContactPoints points are stored, but the full count is recorded. With 11
        // contacts, 8 points are kept and the count stays 11.
        var points = new ImpactPoint[Math.Min(count, MaxContactPoints)];
        for (int i = 0; i < points.Length; i++)
        {
            var point = collision.GetContact(i);
            points[i] = new(
                FlightRuntime.ToVec3(point.point),
                FlightRuntime.ToVec3(directionFirst == false
                    ? -point.normal : point.normal),
                point.separation);
        }
        var motion = new ImpactMotion(
            MotionAt(
                firstParticipant.BodyId,
                firstParticipant.Structure,
                observedAt,
                observedFixedTime),
            MotionAt(
                secondParticipant.BodyId,
                secondParticipant.Structure,
                observedAt,
                observedFixedTime),
            "registration_prefix",
            observedAt,
            firstLimited || secondLimited);
        // Ids are swapped on Flipped so each collider id lines up with the attached body id of the
        // same collider.
        var pairColliders = new ImpactColliderPair(
            collision.Flipped
                ? ColliderId(pair.m_OtherColliderID)
                : ColliderId(pair.m_ColliderID),
            collision.Flipped
                ? ColliderId(pair.m_ColliderID)
                : ColliderId(pair.m_OtherColliderID),
            AttachedBodyId(receiverCollider),
            AttachedBodyId(otherCollider));
        session.CaptureImpact(Time.frameCount, new StructureImpactObservation(
            new TraceStamp(),
            null,
            observedFixedTime,
            firstParticipant,
            secondParticipant,
            points,
            count,
            directionFirst.HasValue
                ? "toward_first"
                : "callback_receiver_unresolved",
            motion,
            pairColliders,
            TryCollisionLinearVelocity(collision),
            null));
    }

    /// <summary>
    /// Opens an environment-collision scope for a tracked active structure touching a terrain-layer
    /// surface that belongs to no structure. The surface check is skipped entirely while no terrain
    /// layer is known.
    /// </summary>
    internal void BeginEnvironmentCollision(
        Structure structure, UnityEngine.Collision collision, string phase)
    {
        if (disposed || terrainLayer is not { } layer || collision == null
            || !TryTracked(structure, out var owner) || owner == null
            || !IsActive(owner)) return;
        var surface = collision.collider;
        if (surface == null || surface.gameObject.layer != layer
            || FindStructure(surface) != null) return;
        var active = new EnvironmentCollision(
            owner.Key, owner.Name, collision, surface, phase);
        // Every phase replaces the scope, but only "enter" captures immediately. Other phases
        // capture lazily through DirectEnvironmentImpact.
        ActiveEnvironmentCollision = active;
        if (phase == "enter")
        {
            // Environment impacts share the per-tick budget with structure-pair impacts.
            if (structureImpactAttempts++ < MaxStructureImpactsPerTick)
                active.Sequence = CaptureEnvironmentImpact(active);
            else session.DropStructureImpact(Time.frameCount,
                "Structure.OnCollisionEnter", owner.Key, null);
        }
    }

    private long? DirectEnvironmentImpact(StructureKey key)
    {
        var scope = ActiveEnvironmentCollision;
        if (scope?.Key != key) return null;
        // The ??= captures at most once per scope, and the sequence is then reused.
        Guard("structure_environment_impact",
            () => scope.Sequence ??= CaptureEnvironmentImpact(scope));
        return scope.Sequence;
    }

#if REPEATED_COPY // built from StructureTelemetry.cs
    private long CaptureEnvironmentImpact(EnvironmentCollision scope)
    {
        var collision = scope.Collision;
        var surface = scope.Surface;
        var observedAt = session.ElapsedSeconds;
        double? frozen = Time.inFixedTimeStep
            ? Time.fixedTimeAsDouble : null;
        var pair = collision.m_Pair;
        var player = collision.Flipped
            ? pair.otherCollider : pair.collider;
        var playerColliderId = collision.Flipped
            ? ColliderId(pair.m_OtherColliderID)
            : ColliderId(pair.m_ColliderID);
        var playerBodyId = AttachedBodyId(player);
        var structureBodyId = AttachedBodyId(surface);
        var structureColliderId = surface.GetInstanceID();
        var points = new ImpactPoint[Math.Min(collision.contactCount,
            MaxContactPoints)];
        for (int i = 0; i < points.Length; i++)
        {
            var point = collision.GetContact(i);
            points[i] = new(FlightRuntime.ToVec3(point.point),
                FlightRuntime.ToVec3(point.normal), point.separation);
        }
        return session.CaptureImpact(Time.frameCount,
            new StructureImpactObservation(
                new TraceStamp(),
                null,
                frozen,
                new ImpactParticipant(scope.Key, scope.Name,
                    playerColliderId, playerBodyId, null),
                new ImpactParticipant(null, surface.name,
                    structureColliderId, structureBodyId, null),
                points, collision.contactCount, "toward_first",
                new ImpactMotion(
                    MotionAt(playerBodyId, scope.Key, observedAt, frozen),
                    null, "structure_collision_callback", observedAt, false),
                new ImpactColliderPair(playerColliderId, structureColliderId,
                    playerBodyId, structureBodyId),
                TryCollisionLinearVelocity(collision),
                new(surface.gameObject.layer, scope.Phase,
                    structureBodyId == null)));
    }
#endif

    private Vec3? TryCollisionLinearVelocity(
        UnityEngine.Collision collision)
    {
        try
        {
            // Relative velocity is this body minus the other body. Non-finite results and read
            // failures give null so the capture still goes ahead.
            var header = collision.m_Header;
            var velocity = FlightRuntime.ToVec3(
                header.m_ThisBodyLinearVelocity
                - header.m_OtherBodyLinearVelocity);
            return Finite(velocity) ? velocity : null;
        }
        catch (Exception exception)
        {
            ReportFailure("collision_linear_velocity", exception);
            return null;
        }
    }

    private static bool? ReceiverIsFirst(
        Structure receiver,
        Structure other,
        Structure first,
        Structure second)
    {
        // A null owner on either side stands for an unowned static body.
        if ((receiver == first && (other == second || other == null))
            || (other == second && receiver == null))
            return true;
        if ((receiver == second && (other == first || other == null))
            || (other == first && receiver == null))
            return false;
        // Neither pairing matched the callback's colliders.
        return null;
    }

    /// <summary>
    /// Keeps the low 32 bits of the raw id. 0x0000000500000007 gives 7, and 0xFFFFFFFF gives -1
    /// after the cast.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.cs
    private static int ColliderId(EntityId entity) =>
        (int)(entity.m_rawData & uint.MaxValue);
#endif

#if REPEATED_COPY // built from StructureTelemetry.cs
    private static int? AttachedBodyId(Collider collider)
    {
        var body = collider == null ? null : collider.attachedRigidbody;
        return body == null ? null : body.GetInstanceID();
    }
#endif

    /// <summary>
    /// Combat-only entries never count. Until must reach at least the tick now being simulated,
    /// which is one before NextPhysicsTick.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.cs
    private bool LocallyRelevant(Structure structure) =>
        TryTracked(structure, out var entry) && entry is not null
        && !entry.CombatOnly && IsActive(entry)
        && entry.Until >= session.NextPhysicsTick - 1;
#endif

    private ImpactParticipant Participant(
        Structure structure,
        Collider collider,
        out bool limited)
    {
        var key = CombatCounterpartKey(structure);
        var body = collider == null ? null : collider.attachedRigidbody;
        // Limited is true only for a keyed structure not in returned whose body request hit the
        // cap.
        limited = key is { } current
            && !returned.Contains(current.InstanceId)
            && RequestBody(body, structure, current);
        // No collider frame is captured without both a collider and a key.
        var frame = collider == null || key == null ? null : CaptureCollider(
            collider,
            body,
            key,
            structure.transform,
            structure.Rigidbody,
            false);
        return new(
            key,
            structure.name,
            collider == null ? null : collider.GetInstanceID(),
            body == null ? null : body.GetInstanceID(),
            frame);
    }
}
