/*
 * Turns collision callbacks from player bodies into contact observations and keeps a dictionary of
 * open contacts keyed by collider pair. ObserveContact adds or replaces entries, while
 * ExpireInvalidContacts, CloseContacts and Dispose remove them and pass each one to EndContact,
 * which emits a final copy with a phase and reason. Touched structures are promoted into a tracked
 * set with an expiry tick and a destroy listener, and SampleNearby fills motion samples within
 * four units of the body. ResetContacts clears per-segment state but keeps tracked structures, and
 * ReadElevations serves ground height from a short-lived cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Players.Subsystems;

namespace RumbleFlightTrainer
{
    internal sealed partial class StructureTelemetry : IDisposable
    {
        /// <summary>
        /// Exit closes the stored contact. Enter and stay are dropped when the same pair was
        /// already recorded with the same tick, phase and structure, so a second receiver reporting
        /// the same pair in one tick emits nothing. If the pair's structure key changes, the old
        /// contact is first closed as interrupted.
        /// </summary>
        private void ObserveContact(
            int receiverId,
            Collision collision,
            string phase)
        {
            ContactPair pair = collision.m_Pair;
            bool flipped = collision.Flipped;
            // Ids are swapped when Flipped so the key keeps one order whichever side the engine
            // lists first, and PlayerColliderId is read from it later.
            ContactKey contactKey = flipped
                ? new ContactKey(ColliderId(pair.m_OtherColliderID), ColliderId(pair.m_ColliderID))
                : new ContactKey(ColliderId(pair.m_ColliderID), ColliderId(pair.m_OtherColliderID));

            // Exit is identity-keyed, so it is handled before any geometry is read.
            if (phase == "exit")
            {
                // The stored last observation is reissued with phase "exit". An exit for a pair
                // never stored, or already closed, emits nothing.
                if (contacts.Remove(contactKey, out ActiveContact exiting))
                {
                    EndContact(exiting.Last, "exit", null);
                }

                return;
            }

            Collider structureCollider = collision.collider;
            if (structureCollider == null)
            {
                return;
            }

            Collider playerCollider = flipped ? pair.otherCollider : pair.collider;
            Rigidbody? structureBody = structureCollider.attachedRigidbody;
            Structure structure = FindStructure(structureCollider);
            int structureLayer = structureCollider.gameObject.layer;
            // "is null" catches a C# null reference; "== null" uses the engine's overloaded
            // equality, which is also true for a destroyed object.
            if (structure is null || structure == null)
            {
                return;
            }

            // The tick may be null. Nullable equality then treats two nulls as equal in the
            // duplicate check, and the samplers below are skipped.
            long? tick = session.LastPhysicsTick;
            // Null when the structure was destroyed in an earlier tick, or when Promote refuses it
            // (inactive, returned or caged).
            Tracked? target = FindContactEntry(structure, tick);
            if (target == null)
            {
                return;
            }

            if (contacts.TryGetValue(contactKey, out ActiveContact? recorded)
                && recorded.Last.GeometryTick == tick
                && recorded.Last.Phase == phase
                && recorded.Last.Structure == target.Key)
            {
                return;
            }

            // Reaching here with the same structure but a new tick or phase skips the end event;
            // the entry is simply overwritten further down.
            if (recorded != null && recorded.Last.Structure != target.Key)
            {
                EndContact(
                    recorded.Last,
                    "interrupted",
                    "collider_identity_changed");
            }

            double now = session.ElapsedSeconds;
            int count = collision.contactCount;
            ContactGeometry[] points = ReadPlayerContactPoints(collision, structure.transform, count, false);
            // HashSet.Add is false for a key already present, so only the first observation of a
            // pair since the set was last cleared carries the impulse.
            Vec3? pairImpulse = count > 0 && impulsesThisTick.Add(contactKey)
                ? FlightRuntime.ToVec3(collision.impulse)
                : null;
            // The nearby motion sample is attached only when this structure's key is not in
            // sampledKeys and a sample exists for it. The fixed game time is filled only inside a
            // fixed step.
            ContactObservation observation = new ContactObservation(
                default,
                null,
                phase,
                contactKey,
                PlayerHitbox(contactKey.PlayerColliderId),
                receiverId,
                structureBody == null ? null : structureBody.GetInstanceID(),
                "structure",
                structureLayer,
                target.Key,
                target.Name,
                points,
                count,
                pairImpulse,
                count > 0 ? collision.Flipped : null,
                tick,
                sampledKeys.Contains(target.Key) || !nearby.TryGetValue(target.Key, out StructureMotion sample) ? null : sample,
                null,
                Time.inFixedTimeStep ? Time.fixedTimeAsDouble : null,
                null,
                null,
                null,
                false);
            // Velocity and contact details are added only when the engine reported contact points.
            if (count > 0)
            {
                observation = observation with { RelativeLinearVelocity = TryCollisionLinearVelocity(collision) };
                observation = CaptureContactDetails(
                    observation,
                    target,
                    playerCollider,
                    structureCollider,
                    structureBody,
                    now);
            }

            // A destroyed structure's contact is emitted but not stored, so no exit or interrupted
            // event ever follows it.
            if (target.Destroyed)
            {
                session.CaptureContact(Time.frameCount, observation);
                return;
            }

            // Both colliders are kept so ExpireInvalidContacts can later detect one being disabled
            // or removed.
            contacts[contactKey] = new ActiveContact(playerCollider, structureCollider, observation);
            if (tick.HasValue)
            {
                long captureTick = tick.Value;
                SampleIronBoots(captureTick, now, observation, target, playerCollider, structureCollider);
                SampleSlipBall(captureTick, now, observation, target, playerCollider, structureCollider);
            }

            session.CaptureContact(Time.frameCount, observation);
        }

        /// <summary>
        /// The foot id is compared first, so if footId equals capsuleId the result is "foot". For
        /// example, with foot 12 and capsule 40, id 40 gives "capsule" and 7 gives "other".
        /// </summary>
        private string PlayerHitbox(int colliderId)
        {
            if (colliderId != footId)
            {
                return colliderId == capsuleId ? "capsule" : "other";
            }

            return "foot";
        }

        /// <summary>
        /// A destroyed entry is returned only on its own destruction tick: with DestructionTick
        /// 900, tick 900 returns it, while tick 901 or a null tick returns null. Any other
        /// structure goes through Promote, which also extends its expiry.
        /// </summary>
        private Tracked? FindContactEntry(Structure structure, long? tick)
        {
            if (TryTracked(structure, out Tracked? existing) && existing != null && existing.Destroyed)
            {
                return tick.HasValue && existing.DestructionTick == tick.Value ? existing : null;
            }

            return Promote(structure);
        }

        /// <summary>
        /// At most 8 points are read, and a count of 0 gives an empty array. Each point is stored
        /// both in world space and in the structure transform's local space; the normal is negated
        /// when structureSide is true.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PoolLifecycle.cs
        private static ContactGeometry[] ReadPlayerContactPoints(
            Collision collision,
            Transform structure,
            int count,
            bool structureSide)
        {
            int limit = Math.Min(count, 8);
            ContactGeometry[] points = new ContactGeometry[limit];
            for (int index = 0; index < limit; index++)
            {
                ContactPoint contact = collision.GetContact(index);
                Vector3 playerNormal = structureSide ? -contact.normal : contact.normal;
                points[index] = new ContactGeometry(
                    FlightRuntime.ToVec3(contact.point),
                    FlightRuntime.ToVec3(playerNormal),
                    contact.separation,
                    FlightRuntime.ToVec3(structure.InverseTransformPoint(contact.point)),
                    FlightRuntime.ToVec3(structure.InverseTransformDirection(playerNormal)));
            }
            return points;
        }
#endif

        /// <summary>
        /// The set dedupes by instance id, so a null body or one seen before gets no second
        /// observer component. Observers are listed so Dispose can unbind and destroy them.
        /// </summary>
        private void AddObserver(
            Rigidbody receiver,
            HashSet<int> receivers)
        {
            if (receiver == null || !receivers.Add(receiver.GetInstanceID()))
            {
                return;
            }

            FlightContactObserver observer = receiver.gameObject.AddComponent<FlightContactObserver>();
            observers.Add(observer);
            observer.Bind(this, receiver.GetInstanceID());
            receivingBodies[receiver.GetInstanceID()] = receiver;
        }

        /// <summary>
        /// Returns true when the sample may be incomplete: capacity was 0, capacity filled with
        /// entries still unread, or the query reported more results than were read. Returns false
        /// on failure or when no query can run.
        /// </summary>
        private bool SampleNearby(int capacity)
        {
            nearby.Clear();
            // nearbyFailed latches after the first exception, and ResetContacts does not clear it.
            if (nearbyFailed || combatManager == null)
            {
                return false;
            }
            if (capacity == 0)
            {
                return true;
            }

            try
            {
                var values = combatManager.GetStructuresInRange(body.worldCenterOfMass, NearbyRadius, false, out int reported);
                if (values == null)
                {
                    return false;
                }

                // The loop reads only as many entries as the smallest of the reported count,
                // MaxNearbyResults and the array length. For example, with 3 reported and an array
                // of 16, indices 0 to 2 are read.
                int limit = Math.Min(reported, Math.Min(MaxNearbyResults, values.Length));
                for (int index = 0; index < limit; index++)
                {
                    Structure structure = values[index];
                    // The same exclusions as Promote apply: inactive, returned and caged
                    // structures are skipped.
                    if (structure == null || !structure.gameObject.activeInHierarchy || returned.Contains(structure.GetInstanceID()) || IsCaged(structure))
                    {
                        continue;
                    }

                    StructureKey key = KeyFor(structure);
                    if (!sampledKeys.Contains(key) && !nearby.ContainsKey(key))
                    {
                        StructureMotion? sample = ReadFixedStructureMotion(
                            structure,
                            key,
                            structure.name);
                        if (sample != null)
                        {
                            nearby[key] = sample;
                        }
                    }

                    // Capacity counts stored samples, not visited indices, and the early true is
                    // returned only while later indices remain unread.
                    if (nearby.Count >= capacity && index + 1 < limit)
                    {
                        return true;
                    }
                }

                // && binds tighter than ||, so the result is true either when the reported count
                // exceeds the cap or when a nonzero count filled the whole array.
                return reported > MaxNearbyResults ||
                    reported > 0 && reported >= values.Length;
            }
            catch (Exception error)
            {
                nearbyFailed = true;
                ReportFailure("nearby_structure_query", error);
                return false;
            }
        }

        /// <summary>
        /// A second promotion only refreshes the expiry. CombatOnly is ANDed, so once a non-combat
        /// call promotes an entry it never becomes combat-only again. New combat-only entries are
        /// refused when MaxNearby of them already exist, counted by a linear scan.
        /// </summary>
        private Tracked? Promote(Structure structure, bool combatOnly = false)
        {
            if (!structure.gameObject.activeInHierarchy ||
                returned.Contains(structure.GetInstanceID()) ||
                IsCaged(structure))
            {
                return null;
            }

            StructureKey key = KeyFor(structure);
            // For example, with NextPhysicsTick 500 the entry stays tracked until tick 600.
            long until = session.NextPhysicsTick + KeepAfterRelevanceTicks;
            if (tracked.TryGetValue(key, out Tracked? existing))
            {
                existing.Until = until;
                existing.CombatOnly &= combatOnly;
                return existing;
            }

            if (combatOnly && tracked.Values.Count(item => item.CombatOnly) >= MaxNearby)
            {
                return null;
            }

            Tracked entry = new Tracked(structure, key, structure.name, until)
            {
                CombatOnly = combatOnly
            };
            // The entry is added before hooking the event. If hooking fails, the entry stays
            // tracked without a listener, and Forget then skips removal.
            tracked.Add(key, entry);
            try
            {
                entry.DestroyedEvent = structure.onStructureDestroyed;
                if (entry.DestroyedEvent != null)
                {
                    // The handler runs inside Guard so an exception in OnDestroyed is reported
                    // instead of escaping into the engine event. The delegate is stored so Forget
                    // can remove that same instance.
                    entry.DestroyedListener =
                        (UnityAction)new Action(() => Guard("structure_destroyed",
                        () => OnDestroyed(entry)));
                    entry.DestroyedEvent.AddListener(entry.DestroyedListener);
                }
            }
            catch (Exception error)
            {
                ReportFailure("structure_destroy_listener", error);
            }

            return entry;
        }

        /// <summary>
        /// Each new instance id gets the next generation number. Entries are never removed here, so
        /// an id keeps its key for the life of the keys dictionary.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PoolLifecycle.cs
        private StructureKey KeyFor(Structure structure)
        {
            int id = structure.GetInstanceID();
            if (!keys.TryGetValue(id, out StructureKey key))
            {
                key = new StructureKey(id, ++generation);
                keys[id] = key;
            }

            return key;
        }
#endif

        /// <summary>
        /// The result is cached per instance id and never recomputed. A structure counts as caged
        /// if its own name contains "cage" in any case, or if a direct child has one of the four
        /// names; deeper descendants are not checked.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PoolLifecycle.cs
        private bool IsCaged(Structure structure)
        {
            int id = structure.GetInstanceID();
            if (cages.TryGetValue(id, out bool cached))
            {
                return cached;
            }

            Transform transform = structure.transform;
            cached = transform.name.Contains("cage", StringComparison.OrdinalIgnoreCase);
            for (int index = 0; index < transform.childCount && !cached; index++)
            {
                string child = transform.GetChild(index).name;
                cached = child.Equals("Ballcage", StringComparison.OrdinalIgnoreCase) ||
                    child.Equals("Cubecage", StringComparison.OrdinalIgnoreCase) ||
                    child.Equals("Wallcage", StringComparison.OrdinalIgnoreCase) ||
                    child.Equals("Diskcage", StringComparison.OrdinalIgnoreCase);
            }

            cages[id] = cached;
            return cached;
        }
#endif

        private static bool IsActive(Tracked entry)
        {
            // The destroyed flag is checked before touching the engine object, and the engine null
            // check covers objects destroyed without the flag being set.
            return !entry.Destroyed &&
                entry.Structure != null &&
                entry.Structure.gameObject.activeInHierarchy;
        }

        private StructureMotion? ReadMotion(Structure structure, StructureKey key, string name)
        {
            Rigidbody? rigidbody = structure.Rigidbody;
            // Structures without a rigidbody produce no sample, and callers skip them.
            if (rigidbody == null)
            {
                return null;
            }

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

        /// <summary>
        /// Open contacts are closed with reason "coordinate_segment_changed" before per-entry drive
        /// state is cleared. Tracked entries, structure keys and the cage cache are kept.
        /// </summary>
        public void ResetContacts()
        {
            ironBootsTarget = null;
            slipBallTarget = null;
            slipBallAccelerations.Reset();
            slipBallSupport.Reset();
            slipBallSupportTick = null;
            ironBootsGate.Reset();
            ironBootsPreSolve = null;
            CloseContacts(null, "coordinate_segment_changed");
            foreach (Tracked entry in tracked.Values)
            {
                entry.ModifierForce = null;
                entry.HeldObservedSeconds = null;
                entry.FlickDrive = null;
                entry.HoldDrive = null;
                entry.FlickController = null;
                entry.HoldDrives.Clear();
            }

            nearby.Clear();
            sampledKeys.Clear();
            impulsesThisTick.Clear();
            fixedBodies.Clear();
            requestedBodies.Clear();
            descriptors.Clear();
            structureImpactAttempts = 0;
        }

        private void ExpireInvalidContacts()
        {
            ended.Clear();
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws. The shared ended list is cleared on every call.
            foreach (KeyValuePair<ContactKey, ActiveContact> pair in contacts)
            {
                ContactKey key = pair.Key;
                ActiveContact contact = pair.Value;
                if (!ColliderActive(contact.PlayerCollider) || !ColliderActive(contact.OtherCollider))
                {
                    ended.Add(key);
                }
            }

            foreach (ContactKey key in ended)
            {
                if (contacts.Remove(key, out ActiveContact contact))
                {
                    EndContact(contact.Last, "interrupted", "collider_disabled_or_removed");
                }
            }
        }

        private static bool ColliderActive(Collider collider)
        {
            // The engine null check also catches destroyed colliders, and a disabled component or
            // inactive object counts as gone.
            return collider != null && collider.enabled && collider.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// A null structure closes every open contact; otherwise only contacts whose last
        /// observation names that key are closed. Removal is deferred for the same enumeration
        /// reason as in ExpireInvalidContacts.
        /// </summary>
        private void CloseContacts(StructureKey? structure, string reason)
        {
            ended.Clear();
            foreach (KeyValuePair<ContactKey, ActiveContact> pair in contacts)
            {
                ContactKey key = pair.Key;
                ActiveContact contact = pair.Value;
                if (!structure.HasValue || contact.Last.Structure == structure)
                {
                    ended.Add(key);
                }
            }

            foreach (ContactKey key in ended)
            {
                if (contacts.Remove(key, out ActiveContact contact))
                {
                    EndContact(contact.Last, "interrupted", reason);
                }
            }
        }

        private void EndContact(ContactObservation last, string phase, string? reason)
        {
            // The gate is told about every ending pair. The target's ContactEndedAt is stamped
            // only once, and only when both the pair and the structure match.
            ironBootsGate.End(last.Pair);

            IronBootsTarget? target = ironBootsTarget;
            if (target != null
                && !target.ContactEndedAt.HasValue
                && target.Pair == last.Pair
                && target.Approach.Structure == last.Structure)
            {
                ironBootsTarget = target with
                {
                    ContactEndedAt = session.ElapsedSeconds
                };
            }

            // The copy keeps the contact's identity and geometry but drops per-sample fields
            // (impulse, pair order, fixed sample, impact, velocity), because they describe the
            // last sample and not the ending.
            session.CaptureContact(Time.frameCount, last with
            {
                Phase = phase,
                PairImpulseRaw = null,
                PlayerIsSecondInNativePair = null,
                StructureAtFixedSample = null,
                Impact = null,
                RelativeLinearVelocity = null,
                Reason = reason,
                ObservedFixedGameTimeSeconds = Time.inFixedTimeStep
                    ? Time.fixedTimeAsDouble
                    : null
            });
        }

        /// <summary>
        /// Only the tracked entry is dropped; the structure's key and cage result stay cached.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PoolLifecycle.cs
        private void Forget(StructureKey key)
        {
            if (!tracked.Remove(key, out Tracked entry))
            {
                return;
            }

            Guard("structure_destroy_listener", () =>
            {
                if (entry.DestroyedEvent != null && entry.DestroyedListener != null)
                {
                    entry.DestroyedEvent.RemoveListener(entry.DestroyedListener);
                }
            });
        }
#endif

        /// <summary>
        /// Exceptions are swallowed and reported, so one failing step does not stop the caller,
        /// which matters inside loops like Dispose.
        /// </summary>
        public void Guard(string source, Action action)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                ReportFailure(source, error);
            }
        }

        private void ReportFailure(string source, Exception error)
        {
            // Each source warns once; later failures from the same source are silent because the
            // set never forgets it.
            if (warnings.Add(source))
            {
                logger.Warning("Flight telemetry " + source + " failed: " + error.Message);
            }
        }

        private void Record(
            string kind,
            string source,
            Tracked? entry = null,
            string? detail = null,
            long? collisionSequence = null)
        {
            session.CaptureGameplay(Time.frameCount, new GameplayObservation(
                default,
                null,
                kind,
                source,
                null,
                entry?.Key,
                entry?.Name,
                null,
                detail,
                null,
                null,
                null,
                collisionSequence,
                null,
                null,
                null,
                null,
                null))
;
        }

        /// <summary>
        /// A second call returns at once. Contacts are closed with "session_ended" before listeners
        /// and observers are released. Each observer is unbound before Object.Destroy, which Unity
        /// carries out after the current update, and each step is guarded so one failure does not
        /// stop the rest.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PoolLifecycle.cs
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            releasedPredictor?.Dispose();
            releasedPredictor = null;
            CloseContacts(null, "session_ended");
            Guard("combat_listener", ReleaseCombatSource);
            foreach (StructureKey key in tracked.Keys.ToArray())
            {
                Forget(key);
            }

            foreach (FlightContactObserver observer in observers)
            {
                if (observer != null)
                {
                    Guard("local_collision_observer", () =>
                    {
                        observer.Bind(null, 0);
                        UnityEngine.Object.Destroy(observer);
                    });
                }
            }
            observers.Clear();
        }
#endif

        /// <summary>
        /// Each part is read only when requested, and bounds also need a body position; otherwise
        /// that part is null.
        /// </summary>
        public (float? GroundY, float? MinimumY, float? MaximumY) ReadElevations(
            double nowSeconds,
            Vector3? bodyPosition,
            bool ground,
            bool bounds)
        {
            float? groundValue = ground ? ReadGroundHeight(nowSeconds) : null;
            (float? minimum, float? maximum) = bounds && bodyPosition.HasValue
                ? ReadBoundaryLimits(bodyPosition.Value)
                : (null, null);
            return (groundValue, minimum, maximum);
        }

        private float? ReadGroundHeight(double nowSeconds)
        {
            Vector3 feet;
            try
            {
                PlayerVR? playerVr = controller == null ? null : controller.PlayerVR;
                if (playerVr == null)
                {
                    // Every failure path also clears the cached height while leaving the cache
                    // time and position untouched.
                    return groundY = null;
                }

                feet = playerVr.GetFeetPosition();
            }
            catch
            {
                return groundY = null;
            }

            if (!float.IsFinite(feet.x) || !float.IsFinite(feet.y) || !float.IsFinite(feet.z))
            {
                return groundY = null;
            }

            // The cached height is reused when the feet moved at most 0.25 units and under 0.1
            // seconds have passed without time going backwards. For example, after a read at 2.00
            // s, feet moved 0.2 units at 2.05 s (0.04 squared) reuse it, but a call at 2.12 s
            // probes again.
            if ((feet - groundReadFeet).sqrMagnitude <= 0.0625f
                && nowSeconds >= groundReadAt
                && nowSeconds - groundReadAt < 0.1)
            {
                return groundY;
            }

            groundReadAt = nowSeconds;
            groundReadFeet = feet;
            // The probe starts 0.05 units above the feet, and a null hit stores and returns null.
            var hit = ReadFloorHit(feet + Vector3.up * 0.05f);
            return groundY = hit?.Floor.Height;
        }

        /// <summary>
        /// The map's bound is the largest trigger volume around the body. Its lower and upper
        /// limits are searched straight down and up from the body and reused while the volume's
        /// pose and the body's probe cell stay the same; with no volume both are null.
        /// </summary>
        private (float? Minimum, float? Maximum) ReadBoundaryLimits(Vector3 bodyPosition)
        {
            try
            {
                Collider? boundary = Physics.OverlapSphere(bodyPosition, 0f, ~0,
                        QueryTriggerInteraction.Collide)
                    .Where(collider => collider != null && collider.isTrigger)
                    .OrderByDescending(collider => collider.bounds.size.sqrMagnitude)
                    .FirstOrDefault();
                if (boundary == null)
                {
                    boundaryProbe = null;
                    return (null, null);
                }

                Transform pose = boundary.transform;
                var cell = ElevationMarkers.ProbeCell(bodyPosition.x, bodyPosition.z);
                if (boundaryProbe is { } cached && cached.Boundary == boundary.Pointer
                    && cached.Position == pose.position && cached.Rotation == pose.rotation
                    && cached.Scale == pose.lossyScale && cached.Cell == cell)
                {
                    return (cached.Lower, cached.Upper);
                }

                bool Contains(float y)
                {
                    var point = new Vector3(bodyPosition.x, y, bodyPosition.z);
                    return (boundary.ClosestPoint(point) - point).sqrMagnitude < 1e-6f;
                }
                float? lower = ElevationMarkers.FindLimit(bodyPosition.y, -1, Contains);
                float? upper = ElevationMarkers.FindLimit(bodyPosition.y, 1, Contains);
                bool newBoundary = boundaryProbe?.Boundary != boundary.Pointer;
                boundaryProbe = new BoundaryProbe(boundary.Pointer, pose.position, pose.rotation,
                    pose.lossyScale, cell, lower, upper);
                // Only a change of boundary is logged, up to ElevationLogLimit messages.
                if (newBoundary && elevationLogs < ElevationLogLimit)
                {
                    elevationLogs++;
                    logger.Msg($"Elevation bounds from {boundary.name}: lower {lower?.ToString("0.00") ?? "none"}, " +
                        $"upper {upper?.ToString("0.00") ?? "none"}.");
                }
                return (lower, upper);
            }
            catch
            {
                boundaryProbe = null;
                return (null, null);
            }
        }
    }
}
