/*
 * Predicts whether structures near or held by the player will strike the player's hitboxes, and
 * measures the relative and contact-normal speeds for the heads-up display. TestPredictedHits
 * turns each held structure's predicted path into poses in the shared hudPoses list. TestPoses
 * tests those poses against hudHitboxes with Physics.ComputePenetration and writes lastHitSeconds,
 * which the caller reads right afterwards. FindPredictedImpact and ProjectHudHitApproach run the
 * same penetration test on an interpolated path and on a motion model. ReadNearbyHudStructures
 * refills the reused hudNearby and hudVelocities collections on each call, and AddHudVelocity
 * fills in the per-structure speed entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppPlayerController = Il2CppRUMBLE.Players.PlayerController;
using Il2CppStructure = Il2CppRUMBLE.MoveSystem.Structure;
using UnityEngine;
namespace RumbleFlightTrainer;
internal sealed partial class StructureTelemetry : IDisposable
{
    /// <summary>
    /// Tests each pose in hudPoses, which the caller filled, against every player hitbox. Pose
    /// index times hudPoseStepSeconds, which the caller set, gives its time. The first penetrating contact that is not gentle support
    /// returns Hit at once. If any contact was gentle, the result is GentleSupport; otherwise it is
    /// Miss.
    /// </summary>
    private HudHitApproach TestPoses(
        Rigidbody structureBody, Collider collider, Bounds bounds,
        Vector3 position, Quaternion rotation, Vector3 centerOfMass,
        HudHitWarningContext context, out Vector3 impactVelocity)
    {
        impactVelocity = default;
        // Coarse reach of the collider from its center of mass: the bounds radius plus the
        // bounds-center offset. For example, extents (0.3, 0.4, 0) give 0.5 and an offset of 0.2
        // gives 0.7 m.
        float triggerDistance = bounds.extents.magnitude + (bounds.center - centerOfMass).magnitude;
        // Each predicted rotation times this inverse gives the rotation relative to the body's
        // current orientation. That delta is then applied to the collider's current pose.
        Quaternion inverseBodyRotation = Quaternion.Inverse(structureBody.rotation);
        bool gentleSupport = false;
        for (int index = 0; index < hudPoses.Count; index++)
        {
            // The hitboxes are moved under constant acceleration, d = v·t + ½·a·t². For example,
            // velocity (0, 0, 2) at t = 0.1 moves them 0.2 m, plus 0.005·a.
            float elapsed = index * hudPoseStepSeconds;
            Vector3 displacement = context.BodyVelocity * elapsed +
                0.5f * context.BodyAcceleration * elapsed * elapsed;
            // As TestPredictedHits builds the tuple, the first element is the structure's
            // predicted center of mass, followed by its predicted rotation and velocity.
            var (predictedCenter, predictedRotation, predictedVelocity) = hudPoses[index];
            Quaternion deltaRotation = predictedRotation * inverseBodyRotation;
            // The collider's transform is placed by rotating its current offset from the center of
            // mass with the delta rotation and attaching it to the predicted center.
            Vector3 shifted = predictedCenter + deltaRotation * (position - centerOfMass);
            Quaternion shiftedRotation = deltaRotation * rotation;
            // Structure velocity minus the hitboxes' velocity at this time, v + a·t.
            Vector3 relative = predictedVelocity -
                (context.BodyVelocity + context.BodyAcceleration * elapsed);
            foreach (HudPlayerHitbox hitbox in hudHitboxes)
            {
                var playerBounds = new Bounds(hitbox.Bounds.center + displacement, hitbox.Bounds.size);
                // Skips hitboxes whose moved bounds lie farther from the predicted center than the
                // trigger distance. Both sides are squared, so no square root is taken.
                if (playerBounds.SqrDistance(predictedCenter) > triggerDistance * triggerDistance)
                    continue;
                // The hitbox is collider A, so the returned direction is the way to push the
                // hitbox out of the structure.
                if (!Physics.ComputePenetration(hitbox.Collider,
                    hitbox.Position + displacement, hitbox.Rotation,
                    collider, shifted, shiftedRotation,
                    out Vector3 direction, out _))
                    continue;
                // On the first pose, an overlap that already exists but is not closing along the
                // push direction is not treated as an approaching hit.
                if (index == 0 && Vector3.Dot(relative, direction) <= 0)
                    continue;
                // A gentle-support contact is only noted. Later hitboxes and poses can still
                // produce a Hit.
                if (FlightHitWarningSweep.IsGentleSupport(
                    Numerics(direction),
                    Numerics(relative)))
                {
                    gentleSupport = true;
                    continue;
                }
                // Reports the structure velocity of the hitting pose, and saves its time for the
                // caller's PredictedVrVelocity call.
                impactVelocity = predictedVelocity;
                lastHitSeconds = elapsed;
                return HudHitApproach.Hit;
            }
        }
        return gentleSupport ? HudHitApproach.GentleSupport : HudHitApproach.Miss;
    }
    /// <summary>
    /// For each held structure, builds up to 0.35 s of poses from the path outputs and runs
    /// TestPoses. The key is added to hudHitWarnings only when the result is a Hit and
    /// PassesHudHitScore accepts it.
    /// </summary>
    public void TestPredictedHits(
        IReadOnlyList<HudHeldStructure> held, PathOutputs outputs, float seconds)
    {
        // Without an enabled warning or a context, nothing is tested and hudHitWarnings is left
        // unchanged.
        if (!hudWarningEnabled || EnsureHudWarningContext() is not { } context)
            return;
        int index = 0;
        foreach (HudHeldStructure item in held)
        {
            if (item.Mass <= 0)
            {
                continue;
            }
            // The output index advances only for items with positive mass, so outputs must be
            // ordered by those items alone. Items skipped after this point still use up their
            // slot.
            int currentIndex = index++;
            Il2CppStructure structure = item.Source;
            StructureKey key = item.Key;
            // Keys already warned, currently touching, or destroyed are not tested again, so each
            // key is added at most once.
            if (structure == null || hudHitWarnings.Contains(key) ||
                hudTouchingKeys.Contains(key) || destroyedHudKeys.Contains(key))
                continue;
            Rigidbody structureBody = structure.Rigidbody;
            Collider collider = structure.Collider;
            // The layer is tested as a bit of the collision mask; for example, layer 9 is bit 512.
            // Frozen, indestructible and pooled structures are also skipped.
            if (structureBody == null || collider == null || !ColliderActive(collider) ||
                (context.CollisionMask &
                    (1 << collider.gameObject.layer)) == 0 ||
                structure.PhysicsFrozen || structure.Indistructable || structure.IsInPool)
                continue;
            System.Numerics.Vector3[] positions = outputs.Structures[currentIndex];
            System.Numerics.Quaternion[] rotations = outputs.Rotations[currentIndex];
            // Time between path samples; Math.Max keeps the divisor at 1 or more for paths of
            // length 0 or 1. For example, 1 s over 51 samples gives 0.02 s.
            float step = seconds / Math.Max(1, positions.Length - 1);
            // Limits the poses to 0.35 s. With a step of 0.02 s, 0.35/0.02 = 17.5, which truncates
            // to 17, plus 1 gives 18 poses. The small epsilon stops an exact quotient such as 7
            // from truncating to 6.
            int count = Math.Min(positions.Length,
                (int)(0.35f / step + 0.0001f) + 1);
            Vector3 centerOfMass = structureBody.worldCenterOfMass;
            hudPoses.Clear();
            for (int samples = 0; samples < count; samples++)
            {
                // The first pose uses the measured velocity. Later poses use the finite difference
                // of consecutive path points divided by the step.
                Vector3 velocity = samples == 0 ? item.VelocityWorld :
                    UnityVector((positions[samples] - positions[samples - 1]) / step);
                System.Numerics.Quaternion rotation = rotations[samples];
                // Path entries are offsets from the current world center of mass, so they are
                // added to it here.
                hudPoses.Add((
                    centerOfMass + UnityVector(positions[samples]),
                    new(rotation.X, rotation.Y, rotation.Z, rotation.W),
                    velocity));
            }
            Bounds bounds = collider.bounds;
            Transform transform = collider.transform;
            hudPoseStepSeconds = step;
            HudHitApproach approach = TestPoses(
                structureBody, collider, bounds, transform.position,
                transform.rotation, centerOfMass, context,
                out Vector3 impactVelocity);
            // Reads lastHitSeconds, which TestPoses has just set, so this must follow the
            // TestPoses call.
            Vector3? hitVelocity = approach == HudHitApproach.Hit ?
                PredictedVrVelocity(
                    context, outputs.Player, seconds, lastHitSeconds) :
                null;
            if (approach == HudHitApproach.Hit &&
                PassesHudHitScore(structure, context, impactVelocity, hitVelocity))
            {
                hudHitWarnings.Add(key);
            }
        }
    }
    /// <summary>
    /// Samples the structure and player paths every 0.05 s, interpolating between stored points.
    /// Returns the first time at which the structure penetrates a hitbox and passes the hit score,
    /// or null. Unlike TestPredictedHits, keys that are already warned or touching are not skipped
    /// here.
    /// </summary>
    public float? FindPredictedImpact(
        HudHeldStructure item, PathOutputs outputs, int index, float seconds)
    {
        Il2CppStructure structure = item.Source;
        if (structure == null ||
            EnsureHudWarningContext() is not { } context)
            return null;
        Rigidbody structureBody = structure.Rigidbody;
        Collider collider = structure.Collider;
        if (structureBody == null || collider == null || !ColliderActive(collider) ||
            (context.CollisionMask & (1 << collider.gameObject.layer)) == 0 ||
            structure.PhysicsFrozen || structure.Indistructable || structure.IsInPool ||
            destroyedHudKeys.Contains(item.Key))
            return null;
        System.Numerics.Vector3[] positions = outputs.Structures[index];
        System.Numerics.Quaternion[] rotations = outputs.Rotations[index];
        System.Numerics.Vector3[] player = outputs.Player;
        int count = positions.Length;
        float step = seconds / Math.Max(1, count - 1);
        // At least two points are needed, because each segment reads lower and lower + 1. The step
        // is 0 or less when seconds is 0 or less.
        if (count < 2 || step <= 0)
            return null;
        Bounds bounds = collider.bounds;
        Transform transform = collider.transform;
        Vector3 position = transform.position;
        Quaternion rotation = transform.rotation;
        Vector3 centerOfMass = structureBody.worldCenterOfMass;
        Quaternion inverseBodyRotation = Quaternion.Inverse(structureBody.rotation);
        float triggerDistance =
            bounds.extents.magnitude + (bounds.center - centerOfMass).magnitude;
        // The epsilon keeps the final sample when float accumulation overshoots slightly. For
        // example, with 0.5 s the eleventh value may be 0.50000006.
        for (float elapsed = 0;
            elapsed <= seconds + 0.0001f;
            elapsed += 0.05f)
        {
            // Converts time to a fractional path index. With a step of 0.02 s and 0.05 s elapsed,
            // the index is 2.5, so lower is 2 and ratio is 0.5. Past the end, lower is clamped to
            // count - 2 and ratio to 1, which gives the last point.
            float sample = elapsed / step;
            int lower = Math.Min(count - 2, (int)sample);
            float ratio = Math.Min(1, sample - lower);
            Vector3 displacement = UnityVector(
                System.Numerics.Vector3.Lerp(positions[lower], positions[lower + 1], ratio));
            System.Numerics.Quaternion previousRotation = rotations[lower];
            System.Numerics.Quaternion nextRotation = rotations[lower + 1];
            System.Numerics.Quaternion rawRotation =
                System.Numerics.Quaternion.Slerp(previousRotation, nextRotation, ratio);
            Quaternion templateRotation = new(
                rawRotation.X, rawRotation.Y, rawRotation.Z, rawRotation.W);
            // Structure velocity, taken as constant over the current segment.
            Vector3 structureVelocity = UnityVector(
                (positions[lower + 1] - positions[lower]) / step);
            // The player path is indexed with the structure path's indices, so it needs at least
            // count entries. Its values are added to the hitboxes' current positions.
            Vector3 playerDisplacement = UnityVector(
                System.Numerics.Vector3.Lerp(player[lower], player[lower + 1], ratio));
            Vector3 playerVelocity = UnityVector(
                (player[lower + 1] - player[lower]) / step);
            Vector3 relativeVelocity = structureVelocity - playerVelocity;
            Vector3 shifted = centerOfMass + displacement;
            Quaternion deltaRotation = templateRotation * inverseBodyRotation;
            // The predicted center of mass plus the rotated collider offset gives the collider's
            // transform position at this sample.
            Vector3 moved = shifted + deltaRotation * (position - centerOfMass);
            Quaternion movedRotation = deltaRotation * rotation;
            foreach (HudPlayerHitbox hitbox in hudHitboxes)
            {
                var playerBounds = new Bounds(
                    hitbox.Bounds.center + playerDisplacement, hitbox.Bounds.size);
                if (playerBounds.SqrDistance(shifted) > triggerDistance * triggerDistance)
                    continue;
                if (!Physics.ComputePenetration(hitbox.Collider,
                    hitbox.Position + playerDisplacement, hitbox.Rotation,
                    collider, moved, movedRotation, out Vector3 direction, out _))
                    continue;
                if (elapsed == 0 && Vector3.Dot(relativeVelocity, direction) <= 0)
                    continue;
                if (FlightHitWarningSweep.IsGentleSupport(
                    Numerics(direction),
                    Numerics(relativeVelocity)))
                    continue;
                // Reports the structure's own segment velocity as the impact velocity. A score
                // that fails moves on to the remaining hitboxes and later samples.
                if (PassesHudHitScore(structure, context, structureVelocity,
                    PredictedVrVelocity(
                        context, player, seconds, elapsed)))
                    return elapsed;
            }
        }
        return null;
    }
    /// <summary>
    /// Maps a speed to the structure's tier. The base and state tiers are added to the first speed
    /// tier whose range contains the speed, or else to the last speed tier. For example, with
    /// ranges [0,5]→+0 and [5,10]→+1, speed 7 gives +1, and speed 12 falls through to the last
    /// tier, also +1.
    /// </summary>
    private static int ReadHudImpactTier(Il2CppStructure structure, float speed)
    {
        Il2CppStructArray<Il2CppStructure.SpeedTier> speedTiers = structure.speedTiers;
        if (speedTiers == null || speedTiers.Length == 0)
            return structure.GetTotalTier();
        int currentTier = structure.BaseStructureTier + structure.GetStateTier();
        if (speed <= 0)
            return currentTier;
        for (int index = 0; index < speedTiers.Length; index++)
        {
            Il2CppStructure.SpeedTier tier = speedTiers[index];
            Vector2 range = tier.VelocityRange;
            if ((speed >= range.x && speed <= range.y) || index == speedTiers.Length - 1)
                return currentTier + tier.Tier;
        }
        return structure.GetTotalTier();
    }
    /// <summary>
    /// Gravity is zero for a grounded, gravity-free or kinematic body; otherwise it is the global
    /// Physics.gravity.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PlayerBreakContact.cs
    private static Vector3 ReadHudGravity(Rigidbody rigidbody, bool grounded) =>
        grounded || !rigidbody.useGravity || rigidbody.isKinematic ?
        Vector3.zero : Physics.gravity;
#endif
#if REPEATED_COPY // built from StructureTelemetry.PlayerBreakContact.cs
    private static System.Numerics.Vector3 Numerics(Vector3 value) => new(value.x, value.y, value.z);
#endif
#if REPEATED_COPY // built from StructureTelemetry.PlayerBreakContact.cs
    private static Vector3 UnityVector(System.Numerics.Vector3 value) => new(value.X, value.Y, value.Z);
#endif
    /// <summary>
    /// Sweeps a motion model against each hitbox and returns the earliest impact time over all
    /// hitboxes. Any hitbox whose overlap window starts at or after the best time so far is
    /// skipped.
    /// </summary>
    private HudHitApproach ProjectHudHitApproach(
        Collider collider,
        Bounds bounds,
        Vector3 position,
        Quaternion rotation,
        Vector3 centerOfMass,
        Vector3 angularVelocity,
        HitWarningMotion motion,
        float horizon,
        out float impactTime)
    {
        bool sawGentleSupport = false;
        float? bestImpactTime = null;
        foreach (HudPlayerHitbox hitbox in hudHitboxes)
        {
            // The structure-bounds center relative to the hitbox-bounds center, with the two half
            // extents summed, describes the combined box for the overlap window.
            System.Numerics.Vector3 sweepOrigin =
                Numerics(bounds.center - hitbox.Bounds.center);
            System.Numerics.Vector3 sweepHalfExtents =
                Numerics(bounds.extents + hitbox.Bounds.extents);
            if (!motion.TryOverlapWindow(
                sweepOrigin, sweepHalfExtents, horizon, out float firstOverlap, out float lastOverlap) ||
                (bestImpactTime is { } bestSeconds && firstOverlap >= bestSeconds))
                continue;
            int sampleCount = motion.SampleCount(firstOverlap, lastOverlap);
            bool grounded = false;
            // The loop includes both ends, so sampleCount + 1 samples span the window from its
            // first to its last time.
            for (int sampleIndex = 0; sampleIndex <= sampleCount; sampleIndex++)
            {
                float sample = Mathf.Lerp(firstOverlap, lastOverlap, sampleIndex / (float)sampleCount);
                if (bestImpactTime is { } stopAt && sample >= stopAt)
                    break;
                Vector3 displacement = UnityVector(motion.Displacement(sample));
                // RotationAt is applied to the current offset and rotation, so it acts as a
                // rotation relative to the current pose.
                System.Numerics.Quaternion templateRotation = motion.RotationAt(sample);
                Quaternion rawRotation = new(
                    templateRotation.X, templateRotation.Y,
                    templateRotation.Z, templateRotation.W);
                Vector3 shiftedCenterOfMass = centerOfMass + displacement;
                Vector3 shiftedPosition = shiftedCenterOfMass +
                    rawRotation * (position - centerOfMass);
                bool collides = Physics.ComputePenetration(
                    hitbox.Collider, hitbox.Position,
                    hitbox.Rotation, collider,
                    shiftedPosition, rawRotation * rotation,
                    out Vector3 direction, out _);
                // Grounded stays true only while every sample from time 0 onward collides. For
                // example, collisions at samples 0 and 1, a gap at 2 and a collision at 3 leave it
                // false from sample 2 on.
                grounded = collides && (grounded || sample == 0);
                if (!collides)
                {
                    continue;
                }
                Vector3 surfaceVelocity = UnityVector(motion.VelocityAt(sample));
                // Grounded contacts, or contacts that push the hitbox mostly upward (y ≥ 0.65),
                // gain the rotational surface speed ω×r.
                if (grounded || direction.y >= 0.65f)
                {
                    if (angularVelocity.sqrMagnitude > 0)
                    {
                        // Maps the hitbox center back into the collider's current frame so that
                        // ClosestPoint can be queried. The lever arm is then rotated into the
                        // predicted orientation.
                        Vector3 playerPoint = centerOfMass +
                            Quaternion.Inverse(rawRotation) *
                                (hitbox.Bounds.center - shiftedCenterOfMass);
                        Vector3 lever = rawRotation *
                            (collider.ClosestPoint(playerPoint) - centerOfMass);
                        surfaceVelocity +=
                            Vector3.Cross(angularVelocity, lever);
                    }
                }
                // A grounded contact whose surface does not move into the hitbox is friction, not
                // impact. During a turn, sampling continues. With no drive and no acceleration
                // into the contact, this hitbox is dropped with no result.
                bool gentleFrictionContact =
                    grounded && Vector3.Dot(surfaceVelocity, direction) <= 0;
                if (gentleFrictionContact)
                {
                    if (motion.Turn.IsActive)
                        continue;
                    if (motion.Drive.Duration == 0 &&
                        Vector3.Dot(UnityVector(motion.Acceleration), direction) <= 0)
                        break;
                    continue;
                }
                if (FlightHitWarningSweep.IsGentleSupport(
                    Numerics(direction), Numerics(surfaceVelocity)))
                {
                    sawGentleSupport = true;
                    break;
                }
                // A hit at time 0 cannot be beaten, so it returns at once. Later hits only narrow
                // the search for the remaining hitboxes.
                bestImpactTime = sample;
                if (sample == 0)
                {
                    impactTime = 0;
                    return HudHitApproach.Hit;
                }
                break;
            }
        }
        // impactTime is 0 when there is no hit.
        impactTime = bestImpactTime ?? 0;
        return bestImpactTime.HasValue ? HudHitApproach.Hit :
               sawGentleSupport ? HudHitApproach.GentleSupport : HudHitApproach.Miss;
    }
    /// <summary>
    /// The returned collections are the class's own fields, which are cleared at the start of the
    /// next call.
    /// </summary>
    public (
        IReadOnlyDictionary<StructureKey, List<HudNearbyCollider>> Colliders,
        IReadOnlyDictionary<StructureKey, HudStructureVelocity> Velocities,
        IReadOnlySet<StructureKey> HitWarnings) ReadNearbyHudStructures(
        bool showVelocity, bool showNormal, bool showHitWarning,
        float hitWarningPullForce, bool observeHeld = false,
        double heldRetainSeconds = -1, bool collect = true)
    {
        hudNearby.Clear();
        hudVelocities.Clear();
        // Touching keys get no warning, and a warning is added only when a context can be built.
        void CheckHitWarning(StructureKey key, Il2CppStructure structure, Collider collider)
        {
            if (!showHitWarning || hudTouchingKeys.Contains(key))
                return;
            if (EnsureHudWarningContext() is { } context)
                AddHudHitWarning(key, structure, collider, context);
        }
        // With collection off, the warnings are reset, the mesh and shape caches are cleared, and
        // the nearby and velocity maps are returned empty.
        if (!collect)
        {
            ResetHudHitWarnings(false, observeHeld || ObserveModifierSteps);
            hudMeshes.Clear();
            hudShapes.Clear();
            return (hudNearby, hudVelocities, hudHitWarnings);
        }
        Vector3 playerCenter = body.worldCenterOfMass;
        bool computeVelocity = showVelocity || showNormal;
        Vector3 playerVelocity = computeVelocity ? body.linearVelocity : Vector3.zero;
        CapsuleCollider playerCapsule = showNormal ?
            controller.PlayerPhysics.pillBodyCollider : null;
        HudBodyFrame playerFrame = new(
            FlightContactPatches.Vector(FlightRuntime.ToVec3(playerCenter)),
            System.Numerics.Quaternion.Identity);
        ResetHudHitWarnings(showHitWarning, showHitWarning || observeHeld || ObserveModifierSteps);
        hudWarningPlayerCenter = playerCenter;
        hudWarningPull = hitWarningPullForce;
        // When the overlap query has failed, this loop is skipped. Tracked structures are then
        // scanned within HudRangeMetres (2.5 m) instead.
        int count = hudOverlapFailed ? 0 : QueryHudColliders(playerCenter);
        for (int index = 0; index < count; index++)
        {
            Collider collider = hudOverlap[index];
            if (!ColliderActive(collider))
                continue;
            Il2CppStructure structure = FindHudStructure(collider);
            if (structure == null || !structure.gameObject.activeInHierarchy ||
                returned.Contains(structure.GetInstanceID()) || IsCaged(structure))
                continue;
            StructureKey key = KeyFor(structure);
            // The warning is checked before the baked-outline filter below, so such colliders can
            // still raise warnings.
            CheckHitWarning(key, structure, collider);
            Collider visual = structure.Collider;
            // When the overlapping collider is not the structure's main mesh collider and that
            // mesh has a baked outline, this collider gets no outline or velocity.
            if (visual != null && collider != visual &&
                visual.TryCast<MeshCollider>() is { } mesh && mesh.sharedMesh != null &&
                FlightBakedWireframes.HasBakedOutline(mesh.sharedMesh.name))
                continue;
            AddHudOutline(key, collider, playerFrame);
            if (computeVelocity)
                AddHudVelocity(key, structure, playerCenter, playerVelocity,
                    collider, playerCapsule);
        }
        if (hudOverlapFailed)
        {
            foreach (Tracked entry in tracked.Values)
            {
                if (entry.CombatOnly || !IsActive(entry) ||
                    returned.Contains(entry.Structure.GetInstanceID()) || IsCaged(entry.Structure))
                    continue;
                Collider collider = entry.Structure.Collider;
                if (!ColliderActive(collider) ||
                    (collider.ClosestPoint(playerCenter) - playerCenter).sqrMagnitude > HudRangeMetres * HudRangeMetres)
                    continue;
                AddHudOutline(entry.Key, collider, playerFrame);
                CheckHitWarning(entry.Key, entry.Structure, collider);
                if (computeVelocity)
                    AddHudVelocity(entry.Key, entry.Structure, playerCenter, playerVelocity,
                        collider, playerCapsule);
            }
        }
        // Keeps recently held structures that the overlap did not find. These add outlines and
        // velocities but no hit warning.
        if (heldRetainSeconds >= 0)
        {
            double elapsedSeconds = session.ElapsedSeconds;
            foreach (Tracked entry in tracked.Values)
            {
                if (entry.CombatOnly || !IsActive(entry) ||
                    hudNearby.ContainsKey(entry.Key) ||
                    returned.Contains(entry.Structure.GetInstanceID()) ||
                    IsCaged(entry.Structure) ||
                    !FighterFlightPath.HeldRecently(
                        elapsedSeconds, entry.HeldObservedSeconds, heldRetainSeconds))
                    continue;
                Collider collider = entry.Structure.Collider;
                if (!ColliderActive(collider))
                    continue;
                AddHudOutline(entry.Key, collider, playerFrame);
                if (computeVelocity)
                    AddHudVelocity(entry.Key, entry.Structure, playerCenter, playerVelocity,
                        collider, playerCapsule);
            }
        }
        if (computeVelocity)
        {
            foreach (ActiveContact contact in contacts.Values)
            {
                if (contact.Last.Structure is not { } structureKey ||
                    !tracked.TryGetValue(structureKey, out Tracked entry) ||
                    !IsActive(entry))
                    continue;
                AddHudVelocity(structureKey, entry.Structure, playerCenter, playerVelocity,
                    contact.OtherCollider, playerCapsule);
                if (showNormal &&
                    hudVelocities.TryGetValue(structureKey, out HudStructureVelocity velocity))
                {
                    // An entry whose gap is null already holds a contact-based normal and is left
                    // unchanged.
                    if (velocity.Normal is { EstimateGapSquared: null })
                        continue;
                    // Uses the point with the least separation. The null gap stored below stops
                    // later gap estimates in AddHudVelocity from replacing it.
                    var point = contact.Last.Points.MinBy(point => point.Separation);
                    if (point is null)
                        continue;
                    Vec3 normal = point.NormalTowardPlayer;
                    if (ProjectHudSpeed(velocity.RelativeVelocity,
                        new Vector3(normal.X, normal.Y, normal.Z)) is { } normalSpeed)
                    {
                        hudVelocities[structureKey] = velocity with
                        {
                            Normal = new(normalSpeed, null)
                        };
                    }
                }
            }
        }
        // Drops cached meshes and shapes whose structure key is not in this call's nearby set.
        foreach (var key in hudMeshes.Keys)
        {
            if (!hudNearby.ContainsKey(key.Key))
                hudMeshes.Remove(key);
        }
        foreach (var key in hudShapes.Keys)
        {
            if (!hudNearby.ContainsKey(key.Key))
                hudShapes.Remove(key);
        }
        return (hudNearby, hudVelocities, hudHitWarnings);
    }
    /// <summary>
    /// The first call for a key in a pass records the scaled position offset and the relative
    /// velocity. Later calls only refine the normal speed, keeping the smallest gap found across
    /// that structure's colliders. For example, a stored gap² of 0.04 is replaced by 0.01 but not
    /// by 0.09.
    /// </summary>
    private void AddHudVelocity(
        StructureKey key,
        Il2CppStructure structure,
        Vector3 playerCenter,
        Vector3 playerVelocity,
        Collider collider,
        Collider capsule)
    {
        if (destroyedHudKeys.Contains(key))
            return;
        if (!hudVelocities.TryGetValue(key, out HudStructureVelocity velocity))
        {
            Rigidbody rigidbody = structure.Rigidbody;
            if (rigidbody == null)
                return;
            // A 2 m offset becomes 0.17 after scaling.
            Vector3 offset = (rigidbody.worldCenterOfMass - playerCenter) * 0.085f;
            Vector3 relative = rigidbody.linearVelocity - playerVelocity;
            // Non-finite readings leave the key without a velocity entry.
            if (!float.IsFinite(offset.sqrMagnitude) ||
                !float.IsFinite(relative.sqrMagnitude))
                return;
            hudVelocities[key] = velocity = new(offset, relative, null);
        }
        if (ColliderActive(capsule) && ColliderActive(collider) &&
            velocity.Normal is not { EstimateGapSquared: null })
        {
            try
            {
                var (structureSurface, capsuleSurface) =
                    ClosestHudSurfaces(collider, capsule);
                Vector3 normal = capsuleSurface - structureSurface;
                float gapSquared = normal.sqrMagnitude;
                // With no stored estimate the gap is treated as infinite, so the first finite gap
                // is always taken.
                if ((velocity.Normal?.EstimateGapSquared ?? float.PositiveInfinity) > gapSquared)
                {
                    float? normalSpeed = ProjectHudSpeed(velocity.RelativeVelocity, normal);
                    if (normalSpeed.HasValue)
                        hudVelocities[key] = velocity with
                        {
                            Normal = new(normalSpeed.Value, gapSquared)
                        };
                }
            }
            catch (Exception error)
            {
                // Failures are reported and swallowed, leaving the existing entry as it was.
                ReportFailure("hud_normal_speed_estimate", error);
            }
        }
    }
    /// <summary>
    /// Approximates the nearest pair of points by alternating closest-point queries. It starts from
    /// the capsule's bounds center and goes structure → capsule → structure → capsule, returning
    /// the last two points.
    /// </summary>
    private static (Vector3 StructureSurface, Vector3 CapsuleSurface) ClosestHudSurfaces(
        Collider structure, Collider capsule)
    {
        Vector3 nearCapsuleCenter = structure.ClosestPoint(capsule.bounds.center);
        Vector3 structurePoint = structure.ClosestPoint(capsule.ClosestPoint(nearCapsuleCenter));
        return (structurePoint, capsule.ClosestPoint(structurePoint));
    }
    /// <summary>
    /// Signed speed along the normal. For example, velocity (0, -3, 0) and normal (0, 0.5, 0) give
    /// -3. Returns null for a near-zero or non-finite normal, or a non-finite result.
    /// </summary>
    private static float? ProjectHudSpeed(Vector3 velocity, Vector3 normal)
    {
        float magnitude = normal.magnitude;
        if (!float.IsFinite(magnitude) || magnitude <= 0.0001f)
            return null;
        float value = Vector3.Dot(velocity, normal / magnitude);
        return float.IsFinite(value) ? value : null;
    }
    /// <summary>
    /// Reads the body capsule first and returns it if it has a normal speed. Otherwise it returns
    /// the foot contact, falling back to the body result when the foot gives nothing.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PlayerBreakContact.cs
    private HudPlayerBreakContact ReadHudBreakEstimate(Tracked entry, CombatMeasurement combat)
    {
        var player = controller.PlayerPhysics;
        Collider structureCollider = entry.Structure.Collider;
        if (!ColliderActive(structureCollider))
            return null;
        HudPlayerBreakContact contact = ReadHudPart(player.pillBodyCollider, structureCollider);
        if (contact?.NormalMetersPerSecond is not null)
            return contact;
        HudPlayerBreakContact footContact = ReadHudPart(player.FootCollider, structureCollider);
        return footContact ?? contact;
        HudPlayerBreakContact ReadHudPart(Collider playerCollider, Collider structure)
        {
        if (!ColliderActive(playerCollider))
            return null;
        var sample = FlightCollisionSample.Read(
            playerCollider, new PlayerFrame(FlightRuntime.ToVec3(body.worldCenterOfMass),
            FlightRuntime.ToQuat(body.rotation)),
            entry.Structure, tracked.Keys);
        if (sample is null)
            return null;
        // The contact point with the least separation is treated as the deepest.
        ContactGeometry contact = sample.Points.MinBy(point => point.Separation);
        if (contact is null)
            return null;
        Vec3 surfaceSeparation = contact.StructurePoint - contact.PlayerPoint;
        // When the separation vector points against the normal and any component exceeds Slop, the
        // result carries no speed and an infinite incursion.
        bool intersecting = surfaceSeparation.Dot(contact.Normal) < 0;
        if (intersecting && surfaceSeparation.LargestAbsolute > FlightHitWarningSweep.Slop)
            return new(null, true, float.PositiveInfinity, null);
        // Incursion is never below Slop; the depth counts only while intersecting.
        float? currentIncursion = Math.Max(FlightHitWarningSweep.Slop,
            intersecting ? contact.Depth : 0);
        if (!sample.IsStructureSide || !sample.StructureVelocity.HasValue)
        {
            // Falls back to dead reckoning minus the structure velocity (zero when absent) only
            // when a normal toward the player exists.
            var relative = sample.RelativeVelocity ??
                (contact.NormalTowardPlayer is null ? null :
                DesktopFlightCalculator.CombinedDeadReckoningVelocity(
                    controller, entry.Structure) -
                (sample.StructureVelocity ?? Vec3.Zero));
            float? bodyNormalSpeed = relative is null || contact.NormalTowardPlayer is null ?
                null : -relative.Dot(contact.NormalTowardPlayer);
            // A null speed makes the comparison false, so the flag is false when no speed could be
            // measured.
            return new(bodyNormalSpeed > 0 ? bodyNormalSpeed : null,
                bodyNormalSpeed <= 0, currentIncursion);
        }
        Vec3 relativeVelocity = sample.RelativeVelocity ??
            (sample.PlayerVelocity - sample.StructureVelocity.Value);
        // Here a negative dot product counts as approach speed, and it is scaled by the
        // measurement's Scale.
        float normalSpeed = -relativeVelocity.Dot(contact.NormalTowardPlayer) * combat.Scale;
        return new(normalSpeed > 0 ? normalSpeed : null,
            normalSpeed <= 0, currentIncursion);
        }
    }
#endif
}
