using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Players;
using UnityEngine;

namespace RumbleFlightTrainer;

internal sealed partial class StructureTelemetry : IDisposable
{
    /// <summary>
    /// Steps along the planned path every 0.05 s and returns the first time the structure
    /// penetrates a player hitbox shifted by the planned player displacement. Returns null when the
    /// structure is ineligible or no hit passes the filters.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.HitPrediction.cs
    public float? FindPredictedImpact(HudHeldStructure item, PathOutputs outputs, int index, float seconds)
    {
        if (item.Source == null || EnsureHudWarningContext() is not HudHitWarningContext context)
            return null;
        var structure = item.Source;
        var body = structure.Rigidbody;
        var collider = structure.Collider;
        if (body == null || collider == null || !ColliderActive(collider) ||
            (context.CollisionMask & (1 << collider.gameObject.layer)) == 0 || structure.PhysicsFrozen ||
            structure.Indistructable || structure.IsInPool || destroyedHudKeys.Contains(item.Key))
            return null;
        var positions = outputs.Structures[index];
        var rotations = outputs.Rotations[index];
        var playerPositions = outputs.Player;
        var samples = positions.Length;
        // Math.Max only prevents dividing by zero; fewer than two samples is rejected on the next
        // line. For example, 11 samples over 2 s gives an interval of 0.2 s.
        var interval = seconds / Math.Max(1, samples - 1);
        if (samples < 2 || interval <= 0f) return null;
        var bounds = collider.bounds;
        var originalPosition = collider.transform.position;
        var originalRotation = collider.transform.rotation;
        var centerOfMass = body.worldCenterOfMass;
        var inverseRotation = Quaternion.Inverse(body.rotation);
        // Reach bounds every point of the collider around the center of mass under any rotation:
        // the bounds radius plus the offset of the bounds center from the center of mass. It
        // rejects far hitboxes cheaply before ComputePenetration runs.
        var reach = bounds.extents.magnitude + (bounds.center - centerOfMass).magnitude;
        const float step = 0.05f;
        // The small tolerance keeps the final step at exactly seconds, which float accumulation of
        // 0.05 could otherwise overshoot.
        for (var sample = 0f; sample <= seconds + 0.0001f; sample += step)
        {
            var progress = sample / interval;
            // Clamping to the last segment keeps lower + 1 in range at the end of the path. For
            // example, with 5 samples and progress 4.0, lower is 3 and local is 1.
            var lower = Math.Min(samples - 2, (int)progress);
            var local = Math.Min(1f, progress - lower);
            var displacement = UnityVector(System.Numerics.Vector3.Lerp(positions[lower], positions[lower + 1], local));
            var start = rotations[lower];
            var end = rotations[lower + 1];
            var interpolated = System.Numerics.Quaternion.Slerp(start, end, local);
            var rotation = new Quaternion(interpolated.X, interpolated.Y, interpolated.Z, interpolated.W);
            // Velocity is the finite difference of the current segment, so it is constant across
            // that segment and is not interpolated.
            var velocity = UnityVector((positions[lower + 1] - positions[lower]) / interval);
            var playerDisplacement = UnityVector(System.Numerics.Vector3.Lerp(playerPositions[lower], playerPositions[lower + 1], local));
            var playerVelocity = UnityVector((playerPositions[lower + 1] - playerPositions[lower]) / interval);
            var relativeVelocity = velocity - playerVelocity;
            var attachedAt = centerOfMass + displacement;
            // This is the rotation change from the body's current pose to the planned one. It is
            // applied around the center of mass, so path positions are treated as displacements of
            // the center of mass from where it is now.
            var attachedRotation = rotation * inverseRotation;
            var attachedPosition = attachedAt + attachedRotation * (originalPosition - centerOfMass);
            var attachedOrientation = attachedRotation * originalRotation;
            foreach (var hitbox in hudHitboxes)
            {
                var intendedHitbox = new Bounds(hitbox.Bounds.center + playerDisplacement, hitbox.Bounds.size);
                // At sample zero, a contact whose relative velocity is separating or tangential is
                // skipped, so a structure already resting against the player is not reported as an
                // impact.
                if (intendedHitbox.SqrDistance(attachedAt) > reach * reach ||
                    !Physics.ComputePenetration(hitbox.Collider, hitbox.Position + playerDisplacement, hitbox.Rotation,
                        collider, attachedPosition, attachedOrientation, out var normal, out _) ||
                    sample == 0f && Vector3.Dot(relativeVelocity, normal) <= 0f ||
                    FlightHitWarningSweep.IsGentleSupport(Numerics(normal), Numerics(relativeVelocity)) ||
                    !PassesHudHitScore(structure, context, velocity, PredictedVrVelocity(context, playerPositions, seconds, sample)))
                    continue;
                return sample;
            }
        }
        return null;
    }
#endif

