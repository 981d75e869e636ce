/*
 * Records each physics tick's motion of the player's body and nearby structure rigidbodies, and
 * turns collision callbacks into contact and impact observations that carry the motion sampled
 * closest to each hit. Each tick, StartFixedCapture prunes stale samples, resets the impact
 * counter and stores the player and receiving bodies in fixedBodies, keyed by rigidbody instance
 * id. Collision handlers ask RequestBody to sample the struck structure, and SampleRequestedBodies
 * serves those requests until they expire. Contact and impact builders read samples back through
 * MotionAt, which rejects samples from another owner, another segment or a later time. Terrain
 * hits go through ActiveEnvironmentCollision so a later lookup can reuse their sequence number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRUMBLE.Economy;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Il2Object = Il2CppSystem.Object;
using UnityObject = UnityEngine.Object;

namespace RumbleFlightTrainer
{
    internal sealed partial class StructureTelemetry : IDisposable
    {
        /// <summary>
        /// Structure impacts beyond 16 in one tick are dropped and reported. Stored body samples
        /// older than 3 ticks are pruned when the next tick starts.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        const int MaxStructureImpactsPerTick = 16, MaxPreviousMotionTicks = 3;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        const float FrameToleranceSquared = 0.00000001f;
#endif
        /// <summary>
        /// long.MinValue and NaN are placeholders that StartFixedCapture overwrites with the
        /// current tick and fixed game time.
        /// </summary>
        long fixedTick = long.MinValue;
        double fixedGameTime = double.NaN;
        /// <summary>
        /// Counts impact attempts in the current tick. It is reset to zero in StartFixedCapture and
        /// checked against MaxStructureImpactsPerTick.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        int structureImpactAttempts;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        const float NearbyRadius = 4f;
#endif
        /// <summary>
        /// MaxNearby caps how many body requests can be pending at once. KeepAfterRelevanceTicks
        /// sets how long a request lives past the next physics tick. MaxContactPoints caps the
        /// stored points per impact.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        const int MaxNearby = 24, MaxNearbyResults = 64, MaxSnapshots = 16, KeepAfterRelevanceTicks = 100, MaxContactPoints = 8;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        readonly FlightObservationStream session;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        readonly PlayerController controller;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        readonly Rigidbody body;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        readonly MelonLogger.Instance logger;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        readonly short actor;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        readonly int footId, capsuleId;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        readonly bool ironBootsEnabled;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        int generation;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        int? terrainLayer;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        bool nearbyFailed, contactFailed, disposed;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        ReleasedPredictor releasedPredictor;
#endif
        const int ElevationLogLimit = 12;
        Vector3 groundReadFeet;
        float? groundY;
        BoundaryProbe? boundaryProbe;
        int elevationLogs;
        const int ContactWindowSteps = 10;
        long nextFlickCast;
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        CombatManager combatManager;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        UnityEvent<ICombatEvent> combatEvent;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        UnityAction<ICombatEvent> combatListener;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        bool combatManagerFailed, combatListenerFailed;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        CombatHealthSample activeCombatHealth;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        PlayerHitRegistration activeHitRegistration;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        HudHitWarningContext? hudWarningContext;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        bool hudWarningContextRead, hudWarningEnabled;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        Vector3 hudWarningPlayerCenter;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        float hudWarningPull;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        const float RestSpeed = 0.15f, RestSpin = 0.3f;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        const double RestSeconds = 0.1;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        float lastHitSeconds;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        const float HudRangeMetres = 2.5f;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        Il2CppReferenceArray<Collider> hudOverlap;
#endif
        const int HudOwnerCacheLimit = 1024;
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        bool hudOverlapFailed;
#endif
        readonly IronBootsContactGate ironBootsGate;
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        (long, Rigidbody, float)? ironBootsPreSolve;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        IronBootsTarget ironBootsTarget;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        bool? floorAvailable;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        int floorLogs;
#endif
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        MapPathWorld pathWorld;
#endif
        const double SlipBallDriveSeconds = 0.1;
        SlipBallTarget slipBallTarget;
        long? slipBallSupportTick;
        double slipBallSupportTime;
        System.Numerics.Vector3 slipBallSupportSum;
        int slipBallSupportStructureCount;
        /// <summary>
        /// Set while a structure is touching terrain, so that DirectEnvironmentImpact can link a
        /// later event for the same structure key to that impact's sequence number.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        internal EnvironmentCollision ActiveEnvironmentCollision { get; set; }
#endif
        /// <summary>
        /// Checks the collider's own parents first, then the parents of its attached rigidbody.
        /// This still finds a structure whose collider sits outside the structure hierarchy but is
        /// driven by its rigidbody.
        /// </summary>
        static Structure FindStructure(Collider collider)
        {
            var structure = collider.GetComponentInParent<Structure>();
            var attached = collider.attachedRigidbody;
            return structure != null ? structure : attached == null ? null : attached.GetComponentInParent<Structure>();
        }
        /// <summary>
        /// Prunes by tick difference: at tick 10, a sample from tick 6 (difference 4 &gt; 3) is
        /// removed, while one from tick 7 is kept. The ids are collected first because a dictionary
        /// can't be changed while it is being enumerated.
        /// </summary>
        void StartFixedCapture(long tick, PhysicsState player, double playerSampleSeconds)
        {
            var oldBodies = new List<int>();
            foreach (var item in fixedBodies) if (tick - item.Value.Motion.Tick > MaxPreviousMotionTicks) oldBodies.Add(item.Key);
            foreach (var id in oldBodies) fixedBodies.Remove(id);
            // The tick, game time and simulation mode must be set before any CacheBody call,
            // because CacheBody stamps each sample with these fields.
            structureImpactAttempts = 0; fixedTick = tick; fixedGameTime = player.FixedGameTimeSeconds; fixedSimulationMode = Physics.simulationMode.ToString();
            var bodyId = body.GetInstanceID();
            // The player body is cached with a null owner and the caller's sample time. MotionAt
            // finds it later by asking for owner null.
            CacheBody(null, new BodyKinematics(bodyId, player.BodyWorldPose, player.WorldCenterOfMass, player.LinearVelocityWorld,
                player.AngularVelocityWorld), playerSampleSeconds, null);
            foreach (var item in receivingBodies)
            {
                // The player's own body is skipped here because it was already cached above from
                // the PhysicsState snapshot.
                if (item.Key == bodyId) continue;
                var candidate = item.Value;
                // Other receiving bodies are read live and stamped with the current session time.
                // Inactive ones are left out, so a stale sample can remain for up to 3 ticks.
                if (candidate != null && candidate.gameObject.activeInHierarchy) CacheBody(null, ReadBody(candidate), session.ElapsedSeconds, null);
            }
        }
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        StructureMotion ReadFixedStructureMotion(Structure structure, StructureKey key, string name)
        {
            // The time is taken before the read, so the sample never claims a later time than the
            // moment it was read.
            var sampledAt = session.ElapsedSeconds;
            var motion = ReadMotion(structure, key, name);
            if (motion != null) CacheBody(key, new BodyKinematics(motion.RigidbodyId, motion.WorldPose, motion.WorldCenterOfMass,
                motion.LinearVelocityWorld, motion.AngularVelocityWorld), sampledAt, motion.Frozen);
            return motion;
        }
#endif
        /// <summary>
        /// Invalid kinematics are dropped silently. Because entries are keyed by body id, a new
        /// sample replaces any earlier one for that body, even one cached under a different owner.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        void CacheBody(StructureKey? owner, BodyKinematics motion, double sampledAt, bool? frozen)
        {
            if (!Valid(motion)) return;
            fixedBodies[motion.BodyId] = (owner, new FixedMotionSample(motion, fixedTick, session.Segment, sampledAt,
                fixedGameTime, fixedSimulationMode, frozen));
        }
#endif
        int SampleRequestedBodies()
        {
            var sampled = 0;
            // Loops over a copy because requests are removed during the loop.
            foreach (var item in requestedBodies.ToArray())
            {
                var request = item.Value;
                // A request is dropped once its Until tick has passed, when either object is gone
                // or inactive, or when the structure's current key for that instance id no longer
                // matches the requested one, so a reused structure is never sampled under an old
                // key.
                if (request.Until < fixedTick || request.Body == null || request.Structure == null ||
                    !request.Body.gameObject.activeInHierarchy || !request.Structure.gameObject.activeInHierarchy ||
                    !keys.TryGetValue(request.Key.InstanceId, out var current) || current != request.Key)
                {
                    requestedBodies.Remove(item.Key); continue;
                }
                // Bodies already sampled this tick for the same owner are skipped, so each body is
                // counted at most once per tick.
                if (HasCurrentSample(item.Key, request.Key)) continue;
                var sampledAt = session.ElapsedSeconds;
                // The frozen flag is only meaningful for the structure's main rigidbody. For other
                // bodies it is null.
                bool? frozen = request.Body == request.Structure.Rigidbody ? request.Structure.PhysicsFrozen : null;
                CacheBody(request.Key, ReadBody(request.Body), sampledAt, frozen); sampled++;
            }
            return sampled;
        }
        /// <summary>
        /// Returns true only when the request was refused because MaxNearby pending requests
        /// already exist. Callers store this as the "limited" flag. A null body, a main rigidbody
        /// already sampled this tick, or a successful add or refresh all return false.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        bool RequestBody(Rigidbody rigidbody, Structure structure, StructureKey key)
        {
            if (rigidbody == null) return false;
            var id = rigidbody.GetInstanceID();
            if (rigidbody == structure.Rigidbody && sampledKeys.Contains(key) && HasCurrentSample(id, key)) return false;
            // At the cap, a body that already has a request can still be refreshed; only new ids
            // are refused.
            if (!requestedBodies.ContainsKey(id) && requestedBodies.Count >= MaxNearby) return true;
            // Adding again extends the expiry to 100 ticks past the next physics tick.
            requestedBodies[id] = new BodyRequest(rigidbody, structure, key, session.NextPhysicsTick + KeepAfterRelevanceTicks);
            return false;
        }
#endif
        bool HasCurrentSample(int id, StructureKey owner)
        {
            return fixedBodies.TryGetValue(id, out var item) && item.Owner == owner && item.Motion.Tick == fixedTick;
        }
        void InvalidateImpactCapture(StructureKey key)
        {
            foreach (var item in requestedBodies.ToArray())
                if (item.Value.Key == key) requestedBodies.Remove(item.Key);
            foreach (var item in fixedBodies.ToArray()) if (item.Value.Owner == key) fixedBodies.Remove(item.Key);
            foreach (var item in descriptors.ToArray()) if (item.Key.Key == key) descriptors.Remove(item.Key);
        }
        /// <summary>
        /// Returns null when there is no id, no sample, the sample has a different owner or
        /// segment, or the sample was taken after observedAt. The age is observedAt minus the
        /// sample time: observedAt 2.50 with a sample at 2.48 gives 0.02. The current flag is true
        /// only when the sample comes from the last physics tick and its fixed game time equals the
        /// observed one.
        /// </summary>
        AgedMotionSample MotionAt(int? id, StructureKey? owner, double observedAt, double? observedFixedTime)
        {
            if (!id.HasValue || !fixedBodies.TryGetValue(id.Value, out var item) || item.Owner != owner ||
                item.Motion.Segment != session.Segment || item.Motion.SampleSeconds > observedAt) return null;
            var sample = item.Motion;
            return new AgedMotionSample(sample, observedAt - sample.SampleSeconds, sample.Tick == session.LastPhysicsTick &&
                observedFixedTime == sample.FixedGameTimeSeconds);
        }
        ContactObservation CaptureContactDetails(ContactObservation contact, Tracked entry, Collider own, Collider other,
            Rigidbody otherBody, double now)
        {
            // A destroyed entry doesn't request a fresh sample. Otherwise the request result marks
            // whether current motion was limited by the cap.
            var currentMotionRequested = !entry.Destroyed && RequestBody(otherBody, entry.Structure, entry.Key);
            // The motion is attached before the geometry is tried, so a failure in geometry
            // capture still returns the contact with its motion.
            contact = contact with
            {
                Impact = new ImpactMotion(
                    MotionAt(contact.PlayerBodyId, null, now, contact.ObservedFixedGameTimeSeconds),
                MotionAt(contact.OtherBodyId, entry.Key, now, contact.ObservedFixedGameTimeSeconds),
                "collision_callback", now, currentMotionRequested)
            };
            try
            {
                var structureCoordinates = entry.Structure.transform;
                // ownBody is the receiving body registered for the player body id. It is the
                // fallback when the player collider has no attached rigidbody.
                receivingBodies.TryGetValue(contact.PlayerBodyId, out var ownBody);
                var ownCollider = own == null ? null : CaptureCollider(own, own.attachedRigidbody ?? ownBody, null,
                    controller.transform, ownBody, false);
                // The player collider is captured relative to the controller transform. The
                // structure collider is captured relative to the structure transform and its main
                // rigidbody.
                var otherCollider = CaptureCollider(other, otherBody, entry.Key, structureCoordinates, entry.Structure.Rigidbody, true);
                var playerBody = ownBody == null ? null : new ContactBodyFrame(contact.PlayerBodyId, ReadPose(ownBody),
                    FlightRuntime.ToVec3(ownBody.worldCenterOfMass));
                var frames = new ContactFrames(ownCollider, otherCollider, playerBody,
                    Frame(structureCoordinates.localToWorldMatrix), FlightRuntime.ToVec3(
                        otherBody == null ? other.bounds.center : otherBody.worldCenterOfMass));
                return contact with { Frames = frames };
            }
            catch (Exception exception) { ReportFailure("contact_geometry_capture", exception); return contact; }
        }
        /// <summary>
        /// Handles the callback from the structure's side, where collision.collider is the player's
        /// collider. Nothing is captured outside a physics tick or for colliders not on a receiving
        /// body.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        internal void CaptureStructureSidePlayerContact(Structure structure, Collision collision, string phase)
        {
            if (disposed || structure == null || collision == null || session.LastPhysicsTick is not long tick) return;
            var ownCollider = collision.collider;
            var ownBody = ownCollider == null ? null : ownCollider.attachedRigidbody;
            if (ownBody == null || !receivingBodies.ContainsKey(ownBody.GetInstanceID()) || ownCollider == null) return;
            var pair = collision.m_Pair;
            // Flipped tells which side of the native pair is the other collider.
            var other = collision.Flipped ? pair.otherCollider : pair.collider;
            var count = collision.contactCount;
            if (other == null || count == 0) return;
            var contactKey = new ContactKey(ownCollider.GetInstanceID(), other.GetInstanceID());
            var entry = FindContactEntry(structure, tick);
            // Skips the capture if this collider pair already holds points for the same structure
            // in this tick, so each pair records at most one geometry capture per tick.
            if (entry == null || contacts.TryGetValue(contactKey, out var retained) && retained.Last.Structure == entry.Key &&
                retained.Last.GeometryTick == tick && retained.Last.Points.Length != 0) return;
            var otherBody = other.attachedRigidbody;
            var points = ReadPlayerContactPoints(collision, structure.transform, count, true);
            var observation = new ContactObservation(new TraceStamp(), null, phase, contactKey,
                PlayerHitbox(contactKey.PlayerColliderId), ownBody.GetInstanceID(), otherBody == null ? null : otherBody.GetInstanceID(),
                "structure", other.gameObject.layer, entry.Key, entry.Name, points, count, null,
                !collision.Flipped, tick, null, null, Time.inFixedTimeStep ? Time.fixedTimeAsDouble : (double?)null,
                null, null, TryCollisionLinearVelocity(collision), true);
            session.CaptureContact(Time.frameCount, CaptureContactDetails(observation, entry, ownCollider, other, otherBody,
                session.ElapsedSeconds));
        }
#endif
        /// <summary>
        /// Runs only if at least one of the two structures is locally relevant. Because of the
        /// post-increment, attempts 0 to 15 pass and the 17th and later impacts in a tick are
        /// reported as dropped.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        public void OnStructureCollision(Structure first, Structure second, Collision collision)
        {
            if (disposed || first == null || second == null || collision == null) return;
            if (!LocallyRelevant(first) && !LocallyRelevant(second)) return;
            if (structureImpactAttempts++ >= MaxStructureImpactsPerTick)
            {
                session.DropStructureImpact(Time.frameCount, "CombatManager.RegisterStructureCollisionEvent",
                    CombatCounterpartKey(first), CombatCounterpartKey(second));
                return;
            }
            // Both structures are promoted before their motion is read.
            Promote(first, true); Promote(second, true);
            var now = session.ElapsedSeconds;
            var fixedTime = Time.inFixedTimeStep ? Time.fixedTimeAsDouble : (double?)null;
            var pair = collision.m_Pair;
            var receiverCollider = collision.Flipped ? pair.otherCollider : pair.collider;
            var otherCollider = collision.collider;
            var receiverOwner = receiverCollider == null ? null : FindStructure(receiverCollider);
            var otherOwner = otherCollider == null ? null : FindStructure(otherCollider);
            // Resolves which callback collider belongs to first. When this can't be decided, both
            // participants get a null collider and the observation is labelled
            // "callback_receiver_unresolved".
            var firstToward = ReceiverIsFirst(receiverOwner, otherOwner, first, second);
            var firstCollider = firstToward.HasValue ? (firstToward.Value ? receiverCollider : otherCollider) : null;
            var secondCollider = firstToward.HasValue ? (firstToward.Value ? otherCollider : receiverCollider) : null;
            var firstParticipant = Participant(first, firstCollider, out var firstLimited);
            var secondParticipant = Participant(second, secondCollider, out var secondLimited);
            var count = collision.contactCount;
            // At most 8 points are stored, while count keeps the full contact count.
            var points = new ImpactPoint[Math.Min(count, MaxContactPoints)];
            for (var i = 0; i < points.Length; i++)
            {
                var point = collision.GetContact(i); points[i] = new ImpactPoint(FlightRuntime.ToVec3(point.point),
                    FlightRuntime.ToVec3(firstToward == false ? -point.normal : point.normal), point.separation);
            }
            var motion = new ImpactMotion(MotionAt(firstParticipant.BodyId, firstParticipant.Structure, now, fixedTime),
                MotionAt(secondParticipant.BodyId, secondParticipant.Structure, now, fixedTime), "registration_prefix",
                now, firstLimited || secondLimited);
            // Collider ids come from the native pair, ordered by Flipped. The body ids come from
            // the callback colliders in callback order.
            var colliderPair = new ImpactColliderPair(collision.Flipped ? ColliderId(pair.m_OtherColliderID) :
                ColliderId(pair.m_ColliderID), collision.Flipped ? ColliderId(pair.m_ColliderID) :
                ColliderId(pair.m_OtherColliderID), AttachedBodyId(receiverCollider), AttachedBodyId(otherCollider));
            session.CaptureImpact(Time.frameCount, new StructureImpactObservation(new TraceStamp(), null, fixedTime,
                firstParticipant, secondParticipant, points, count,
                firstToward == null ? "callback_receiver_unresolved" : "toward_first", motion, colliderPair,
                TryCollisionLinearVelocity(collision), null));
        }
#endif
        /// <summary>
        /// Only applies to a tracked, active structure touching a collider on the terrain layer
        /// that belongs to no structure. It does nothing until terrainLayer has been set.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        internal void BeginEnvironmentCollision(Structure structure, Collision collision, string phase)
        {
            if (disposed || terrainLayer == null || collision == null || !TryTracked(structure, out var entry) || entry == null ||
                !IsActive(entry)) return;
            var surface = collision.collider;
            if (surface == null || surface.gameObject.layer != terrainLayer || FindStructure(surface) != null) return;
            var scope = new EnvironmentCollision(entry.Key, entry.Name, collision, surface, phase);
            // The scope is published for every phase, so DirectEnvironmentImpact can look it up.
            // Only "enter" counts toward the per-tick cap, because of the && short-circuit.
            ActiveEnvironmentCollision = scope;
            if (phase == "enter" && structureImpactAttempts++ < MaxStructureImpactsPerTick)
                scope.Sequence = CaptureEnvironmentImpact(scope);
            else if (phase == "enter") session.DropStructureImpact(Time.frameCount, "Structure.OnCollisionEnter", entry.Key, null);
        }
#endif
        /// <summary>
        /// Returns the impact sequence for the active scope if its key matches. Otherwise it
        /// captures the impact once on demand and stores the result on the scope. If the guarded
        /// capture fails, it returns null.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        long? DirectEnvironmentImpact(StructureKey key)
        {
            var scope = ActiveEnvironmentCollision; if (scope == null || scope.Key != key) return null;
            Guard("structure_environment_impact", () => scope.Sequence ??= CaptureEnvironmentImpact(scope));
            return scope.Sequence;
        }
#endif
        long CaptureEnvironmentImpact(EnvironmentCollision scope)
        {
            var collision = scope.Collision; var surface = scope.Surface;
            var now = session.ElapsedSeconds;
            var fixedTime = Time.inFixedTimeStep ? Time.fixedTimeAsDouble : (double?)null;
            var pair = collision.m_Pair;
            // The non-terrain side of the pair is the structure's collider. It is chosen through
            // Flipped, just as in the structure-to-structure path.
            var other = collision.Flipped ? pair.otherCollider : pair.collider;
            var otherId = collision.Flipped ? ColliderId(pair.m_OtherColliderID) : ColliderId(pair.m_ColliderID);
            var otherBodyId = AttachedBodyId(other);
            var surfaceBodyId = AttachedBodyId(surface);
            var surfaceId = surface.GetInstanceID();
            var count = collision.contactCount;
            var points = new ImpactPoint[Math.Min(count, MaxContactPoints)];
            for (var index = 0; index < points.Length; index++)
            {
                var contact = collision.GetContact(index);
                points[index] = new ImpactPoint(FlightRuntime.ToVec3(contact.point), FlightRuntime.ToVec3(contact.normal),
                    contact.separation);
            }
            // The terrain participant has no structure key and no second motion sample. The
            // EnvironmentContact flag is true when the surface has no rigidbody.
            return session.CaptureImpact(Time.frameCount, new StructureImpactObservation(new TraceStamp(), null, fixedTime,
                new ImpactParticipant(scope.Key, scope.Name, otherId, otherBodyId, null),
                new ImpactParticipant(null, surface.name, surfaceId, surfaceBodyId, null), points, count, "toward_first",
                new ImpactMotion(MotionAt(otherBodyId, scope.Key, now, fixedTime), null, "structure_collision_callback", now,
                    false), new ImpactColliderPair(otherId, surfaceId, otherBodyId, surfaceBodyId),
                TryCollisionLinearVelocity(collision), new EnvironmentContact(surface.gameObject.layer, scope.Phase,
                !surfaceBodyId.HasValue)));
        }
        /// <summary>
        /// Relative velocity as this body's minus the other body's, read from the native header.
        /// Non-finite results and read failures both give null, and failures are reported.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        Vec3? TryCollisionLinearVelocity(Collision collision)
        {
            try
            {
                var header = collision.m_Header;
                var value = FlightRuntime.ToVec3(header.m_ThisBodyLinearVelocity - header.m_OtherBodyLinearVelocity);
                return Finite(value) ? value : null;
            }
            catch (Exception exception) { ReportFailure("collision_linear_velocity", exception); return null; }
        }
#endif
        /// <summary>
        /// Example: if the receiver resolves to first and the other collider resolves to second or
        /// to nothing, it returns true. If the receiver is unresolved but the other resolves to
        /// first, it returns false. Any other combination returns null.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        static bool? ReceiverIsFirst(Structure receiver, Structure other, Structure first, Structure second)
        {
            if (receiver == first && (other == second || other == null) || other == second && receiver == null) return true;
            if (receiver == second && (other == first || other == null) || other == first && receiver == null) return false;
            return null;
        }
#endif
        /// <summary>
        /// Keeps the low 32 bits of the raw entity data as an int id.
        /// </summary>
        static int ColliderId(UnityEngine.EntityId entity) { return (int)(entity.m_rawData & 0xffffffff); }
        static int? AttachedBodyId(Collider collider)
        {
            var body = collider == null ? null : collider.attachedRigidbody;
            return body == null ? null : body.GetInstanceID();
        }
        bool LocallyRelevant(Structure structure)
        {
            // The Until check allows one tick of grace: with NextPhysicsTick 50, an entry with
            // Until 49 is still relevant.
            return TryTracked(structure, out var entry) && entry != null && !entry.CombatOnly && IsActive(entry) &&
                entry.Until >= session.NextPhysicsTick - 1;
        }
#if REPEATED_COPY // built from StructureTelemetry.CollisionImpacts.cs
        ImpactParticipant Participant(Structure structure, Collider collider, out bool limited)
        {
            var key = CombatCounterpartKey(structure);
            var body = collider == null ? null : collider.attachedRigidbody;
            // Limited is set only for a keyed structure whose instance id isn't in returned and
            // whose body request was refused at the cap.
            limited = key is { } value && !returned.Contains(value.InstanceId) && RequestBody(body, structure, value);
            // Geometry is captured only when both a collider and a structure key exist.
            var geometry = collider == null || key == null ? null : CaptureCollider(collider, body, key,
                structure.transform, structure.Rigidbody, false);
            return new ImpactParticipant(key, structure.name, collider == null ? null : collider.GetInstanceID(),
                body == null ? null : body.GetInstanceID(), geometry);
        }
#endif
    }
}
