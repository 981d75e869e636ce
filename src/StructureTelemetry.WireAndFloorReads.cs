using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Players.Scaling;
using Il2CppBucketheadEntertainment.Plugins;
using MelonLoader;
using RumbleFlightTrainer;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Visual;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace RumbleFlightTrainer;

internal sealed partial class StructureTelemetry : IDisposable
{
    public PathFloor? ReadFloorAt(Vector3 origin)
    {
        var floor = ReadFloorHit(origin)?.Floor;
        // Logs only when floor availability flips, and at most 12 times, so a floor flickering
        // every frame cannot flood the log.
        if (floorAvailable != floor.HasValue && floorLogs < ElevationLogLimit)
        {
            floorAvailable = floor.HasValue;
            floorLogs++;
            logger.Msg(floor is { } value
                ? $"Predicted-path floor query found the floor at y {value.Height:0.00}."
                : "Predicted-path floor query found no floor.");
        }
        return floor;
    }

#if REPEATED_COPY // built from StructureTelemetry.HeldStructures.cs
    public (PathFloor Floor, string Name, int Layer)? ReadFloorHit(Vector3 origin)
    {
        try
        {
            // Casts 80 units straight down and ignores triggers, so trigger volumes are never
            // taken as floor.
            Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(origin, Vector3.down, 80f, ~0,
                QueryTriggerInteraction.Ignore);
            Collider ground = null;
            float distance = float.PositiveInfinity;
            float height = 0;
            foreach (RaycastHit hit in hits)
            {
                Collider collider = hit.collider;
                var attached = collider == null ? null : collider.attachedRigidbody;
                // Keeps only the nearest hit that is not a moving rigidbody, a tracked structure
                // or a collider named Hitbox; kinematic bodies still count as floor.
                if (collider == null || hit.distance >= distance ||
                    attached != null && !attached.isKinematic ||
                    FindStructure(collider) != null ||
                    collider.name.StartsWith("Hitbox", StringComparison.Ordinal))
                    continue;
                ground = collider;
                distance = hit.distance;
                height = hit.point.y;
            }
            // With no qualifying hit, or any exception below, the result is null rather than a
            // default floor.
            if (ground == null) return null;
            PathMaterial material = ReadMaterial(ground);
            return (new PathFloor(height, material), ground.name, ground.gameObject.layer);
        }
        catch { return null; }
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.HeldStructures.cs
    public static PathMaterial ReadMaterial(Collider collider)
    {
        try
        {
            PhysicsMaterial material = collider.sharedMaterial;
            // A collider with no shared material gets zero bounce, 0.6 dynamic and static
            // friction, and average combining.
            if (material == null) return new(0.0f, 0.6f, 0.6f,
                PathCombine.Average, PathCombine.Average);
            return new(material.bounciness,
                material.dynamicFriction, material.staticFriction,
                ToCombine(material.frictionCombine.ToString()),
                ToCombine(material.bounceCombine.ToString()));
        }
        catch { return PathMaterial.Fallback; }
    }
#endif

    /// <summary>
    /// Any combine mode name not listed here, including Average, maps to Average.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.HeldStructures.cs
    static PathCombine ToCombine(string name) => name switch
    {
        "Minimum" => PathCombine.Minimum,
        "Multiply" => PathCombine.Multiply,
        "Maximum" => PathCombine.Maximum,
        _ => PathCombine.Average,
    };
#endif

    PathMaterial ReadStructureMaterial(StructureKey key, Collider collider)
    {
        // Read and logged once per structure key; later material changes on the same collider are
        // not seen.
        if (!structureMaterials.TryGetValue(key, out PathMaterial material))
        {
            structureMaterials[key] = material = ReadMaterial(collider);
            logger.Msg($"Structure material for {collider.name}: bounce {material.Bounciness:0.00}, friction {material.DynamicFriction:0.00} " +
                $"dynamic and {material.StaticFriction:0.00} static ({material.FrictionCombine} friction, {material.BounceCombine} bounce).");
        }
        return material;
    }

    public IPathWorld PathWorld => pathWorld ??= new MapPathWorld(this);

    System.Numerics.Vector3[][] ReadWire(Tracked entry, Rigidbody rigidbody)
    {
        // The cache also holds null results, so a structure whose outline failed or came out empty
        // is not read again.
        if (heldWires.TryGetValue(entry.Key, out System.Numerics.Vector3[][] cached))
            return cached;

        System.Numerics.Vector3[][] wire = null;
        try
        {
            Collider collider = entry.Structure.Collider;
            if (collider != null)
            {
                Quaternion world = rigidbody.rotation;
                // The conjugate is the inverse only for a unit quaternion, which Unity rotations
                // are.
                System.Numerics.Quaternion inverse = new(
                    -world.x, -world.y, -world.z, world.w);
                System.Numerics.Vector3 center = Numerics(rigidbody.worldCenterOfMass);
                // Puts a world point relative to the center of mass and undoes the body rotation,
                // giving body-local outline points.
                System.Numerics.Vector3 Local(System.Numerics.Vector3 point) =>
                    System.Numerics.Vector3.Transform(point - center, inverse);
                HudContactPlacement placement = ReadHudOutlinePlacement(entry.Key, collider,
                    new HudBodyFrame(center, System.Numerics.Quaternion.Identity));
                List<System.Numerics.Vector3[]> lines = new();
                var mesh = placement.Mesh;
                if (mesh != null)
                {
                    if (mesh.Edges is { } edges)
                    {
                        var points = new List<System.Numerics.Vector3>(edges.Length * 2);
                        foreach (MeshEdge edge in edges)
                        {
                            var start = Local(Numerics(edge.Start));
                            var end = Local(Numerics(edge.End));
                            lines.Add(new[] { start, end });
                            points.Add(start);
                            points.Add(end);
                        }
                        string meshName = collider.TryCast<MeshCollider>()?.sharedMesh?.name
                            ?? entry.Name;
                        // Hulls are built only from mesh edges; section outlines and box fallbacks
                        // leave any existing hull entry unchanged.
                        heldHulls[entry.Key] = StructureHulls.Get(meshName,
                            Numerics(collider.transform.lossyScale), points);
                    }
                    else if (mesh.Sections is { } sections)
                        foreach (var section in sections)
                            lines.Add(section.Select(point => Local(Numerics(point))).ToArray());
                }
                else if (placement.Box is { } box)
                    foreach ((int a, int b) in FlightBoxPreview.Edges)
                        lines.Add(new[] {
                            Local(box.Corners[a]),
                            Local(box.Corners[b]) });
                if (lines.Count > 0) wire = lines.ToArray();
            }
        }
        catch (Exception exception) { ReportFailure("held_wireframe", exception); }
        // Stored even when null, so a failure here is reported once per key rather than every
        // frame.
        heldWires[entry.Key] = wire;
        return wire;
    }

#if REPEATED_COPY // built from StructureTelemetry.HeldStructures.cs
    public HitWarningMotion? ReadPlayerMotion()
    {
        if (body == null) return null;
        bool stationary = false;
        try
        {
            Vector2 walk = controller.PlayerMovement.CurrentRawWalkInput;
            // Stationary means raw walk input below 0.1 in length (0.01 squared); if the read
            // throws, the player counts as moving.
            stationary = walk.x * walk.x + walk.y * walk.y < 0.01f;
        }
        catch { }
        return new(Numerics(body.linearVelocity),
            Numerics(ReadHudGravity(body, controller.PlayerMovement.IsGrounded())),
            default, 0, default, default, stationary);
    }
#endif

    static Vector3 Abs(Vector3 value) => new(Mathf.Abs(value.x), Mathf.Abs(value.y),
        Mathf.Abs(value.z));

    bool ReadAcceleration(StructureKey key, double now, Vector3 velocity,
        Vector3 spin, out Vector3 acceleration, out Vector3 angular)
    {
        if (!motionHistory.TryGetValue(key, out var history))
            motionHistory[key] = history = new();
        // Adds a sample only when more than 5 ms has passed since the last one, so repeated reads
        // in one frame do not crowd the history.
        if (history.Count == 0 || now - history[^1].Time > 0.005)
            history.Add((now, velocity, spin));
        // Samples older than half a second are dropped, which bounds the list per key.
        history.RemoveAll(sample => now - sample.Time > 0.5);

        (double Time, Vector3 Velocity, Vector3 Spin)? before = null;
        foreach (var sample in history)
        {
            double age = now - sample.Time;
            // Only samples aged 0.15 to 0.3 s qualify, and the one closest to 0.2 s wins; with
            // none, the method reports no acceleration.
            if (age < 0.15 || age > 0.3) continue;
            if (!before.HasValue || Math.Abs(age - 0.2) <
                Math.Abs(now - before.Value.Time - 0.2)) before = sample;
        }
        if (!before.HasValue) { acceleration = angular = default; return false; }

        var (time, oldVelocity, oldSpin) = before.Value;
        float elapsed = (float)(now - time);
        // For example, velocity going from (0, 2, 0) to (0, 5, 0) over 0.2 s gives (0, 15, 0) per
        // second squared.
        acceleration = (velocity - oldVelocity) / elapsed;
        angular = (spin - oldSpin) / elapsed;
        return float.IsFinite(acceleration.sqrMagnitude) &&
            float.IsFinite(angular.sqrMagnitude);
    }

#if REPEATED_COPY // built from StructureTelemetry.HeldStructures.cs
    public void ReadHeldStructures(double retainSeconds, List<HudHeldStructure> held)
    {
        // The caller's list is refilled on every call, never appended to.
        held.Clear();
        releasedPredictor ??= new ReleasedPredictor(logger);
        ReleasedPredictor.Active = releasedPredictor;
        double now = session.ElapsedSeconds;
        foreach (Tracked entry in tracked.Values)
        {
            // Skips structures not held within the retain window, inactive ones, and ones whose
            // instance id is in the returned set.
            if (!FighterFlightPath.HeldRecently(now, entry.HeldObservedSeconds,
                retainSeconds) || !IsActive(entry) ||
                returned.Contains(entry.Structure.GetInstanceID())) continue;
            Rigidbody rigidbody = entry.Structure.Rigidbody;
            if (rigidbody == null) continue;
            Vector3 velocity = rigidbody.linearVelocity;
            bool grounded = entry.Structure.IsGrounded;
            var motion = new HitWarningMotion(Numerics(velocity),
                Numerics(ReadHudGravity(rigidbody, grounded)), default, 0,
                ReadHudModifierDrive(entry.Key, rigidbody, grounded), default, false);
            // Ordering by key makes the choice of first and second drive the same every frame; any
            // drives past the second are ignored.
            var drives = entry.HoldDrives
                .OrderBy(pair => pair.Key.ToInt64())
                .Select(pair => pair.Value)
                .Where(drive => FighterFlightPath.AffectsStructure(
                    drive.Modifier, entry.Name))
                .Select(drive => drive.Drive)
                .ToList();
            // With no modifier drive for this structure, the authored hold drive is used while it
            // is still active.
            var drive = drives.Count > 0 ? drives[0] :
                ActiveAuthoredDrive(entry.HoldDrive, entry.HoldDriveSeconds);
            ModifierDrive? additional = drives.Count > 1 ? drives[1] : null;
            var impulse = ActiveAuthoredDrive(entry.FlickDrive, entry.FlickDriveSeconds);
            float radius = 0;
            var offset = default(System.Numerics.Vector3);
            var rotation = rigidbody.rotation;
            var quaternion = new System.Numerics.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w);
            bool ball = entry.Name.Contains("Ball", StringComparison.OrdinalIgnoreCase);
            Collider collider = entry.Structure.Collider;
            if (collider != null)
            {
                var extents = collider.bounds.extents;
                // Radius is the mean of the bound extents; extents (1, 2, 3) give 2.
                radius = (extents.x + extents.y + extents.z) / 3.0f;
                // Balls get a uniform offset of the radius, boxes their scaled half size, and
                // other shapes an estimate from rotation and bounds.
                offset = ball ? new System.Numerics.Vector3(radius) :
                    collider.TryCast<BoxCollider>() is { } box ?
                        Numerics(Vector3.Scale(box.size,
                            Abs(collider.transform.lossyScale)) * 0.5f) :
                        PathScene.EstimateHalfExtents(quaternion, Numerics(extents));
            }
            var inertia = rigidbody.inertiaTensor;
            bool hasAcceleration = ReadAcceleration(entry.Key, now, velocity,
                rigidbody.angularVelocity, out var observedAcceleration, out var observedAngular);
            // Held time is clamped at zero, and a structure with no held time gets zero.
            held.Add(new(entry.Key, RenderedCenterOfMass(rigidbody), velocity, motion, drive,
                impulse, rigidbody.mass, radius, quaternion,
                rigidbody.angularVelocity,
                (inertia.x + inertia.y + inertia.z) / 3.0f, ball,
                UnityVector(offset), grounded,
                contacts.Values.Any(contact => contact.Last.Structure == entry.Key),
                ReadWire(entry, rigidbody),
                collider != null ? ReadStructureMaterial(entry.Key, collider) : null,
                additional,
                entry.Structure, (float)Math.Max(0,
                    now - (entry.HeldObservedSeconds ?? now)), (float)retainSeconds,
                heldHulls.TryGetValue(entry.Key, out var hull) ? hull : null,
                observedAcceleration, observedAngular, hasAcceleration));
        }
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.HeldStructures.cs
    HitWarningDrive ReadHudModifierDrive(StructureKey key, Rigidbody target, bool grounded)
    {
        if (!tracked.TryGetValue(key, out Tracked entry) ||
            entry.ModifierForce is not { } force ||
            force.BodyId != target.GetInstanceID() ||
            session.ElapsedSeconds - force.ObservedSeconds > RestSeconds) return default;
        double elapsed = Time.fixedTimeAsDouble - force.FixedTime;
        // A force counts only within 1.5 fixed steps of when it was seen; with a 0.02 s step that
        // is a 0.03 s window.
        if (elapsed < 0 || elapsed > force.StepSeconds * 1.5) return default;
        // The push is initial only on its own fixed step, and only when the accumulated force
        // points along the recorded velocity change.
        bool initial = elapsed == 0 && Vector3.Dot(target.GetAccumulatedForce(
            force.StepSeconds), force.VelocityChange) > 0;
        var velocity = Numerics(force.VelocityChange);
        // Grounded structures drop the vertical part so the forecast does not lift them off the
        // floor.
        if (grounded) velocity.Y = 0;
        return HitWarningDrive.Forecast(velocity, force.StepSeconds,
            initial, force.Repeated && force.Continues);
    }
#endif

#if UNCALLED_HELPER // no caller; its argument struct is defined nowhere
    bool ApplyHudHitWarning(HitWarningMotion candidate,
        out HudHitApproach projected, ref AddHudHitWarningGroup group, ref CollectGroupPreviewGroup preview)
    {
        HitWarningMotion relative = candidate.RelativeTo(
            Numerics(group.context.BodyVelocity), Numerics(group.context.BodyAcceleration));
        projected = ProjectHudHitApproach(group.collider,
            preview.bounds, preview.position, preview.rotation,
            preview.centerOfMass, preview.angularVelocity, relative, 0.35f,
            out float time);
        // The score uses the candidate's own velocity at the hit time, not the velocity relative
        // to the body.
        Vector3 triggerVelocity = UnityVector(candidate.VelocityAt(time));
        if (projected != HudHitApproach.Hit ||
            !PassesApproachingHitScore(triggerVelocity, ref group)) return false;
        hudHitWarnings.Add(group.key);
        return true;
    }
#endif

    // Returns whether the warning criteria pass for this trigger velocity.
#if UNCALLED_HELPER // no caller; its argument struct is defined nowhere
    bool PassesApproachingHitScore(Vector3 impactVelocity,
        ref AddHudHitWarningGroup group) => PassesHudHitScore(
            group.structure, group.context, impactVelocity);
#endif

#if UNCALLED_HELPER // no caller; its argument struct is defined nowhere
    void CollectGroupWarningPreview(StructureKey key, Il2CppRUMBLE.MoveSystem.Structure structure,
        Collider collider, ref CollectGroupPreviewGroup preview)
    {
        // Keys already touching the body get no approach warning.
        if (!preview.showHitWarning || hudTouchingKeys.Contains(key)) return;
        if (EnsureHudWarningContext() is not { } context) return;
        AddHudHitWarning(key, structure, collider, context);
    }
#endif

    // Returns the break estimate for one player collider, or null when the hitbox
    // is inactive or is not a player collider.
#if UNCALLED_HELPER // no caller; its argument struct is defined nowhere
    HudPlayerBreakContact ReadPlayerBreak(Collider hitbox,
        Collider shape, ref CollectGroupCollidersGroup collider)
    {
        if (!ColliderActive(hitbox) ||
            ReadHudPlayerCollider(hitbox) is not { } player) return null;
        return ReadHudBreakEstimate(collider.entry.Key, collider.combat, hitbox, shape, player);
    }
#endif

    private sealed record BodyRequest(Rigidbody Body,
        Il2CppRUMBLE.MoveSystem.Structure Structure, StructureKey Key, long Until);

#if REPEATED_COPY // built from StructureTelemetry.SlipBall.cs
    internal sealed partial record EnvironmentCollision(StructureKey Key, string Name,
        Collision Collision, Collider Surface, string Phase)
    {
        public long? Sequence { get; set; }
    }
#endif
}