    /// <summary>
    /// The tier is base plus state tier, plus the first speed tier whose range holds the speed.
    /// Speeds outside every range fall to the last tier, and zero or negative speed adds no speed
    /// tier.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.HitPrediction.cs
    private static int ReadHudImpactTier(Structure structure, float speed)
    {
        var tiers = structure.speedTiers;
        if (tiers == null || tiers.Length == 0) return structure.GetTotalTier();
        var bonus = structure.BaseStructureTier + structure.GetStateTier();
        if (speed <= 0f) return bonus;
        for (var i = 0; i < tiers.Length; i++)
        {
            var range = tiers[i].VelocityRange;
            if ((speed >= range.x && speed <= range.y) || i == tiers.Length - 1) return bonus + tiers[i].Tier;
        }
        return structure.GetTotalTier();
    }
#endif

    private static Vector3 ReadHudGravity(Rigidbody rigidbody, bool grounded)
    {
        return grounded || !rigidbody.useGravity || rigidbody.isKinematic ? Vector3.zero : Physics.gravity;
    }

    private static System.Numerics.Vector3 Numerics(Vector3 value) => new(value.x, value.y, value.z);
    private static System.Numerics.Vector3 Numerics(Vec3 value) => FlightContactPatches.Vector(value);
    private static Vector3 UnityVector(System.Numerics.Vector3 value) => new(value.X, value.Y, value.Z);

    /// <summary>
    /// Hitboxes stay fixed while the structure follows motion. Returns Hit with the earliest time,
    /// GentleSupport when some hitbox only saw gentle contact, or Miss. impactTime is 0 unless
    /// there is a hit.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.HitPrediction.cs
    private HudHitApproach ProjectHudHitApproach(Collider collider, Bounds bounds, Vector3 position,
        Quaternion rotation, Vector3 centerOfMass, Vector3 angularVelocity, HitWarningMotion motion,
        float horizon, out float impactTime)
    {
        var supported = false;
        float? earliest = null;
        foreach (var hitbox in hudHitboxes)
        {
            var intended = bounds.center - hitbox.Bounds.center;
            var expansion = bounds.extents + hitbox.Bounds.extents;
            if (!motion.TryOverlapWindow(Numerics(intended), Numerics(expansion), horizon, out var start, out var end))
                continue;
            // A window that starts at or after the current earliest hit cannot produce an earlier
            // one.
            if (earliest is { } best && start >= best) continue;
            var count = motion.SampleCount(start, end);
            var wasSupported = false;
            for (var index = 0; index <= count; index++)
            {
                var sample = Mathf.Lerp(start, end, index / (float)count);
                if (earliest is { } closer && sample >= closer) break;
                var displacement = UnityVector(motion.Displacement(sample));
                var quaternion = motion.RotationAt(sample);
                var relativeRotation = new Quaternion(quaternion.X, quaternion.Y, quaternion.Z, quaternion.W);
                var attachedAt = centerOfMass + displacement;
                var attachedPosition = attachedAt + relativeRotation * (position - centerOfMass);
                if (!Physics.ComputePenetration(hitbox.Collider, hitbox.Position, hitbox.Rotation, collider,
                        attachedPosition, relativeRotation * rotation, out var normal, out _))
                {
                    wasSupported = false;
                    continue;
                }
                wasSupported |= sample == 0f;
                var velocity = UnityVector(motion.VelocityAt(sample));
                if (wasSupported || normal.y >= 0.65f)
                {
                    if (angularVelocity.sqrMagnitude > 0f)
                    {
                        // The pill center is moved into the collider's current pose so
                        // ClosestPoint can be used. The contact offset is then rotated back to the
                        // sampled pose before the spin velocity omega × r is added.
                        var pillBounds = hitbox.Bounds;
                        var pillCenter = centerOfMass + Quaternion.Inverse(relativeRotation) *
                            (pillBounds.center - attachedAt);
                        var contactPoint = relativeRotation * (collider.ClosestPoint(pillCenter) - centerOfMass);
                        velocity += Vector3.Cross(angularVelocity, contactPoint);
                    }
                }
                // A supported contact that is not approaching keeps sampling while turning or
                // driving. Without drive, and with acceleration not pushing into the player, this
                // hitbox is abandoned without counting as support.
                if (wasSupported && Vector3.Dot(velocity, normal) <= 0f)
                {
                    if (motion.Turn.IsActive) continue;
                    if (!(motion.Drive.Duration == 0f && Vector3.Dot(UnityVector(motion.Acceleration), normal) <= 0f))
                        continue;
                    break;
                }
                if (!FlightHitWarningSweep.IsGentleSupport(Numerics(normal), Numerics(velocity)))
                {
                    earliest = sample;
                    if (sample == 0f)
                    {
                        impactTime = 0f;
                        return HudHitApproach.Hit;
                    }
                    break;
                }
                supported = true;
                break;
            }
        }
        impactTime = earliest ?? 0f;
        return earliest.HasValue
            ? HudHitApproach.Hit
            : supported ? HudHitApproach.GentleSupport : HudHitApproach.Miss;
    }
#endif

    /// <summary>
    /// The returned collections are instance fields that are cleared at the start of the next call,
    /// so callers must not keep them across calls.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.HitPrediction.cs
    public (IReadOnlyDictionary<StructureKey, List<HudNearbyCollider>> Structures,
        IReadOnlyDictionary<StructureKey, HudStructureVelocity> Velocities,
        IReadOnlySet<StructureKey> HitWarnings) ReadNearbyHudStructures(
        bool showVelocity, bool showNormal, bool showHitWarning, float hitWarningPullForce, bool observeHeld = false,
        double heldRetainSeconds = -1.0)
    {
        void CheckHitWarning(StructureKey key, Structure structure, Collider collider)
        {
            if (!showHitWarning || hudTouchingKeys.Contains(key)) return;
            if (EnsureHudWarningContext() is HudHitWarningContext context)
                AddHudHitWarning(key, structure, collider, context);
        }

        hudNearby.Clear();
        hudVelocities.Clear();
        var playerCenter = body.worldCenterOfMass;
        var motionTelemetry = showVelocity || showNormal;
        var playerVelocity = motionTelemetry ? body.linearVelocity : Vector3.zero;
        var capsule = showNormal ? controller.PlayerPhysics.pillBodyCollider : null;
        var frame = new HudBodyFrame(FlightContactPatches.Vector(FlightRuntime.ToVec3(playerCenter)),
            System.Numerics.Quaternion.Identity);
        ResetHudHitWarnings(showHitWarning, showHitWarning | observeHeld);
        hudWarningPlayerCenter = playerCenter;
        hudWarningPull = hitWarningPullForce;
        // After a failed query, this returns zero and the tracked-structure loop below stands in
        // for the physics query.
        var count = hudOverlapFailed ? 0 : QueryHudColliders(playerCenter);
        for (var index = 0; index < count; index++)
        {
            var collider = hudOverlap![index];
            if (!ColliderActive(collider)) continue;
            var structure = FindStructure(collider);
            if (structure == null || !structure.gameObject.activeInHierarchy || returned.Contains(structure.GetInstanceID()) ||
                IsCaged(structure)) continue;
            var key = KeyFor(structure);
            // The hit warning is checked before the outline skip below, so structures drawn with a
            // baked outline still warn.
            CheckHitWarning(key, structure, collider);
            var nativeCollider = structure.Collider;
            // Extra colliders of a structure are not outlined when the structure's own mesh
            // collider has a baked outline.
            if (nativeCollider != null && collider != nativeCollider &&
                nativeCollider.TryCast<MeshCollider>() is { } nativeMesh &&
                nativeMesh.sharedMesh is { } nativeMeshAsset &&
                FlightBakedWireframes.HasBakedOutline(nativeMeshAsset.name)) continue;
            AddHudOutline(key, collider, frame);
            if (motionTelemetry) AddHudVelocity(key, structure, playerCenter, playerVelocity, collider, capsule);
        }
        if (hudOverlapFailed)
        {
            foreach (var entry in tracked.Values)
            {
                if (entry.CombatOnly || !IsActive(entry) || returned.Contains(entry.Structure.GetInstanceID()) ||
                    IsCaged(entry.Structure)) continue;
                var collider = entry.Structure.Collider;
                if (!ColliderActive(collider) || (collider.ClosestPoint(playerCenter) - playerCenter).sqrMagnitude > HudRangeMetres * HudRangeMetres)
                    continue;
                AddHudOutline(entry.Key, collider, frame);
                CheckHitWarning(entry.Key, entry.Structure, collider);
                if (motionTelemetry) AddHudVelocity(entry.Key, entry.Structure, playerCenter, playerVelocity, collider, capsule);
            }
        }
        // A negative retain time disables keeping recently held structures. Those already listed
        // are skipped so no key is outlined twice, and retained ones get no hit warning.
        if (heldRetainSeconds >= 0.0)
        {
            var now = session.ElapsedSeconds;
            foreach (var entry in tracked.Values)
            {
                if (entry.CombatOnly || !IsActive(entry) || hudNearby.ContainsKey(entry.Key) ||
                    returned.Contains(entry.Structure.GetInstanceID()) || IsCaged(entry.Structure) ||
                    !FighterFlightPath.HeldRecently(now, entry.HeldObservedSeconds, heldRetainSeconds))
                    continue;
                var collider = entry.Structure.Collider;
                if (!ColliderActive(collider)) continue;
                AddHudOutline(entry.Key, collider, frame);
                if (motionTelemetry)
                    AddHudVelocity(entry.Key, entry.Structure, playerCenter, playerVelocity, collider, capsule);
            }
        }
        if (motionTelemetry)
            foreach (var contact in contacts.Values)
            {
                if (contact.Last.Structure is not StructureKey key ||
                    !tracked.TryGetValue(key, out var entry) || !IsActive(entry)) continue;
                AddHudVelocity(key, entry.Structure, playerCenter, playerVelocity, contact.OtherCollider, capsule);
                // A contact point normal replaces only an estimated normal. Estimated normals
                // carry a gap, and the point with the smallest separation is used.
                if (showNormal && hudVelocities.TryGetValue(key, out var velocity) &&
                    velocity.Normal is not { EstimateGapSquared: null } &&
                    contact.Last.Points.MinBy(point => point.Separation) is { } point &&
                    ProjectHudSpeed(velocity.RelativeVelocity,
                        new Vector3(point.NormalTowardPlayer.X, point.NormalTowardPlayer.Y,
                            point.NormalTowardPlayer.Z)) is { } normalTowardPlayer)
                {
                    hudVelocities[key] = velocity with { Normal = new HudNormalSpeed(normalTowardPlayer) };
                }
            }
        // ToArray allows removing entries while iterating. Cached meshes for structures that left
        // the nearby set are dropped.
        foreach (var key in hudMeshes.Keys.ToArray())
            if (!hudNearby.ContainsKey(key.Key)) hudMeshes.Remove(key);
        return (hudNearby, hudVelocities, hudHitWarnings);
    }
#endif

    /// <summary>
    /// The first call for a key in a frame records offset and relative velocity. Later calls only
    /// refine the normal speed.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.HitPrediction.cs
    private void AddHudVelocity(StructureKey key, Structure structure, Vector3 playerCenter, Vector3 playerVelocity,
        Collider collider, Collider? capsule)
    {
        if (destroyedHudKeys.Contains(key)) return;
        if (!hudVelocities.TryGetValue(key, out var velocity))
        {
            var data = structure.Rigidbody;
            if (data == null) return;
            var offset = (data.worldCenterOfMass - playerCenter) * 0.085f;
            var relative = data.linearVelocity - playerVelocity;
            if (!float.IsFinite(offset.sqrMagnitude) || !float.IsFinite(relative.sqrMagnitude)) return;
            velocity = new HudStructureVelocity(offset, relative);
            hudVelocities[key] = velocity;
        }
        // A normal with no gap came from contact points and is never overwritten by a surface
        // estimate.
        if (capsule == null || !ColliderActive(capsule) || !ColliderActive(collider) ||
            velocity.Normal is { EstimateGapSquared: null }) return;
        try
        {
            var (structurePoint, capsulePoint) = ClosestHudSurfaces(collider, capsule);
            var gap = capsulePoint - structurePoint;
            var squaredGap = gap.sqrMagnitude;
            // The closest collider wins. For example, a stored gap² of 0.04 is kept against a new
            // 0.09.
            if ((velocity.Normal?.EstimateGapSquared ?? float.PositiveInfinity) <= squaredGap) return;
            var speed = ProjectHudSpeed(velocity.RelativeVelocity, gap);
            if (speed is { } normalSpeed)
                hudVelocities[key] = velocity with { Normal = new HudNormalSpeed(normalSpeed, squaredGap) };
        }
        catch (Exception exception) { ReportFailure("hud_normal_speed_estimate", exception); }
    }
#endif

    /// <summary>
    /// Alternates ClosestPoint between the two colliders, starting from the capsule bounds center.
    /// The pair is approximate, and overlapping colliders can give a zero gap.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.HitPrediction.cs
    private static (Vector3 Structure, Vector3 Capsule) ClosestHudSurfaces(Collider structure, Collider capsule)
    {
        var capsulePoint = structure.ClosestPoint(capsule.bounds.center);
        var structurePoint = structure.ClosestPoint(capsule.ClosestPoint(capsulePoint));
        return (structurePoint, capsule.ClosestPoint(structurePoint));
    }
#endif

    /// <summary>
    /// Returns the signed speed along the normal. For example, velocity (0,-3,0) on normal (0,-2,0)
    /// gives 3. Returns null for near-zero or non-finite input.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.HitPrediction.cs
    private static float? ProjectHudSpeed(Vector3 velocity, Vector3 normal)
    {
        var length = normal.magnitude;
        if (!float.IsFinite(length) || length <= 0.0001f) return null;
        var speed = Vector3.Dot(velocity, normal / length);
        return float.IsFinite(speed) ? speed : null;
    }
#endif

    private HudPlayerBreakContact? ReadHudBreakEstimate(Tracked entry, CombatMeasurement combat)
    {
        var physics = controller.PlayerPhysics;
        var structureCollider = entry.Structure.Collider;
        if (!ColliderActive(structureCollider)) return null;

        // A pill result with a normal speed wins. Otherwise the foot result is used, falling back
        // to the pill result without speed.
        var pill = ReadBreakContact(physics.pillBodyCollider, structureCollider, ref entry, combat);
        if (pill?.NormalMetersPerSecond != null) return pill;
        return ReadBreakContact(physics.FootCollider, structureCollider, ref entry, combat) ?? pill;
    }

#if REPEATED_COPY // built from StructureTelemetry.BreakAndOutlines.cs
    private HudPlayerBreakContact? ReadHudBreakEstimate(StructureKey key, CombatMeasurement combat,
        Collider hitbox, Collider structure, HudPlayerCollider player)
    {
        var (structurePoint, playerPoint) = ClosestHudSurfaces(structure, hitbox);
        var gap = playerPoint - structurePoint;
        // 0.0625 is 0.25². The negated form also rejects a NaN gap.
        if (!(gap.sqrMagnitude <= 0.0625f)) return null;
        var frame = new HudBodyFrame(FlightContactPatches.Vector(FlightRuntime.ToVec3(body.worldCenterOfMass)),
            FlightContactPatches.Yaw(FlightRuntime.ToQuat(body.rotation)) ?? System.Numerics.Quaternion.Identity);
        var placement = ReadHudOutlinePlacement(key, structure, frame) with { Player = player };
        var contactPoint = FlightContactPatches.Vector(playerPoint);
        var pointOnPlayer = player.PointOnSurface(contactPoint) ?? contactPoint;
        var structureCenter = placement.Box?.Center ?? placement.Mesh?.Center ??
            FlightContactPatches.Vector(FlightRuntime.ToVec3(structure.bounds.center));
        var hitboxBody = hitbox.attachedRigidbody;
        // A fixed-body velocity is used only when it was recorded in the current segment and
        // physics tick.
        var fixedBody = hitboxBody != null && fixedBodies.TryGetValue(hitboxBody.GetInstanceID(), out var motion) &&
                        motion.Body.Segment == session.Segment && motion.Body.Tick == session.LastPhysicsTick
            ? motion.Body.Body.LinearVelocityWorld
            : null as Vec3?;
        var playerLinearVelocity = hitboxBody == body
            ? combat.PlayerPhysicsBody?.Positional ?? fixedBody
            : fixedBody;
        var playerVelocity = playerLinearVelocity ?? FlightRuntime.ToVec3(
            hitboxBody == null ? body.linearVelocity : hitboxBody.linearVelocity);
        var structureVelocity = FlightContactPatches.Vector(combat.FirstStructure.Positional);
        var relativeVelocity = structureVelocity - FlightContactPatches.Vector(playerVelocity);
        var normal = EstimateBreakNormal(hitbox, structure, playerPoint, gap).normalized;
        var normalSpeed = ProjectHudSpeed(new Vector3(
            relativeVelocity.X, relativeVelocity.Y, relativeVelocity.Z), normal);
        var contact = new HudContactPatch(Array.Empty<ContactGeometry>(), null, null, pointOnPlayer);
        return new HudPlayerBreakContact(placement, contact, structureCenter,
            FlightContactPatches.IsFinite(relativeVelocity) ? relativeVelocity : null, normalSpeed,
            GapEstimated: true, NormalExact: true, hitbox.GetInstanceID(),
            normalSpeed.HasValue ? FlightContactPatches.Vector(FlightRuntime.ToVec3(normal)) : null);
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.BreakAndOutlines.cs
    private Vector3 EstimateBreakNormal(Collider hitbox, Collider structure,
        Vector3 playerPoint, Vector3 gap)
    {
        var distance = gap.magnitude;
        if (distance > 0.0001f)
        {
            try
            {
                // The ray runs from the player point toward the structure, with 0.01 of slack to
                // reach the surface. Its normal is accepted only when it faces the player side.
                if (structure.Raycast(new Ray(playerPoint, -gap / distance), out var hit, distance + 0.01f) &&
                    Vector3.Dot(hit.normal, gap) > 0f) return hit.normal;
            }
            catch (Exception exception) { ReportFailure("hud_break_surface_normal", exception); }
            // The gap is returned unnormalized; the caller normalizes it.
            return gap;
        }
        try
        {
            var playerTransform = hitbox.transform;
            var structureTransform = structure.transform;
            if (Physics.ComputePenetration(hitbox, playerTransform.position, playerTransform.rotation,
                    structure, structureTransform.position, structureTransform.rotation, out var normal, out _))
                return normal;
        }
        catch (Exception exception) { ReportFailure("hud_break_overlap_normal", exception); }
        // A zero normal makes ProjectHudSpeed return null.
        return Vector3.zero;
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.BreakAndOutlines.cs
    public HudNearbyCollider? ReadHudPlayerReference()
    {
        var collider = controller.PlayerPhysics.pillBodyCollider;
        if (collider == null || ReadHudPlayerCollider(collider) is not { } player) return null;
        var frame = new HudBodyFrame(FlightContactPatches.Vector(FlightRuntime.ToVec3(body.worldCenterOfMass)),
            System.Numerics.Quaternion.Identity);
        return new HudNearbyCollider(collider.GetInstanceID(),
            new HudContactPlacement(frame, player, null, null));
    }
#endif

    private HudPlayerCollider? ReadHudPlayerCollider(Collider collider)
    {
        if (collider == null || !ColliderActive(collider)) return null;
        var frame = HudColliderFrame.From(Frame(ColliderPhysicsFrame(collider, collider.attachedRigidbody)));
        return HudPlayerCollider.Build(ReadShape(collider), frame);
    }

#if REPEATED_COPY // built from StructureTelemetry.BreakAndOutlines.cs
    private int QueryHudColliders(Vector3 center)
    {
        try
        {
            hudOverlap ??= new Il2CppReferenceArray<Collider>(32L);
            while (true)
            {
                var count = Physics.OverlapSphereNonAlloc(center, HudRangeMetres, hudOverlap, -1,
                    QueryTriggerInteraction.Ignore);
                // A full buffer may have dropped results, so the query repeats with a buffer twice
                // the returned count.
                if (count < hudOverlap.Length) return count;
                hudOverlap = new Il2CppReferenceArray<Collider>((long)count * 2);
            }
        }
        catch (Exception exception)
        {
            hudOverlapFailed = true;
            ReportFailure("hud_proximity_query", exception);
            return 0;
        }
    }
#endif
}
