/*
 * Turns the forces and hand motion behind a held structure into data a flight HUD can use.
 * BeginHudModifierStep records the force already accumulated in the current fixed step, and
 * EndHudModifierStep subtracts it afterwards to get the velocity change that one modifier routine
 * added. That change is stored on the tracked entry with any hand and head drive sample.
 * ReadHeldStructures later combines it with measured acceleration, a cached wireframe and hull,
 * and the collider material into one snapshot per recently held structure. Floor queries cast a
 * ray downward and return the nearest surface that is not a structure and not a moving body, with
 * its material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Il2CppRUMBLE.Interactions.InteractionBase;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
namespace RumbleFlightTrainer;

/// <summary>Observes structures and records both free flight and return-hand releases.</summary>
internal sealed partial class StructureTelemetry : IDisposable
{
    /// <summary>Captures the force accepted into the current fixed step.</summary>
    public HudModifierStep? BeginHudModifierStep(
        nint routine, string modifier, Il2CppRUMBLE.MoveSystem.IProcessor processor,
        Il2CppRUMBLE.MoveSystem.StackConfiguration configuration, Il2CppRUMBLE.MoveSystem.Structure structure,
        Rigidbody target, Func<ModifierDrive?> readDrive = null)
    {
        // Only fixed-step simulation is handled, because End spreads the force over
        // Time.fixedDeltaTime. A step is captured only if the processor or the configuration's
        // processor is local.
        if (UnityEngine.Physics.simulationMode != SimulationMode.FixedUpdate
            || (!IsLocalProcessor(processor) && !IsLocalProcessor(configuration?.Processor))) return null;
        // When no structure is passed, one is taken from the configuration; an entry that cannot
        // be resolved or is destroyed yields no step.
        if (structure == null) structure = ModifierStructure(configuration);
        Tracked entry = structure == null ? null : Promote(structure, false);
        if (entry == null || entry.Destroyed) return null;
        if (target == null) target = structure.Rigidbody;
        float seconds = Time.fixedDeltaTime;
        // Kinematic bodies ignore forces, and a zero or non-finite step length would make the
        // later division meaningless.
        if (target == null || target.isKinematic || !float.IsFinite(seconds) || seconds <= 0f) return null;
        // The force already accumulated before the modifier runs becomes ForceBefore;
        // EndHudModifierStep subtracts it so only this routine's contribution remains.
        return new HudModifierStep(this, entry.Key, target, routine, modifier, Time.fixedTimeAsDouble, seconds,
            target.GetAccumulatedForce(seconds), target.GetAccumulatedTorque(seconds), readDrive?.Invoke());
    }

    /// <summary>Stores one faithful velocity change and whether the same held structure continues next fixed step.</summary>
#if REPEATED_COPY // built from StructureTelemetry.IronBoots.cs
    public void EndHudModifierStep(HudModifierStep step, bool continues)
    {
        // A step whose entry has since been removed or destroyed is dropped without any record.
        if (!tracked.TryGetValue(step.Key, out Tracked entry) || entry.Destroyed || step.Body == null) return;
        // The held time is refreshed even when the velocity change turns out too small to record.
        entry.HeldObservedSeconds = session.ElapsedSeconds;
        // The drive is stored before the mass check, so hand motion is recorded even for a body
        // whose mass is unusable.
        if (step.Drive is { } replacement) StoreDrive(entry, replacement, step.FixedTime, step.Routine);
        float mass = step.Body.mass;
        if (!float.IsFinite(mass) || mass <= 0f) return;
        int bodyId = step.Body.GetInstanceID();
        // Velocity change equals added force times step over mass: 500 N added along x with a 0.02
        // s step on a 10 kg body gives 1 m/s along x.
        var velocity = (step.Body.GetAccumulatedForce(step.StepSeconds) - step.ForceBefore) * (step.StepSeconds / mass);
        // An earlier force record counts only if it came from the same routine acting on the same
        // body.
        HudModifierForce? previous = entry.ModifierForce is { } force && force.Routine == step.Routine && force.BodyId == bodyId ? force : null;
        if (!float.IsFinite(velocity.sqrMagnitude) || velocity.sqrMagnitude <= FrameToleranceSquared)
        {
            // With no usable change, the earlier record is kept but marked as not continuing when
            // this step ends the hold or a later fixed step has passed.
            if (previous is { } held && (!continues || step.FixedTime > held.FixedTime)) entry.ModifierForce = held with { Continues = false };
            return;
        }
        bool repeated = false;
        if (previous is { } prior)
        {
            double elapsed = step.FixedTime - prior.FixedTime;
            // Two calls in the same fixed step add together: changes of 0.4 and 0.3 m/s give 0.7
            // m/s.
            if (elapsed == 0d) velocity += prior.VelocityChange;
            // A change counts as repeated if the last record was about one step earlier and said
            // it would continue. With a 0.02 s step that means 0.01 to 0.03 s earlier; within the
            // same step, the earlier flag is kept.
            repeated = elapsed == 0d ? prior.Repeated
                : elapsed >= step.StepSeconds * 0.5 && elapsed <= step.StepSeconds * 1.5 && prior.Continues;
        }
        entry.ModifierForce = new HudModifierForce(step.Routine, step.Modifier, bodyId, step.FixedTime,
            session.ElapsedSeconds, step.StepSeconds, velocity, repeated, continues);
    }
#endif

    /// <summary>
    /// Adds the offset between the transform and the rigidbody position, so the point follows the
    /// drawn object rather than the physics pose.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.IronBoots.cs
    private static Vector3 RenderedCenterOfMass(Rigidbody rigidbody) =>
        rigidbody.worldCenterOfMass + (rigidbody.transform.position - rigidbody.position);
#endif

    public Vector3? ReadPlayerCenter()
    {
        return body == null ? null : RenderedCenterOfMass(body);
    }

    /// <summary>
    /// Hold drives are kept per routine so concurrent holds do not overwrite each other, while
    /// flicks share one slot.
    /// </summary>
    private static void StoreDrive(Tracked entry, ModifierDrive drive, double fixedTime, nint routine)
    {
        // RevertAfter can carry two routine samples through one host frame. Differentiate only across a true step.
        bool hold = drive.Kind == ModifierKind.Hold;
        ModifierDrive? previous;
        double previousTime;
        if (hold)
        {
            bool found = entry.HoldDrives.TryGetValue(routine, out (ModifierDrive Drive, double FixedTime, double Seconds) value);
            previous = found ? value.Drive : null;
            previousTime = found ? value.FixedTime : 0d;
        }
        else
        {
            previous = entry.FlickDrive;
            previousTime = entry.FlickDriveFixedTime;
        }
        // Without an earlier sample the previous time is zero, so the gap is far above 0.1 s and
        // no velocity is derived.
        double elapsed = fixedTime - previousTime;
        // Gaps of 0.1 ms or less are skipped because they are two samples in the same step, and
        // gaps over 0.1 s are treated as stale.
        if (previous is { } established && elapsed > 0.0001 && elapsed <= 0.1d)
        {
            // The new velocity is half the old velocity plus half the finite difference. A hand
            // that moved 0.02 m in 0.02 s after resting gives 0.5 m/s.
            float inverse = (float)(1d / elapsed);
            drive = drive with
            {
                HandVelocity = 0.5f * established.HandVelocity + 0.5f * (drive.Hand - established.Hand) * inverse,
                HeadVelocity = 0.5f * established.HeadVelocity + 0.5f * (drive.Head - established.Head) * inverse
            };
        }
        if (hold)
        {
            entry.HoldDrive = drive;
            entry.HoldDriveFixedTime = fixedTime;
            // A structure that was never marked held records zero seconds here.
            entry.HoldDriveSeconds = entry.HeldObservedSeconds ?? 0d;
            entry.HoldDrives[routine] = (drive, fixedTime, entry.HeldObservedSeconds ?? 0d);
            // Routines not sampled within 0.25 s of fixed time are pruned. The list is copied
            // first so the dictionary is not changed during enumeration, and the routine just
            // written always survives.
            foreach (nint stale in entry.HoldDrives.Where(pair => fixedTime - pair.Value.FixedTime > 0.25).Select(pair => pair.Key).ToList())
                entry.HoldDrives.Remove(stale);
        }
        else
        {
            entry.FlickDrive = drive;
            entry.FlickDriveFixedTime = fixedTime;
            entry.FlickDriveSeconds = entry.HeldObservedSeconds ?? 0d;
        }
    }

    /// <summary>Returns the nearest physical or world floor below without treating every asset trigger as ground.</summary>
#if REPEATED_COPY // built from StructureTelemetry.WireAndFloorReads.cs
    public PathFloor? ReadFloorAt(Vector3 origin)
    {
        PathFloor? floor = ReadFloorHit(origin)?.Floor;
        // Only a change between found and not found is logged, up to ElevationLogLimit messages.
        if (floorAvailable != floor.HasValue && floorLogs < ElevationLogLimit)
        {
            floorAvailable = floor.HasValue;
            floorLogs++;
            TrainerLog.Info(floor is { } found
                ? $"Predicted-path floor query found the floor at y {found.Height:0.00}."
                : "Predicted-path floor query found no floor.");
        }
        return floor;
    }
#endif

    /// <summary>Returns the same contact with the layer and renderer Unity used to compute it.</summary>
    public (PathFloor Floor, string Name, int Layer)? ReadFloorHit(Vector3 origin)
    {
        try
        {
            // The ray runs 80 m straight down on every layer and ignores triggers.
            var hits = Physics.RaycastAll(origin, Vector3.down, 80f, -1, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no particular order, so keep the nearest qualifying one.
            Collider match = null;
            float distance = float.PositiveInfinity;
            float height = 0f;
            foreach (var hit in hits)
            {
                var candidate = hit.collider;
                // Hits no nearer than the current best are skipped, so the loop ends holding the
                // closest valid surface.
                if (candidate == null || hit.distance >= distance) continue;
                var candidateBody = candidate.attachedRigidbody;
                // Colliders on moving non-kinematic bodies are not floor; static and kinematic
                // ones are.
                if (candidateBody != null && !candidateBody.isKinematic) continue;
                // Tracked structures and colliders whose names start with "Hitbox" are excluded.
                if (FindStructure(candidate) != null || candidate.name.StartsWith("Hitbox", StringComparison.Ordinal)) continue;
                match = candidate;
                distance = hit.distance;
                height = hit.point.y;
            }
            // When no hit qualifies, or any call throws, the result is null, the same as no floor.
            if (match == null) return null;
            var material = ReadMaterial(match);
            return (new PathFloor(height, material), match.name, match.gameObject.layer);
        }
        catch { return null; }
    }

    /// <summary>Snapshots Unity's effective collider material instead of guessing from a surface category.</summary>
    public static PathMaterial ReadMaterial(Collider collider)
    {
        try
        {
            // Unity already evaluates "this collider or its attached rigidbody", which covers triggers and parented colliders too.
            var value = collider.sharedMaterial;
            // A collider without a material gets Unity's default material values: no bounce, 0.6
            // friction and average combining.
            if (value == null) return new(0f, 0.6f, 0.6f, PathCombine.Average, PathCombine.Average);
            // Combine modes are mapped through their enum names.
            return new(value.bounciness, value.dynamicFriction, value.staticFriction,
                ToCombine(value.frictionCombine.ToString()), ToCombine(value.bounceCombine.ToString()));
        }
        catch { return PathMaterial.Fallback; }
    }

    /// <summary>
    /// Average and any name not listed here map to Average.
    /// </summary>
    private static PathCombine ToCombine(string name) => name switch
    {
        nameof(PhysicsMaterialCombine.Minimum) => PathCombine.Minimum,
        nameof(PhysicsMaterialCombine.Multiply) => PathCombine.Multiply,
        nameof(PhysicsMaterialCombine.Maximum) => PathCombine.Maximum,
        _ => PathCombine.Average
    };

#if REPEATED_COPY // built from StructureTelemetry.WireAndFloorReads.cs
    private PathMaterial ReadStructureMaterial(StructureKey key, Collider collider)
    {
        // Each structure's material is read and logged once, then served from the cache.
        if (!structureMaterials.TryGetValue(key, out PathMaterial material))
        {
            structureMaterials[key] = material = ReadMaterial(collider);
            TrainerLog.Info($"Structure material for {collider.name}: bounce {material.Bounciness:0.00}, friction {material.DynamicFriction:0.00} " +
                $"dynamic and {material.StaticFriction:0.00} static ({material.FrictionCombine} friction, {material.BounceCombine} bounce).");
        }
        return material;
    }
#endif

    /// <summary>Exposes the same scene surfaces Unity collides with, with their owner-specific materials.</summary>
#if REPEATED_COPY // built from StructureTelemetry.WireAndFloorReads.cs
    public IPathWorld PathWorld => pathWorld ??= new MapPathWorld(this);
#endif

#if REPEATED_COPY // built from StructureTelemetry.WireAndFloorReads.cs
    private System.Numerics.Vector3[][] ReadWire(Tracked entry, Rigidbody rigidbody)
    {
        // Cached results include null, so a structure whose outline failed or was empty is not
        // read again.
        if (heldWires.TryGetValue(entry.Key, out System.Numerics.Vector3[][] cached)) return cached;
        System.Numerics.Vector3[][] wire = null;
        try
        {
            Collider collider = entry.Structure.Collider;
            if (collider != null)
            {
                // The outline is placed at the center of mass with no rotation. Each point is then
                // offset by that center and rotated by the inverse body rotation.
                var inverse = System.Numerics.Quaternion.Conjugate(Numerics(rigidbody.rotation));
                var center = Numerics(rigidbody.worldCenterOfMass);
                HudContactPlacement placement = ReadHudOutlinePlacement(entry.Key, collider,
                    new HudBodyFrame(center, System.Numerics.Quaternion.Identity));
                var edges = new List<System.Numerics.Vector3[]>();
                if (placement.Mesh is { } mesh)
                {
                    // Hull edges also record their endpoints as a physics hull, keyed by mesh name
                    // and lossy scale.
                    if (mesh.Edges is { } hullEdges)
                    {
                        var localPoints = new List<System.Numerics.Vector3>(hullEdges.Length * 2);
                        foreach (MeshEdge edge in hullEdges)
                        {
                            var start = System.Numerics.Vector3.Transform(edge.Start - center, inverse);
                            var end = System.Numerics.Vector3.Transform(edge.End - center, inverse);
                            edges.Add([start, end]);
                            localPoints.Add(start);
                            localPoints.Add(end);
                        }
                        // The shared mesh name is preferred, and the entry name is used when the
                        // collider is not a mesh collider.
                        string name = (collider.TryCast<MeshCollider>())?.sharedMesh?.name ?? entry.Name;
                        heldHulls[entry.Key] = StructureHulls.Get(name, Numerics(collider.transform.lossyScale), localPoints);
                    }
                    else if (mesh.Sections is { } sections)
                        foreach (Vec3[] section in sections)
                            edges.Add(section.Select(point =>
                                System.Numerics.Vector3.Transform(point - center, inverse)).ToArray());
                }
                else if (placement.Box is { } box)
                    foreach ((int first, int second) in FlightBoxPreview.Edges)
                        edges.Add([
                            System.Numerics.Vector3.Transform(box.Corners[first] - center, inverse),
                            System.Numerics.Vector3.Transform(box.Corners[second] - center, inverse)]);
                // With no edges the wire stays null.
                if (edges.Count > 0) wire = [.. edges];
            }
        }
        catch (Exception exception) { ReportFailure("held_wireframe", exception); }
        heldWires[entry.Key] = wire;
        return wire;
    }
#endif

    public HitWarningMotion? ReadPlayerMotion()
    {
        if (body == null) return null;
        bool neutral = false;
        try
        {
            var input = controller.PlayerMovement.CurrentRawWalkInput;
            // Input counts as neutral when its length is below 0.1 (squared below 0.01); if
            // reading it throws, it is treated as not neutral.
            neutral = input.x * input.x + input.y * input.y < 0.01f;
        }
        catch { }
        Vector3 velocity = body.linearVelocity;
        Vector3 gravity = ReadHudGravity(body, controller.PlayerMovement.IsGrounded());
        // The player's motion carries no modifier drive.
        return new HitWarningMotion(Numerics(velocity), Numerics(gravity),
            System.Numerics.Vector3.Zero, 0f, default, default, neutral);
    }

#if REPEATED_COPY // built from StructureTelemetry.WireAndFloorReads.cs
    private static Vector3 Abs(Vector3 value) => new(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));
#endif

    /// <summary>
    /// Differentiates the current velocity against a recent sample. Samples are kept for 0.5 s; among those
    /// aged 150 to 300 ms, the one nearest 200 ms is the reference.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.WireAndFloorReads.cs
    private bool ReadAcceleration(StructureKey key, double now, Vector3 velocity, Vector3 spin,
        out Vector3 acceleration, out Vector3 angular)
    {
        if (!motionHistory.TryGetValue(key, out var history))
            motionHistory[key] = history = [];
        // Create one fresh reading per physical-control epoch. Rendered queries often land in the same 5 ms
        // window; adding every one of them would slide the comparison back to the previously accepted sample.
        if (history.Count == 0 || now - history[^1].Timestamp > 0.005)
            history.Add((now, velocity, spin));
        // Samples older than 0.5 s are removed.
        history.RemoveAll(sample => now - sample.Timestamp > 0.5);
        (double Timestamp, Vector3 Velocity, Vector3 AngularVelocity)? reference = null;
        foreach ((double timestamp, Vector3 sampleVelocity, Vector3 sampleSpin) in history)
        {
            double elapsed = now - timestamp;
            if (elapsed is < 0.15d or > 0.3d) continue;
            reference ??= (timestamp, sampleVelocity, sampleSpin);
            // Of the samples aged 150 to 300 ms, the one closest to 200 ms wins, and ties keep the
            // earlier one. Ages 0.16, 0.21 and 0.28 s choose 0.21.
            if (Math.Abs(elapsed - 0.2d) < Math.Abs(now - reference.Value.Timestamp - 0.2d)) reference = (timestamp, sampleVelocity, sampleSpin);
        }
        if (reference is not { } valid)
        {
            acceleration = angular = default;
            return false;
        }
        float seconds = (float)(now - valid.Timestamp);
        // The split uses the real age of the chosen sample, not a fixed 0.2 s.
        acceleration = (velocity - valid.Velocity) / seconds;
        angular = (spin - valid.AngularVelocity) / seconds;
        // Any non-finite result reports no measurement, while keeping the computed values in the
        // outputs.
        return float.IsFinite(acceleration.sqrMagnitude) && float.IsFinite(angular.sqrMagnitude);
    }
#endif

    /// <summary>Copies only structures whose release grip is still considered held at the shared time base.</summary>
    public void ReadHeldStructures(double retainSeconds, List<HudHeldStructure> held)
    {
        // The caller's list is reused, so it is cleared first.
        held.Clear();
        // The predictor is created on the first call and published through the static
        // ReleasedPredictor.Active.
        if (releasedPredictor == null) ReleasedPredictor.Active = releasedPredictor = new(logger);
        double now = session.ElapsedSeconds;
        foreach (Tracked entry in tracked.Values)
        {
            // Structures are skipped if their hold is older than retainSeconds, if IsActive
            // rejects them, or if their instance id is in the returned set.
            if (!FighterFlightPath.HeldRecently(now, entry.HeldObservedSeconds, retainSeconds) || !IsActive(entry) ||
                returned.Contains(entry.Structure.GetInstanceID())) continue;
            Rigidbody rigidbody = entry.Structure.Rigidbody;
            if (rigidbody == null) continue;
            Vector3 velocity = rigidbody.linearVelocity;
            bool grounded = entry.Structure.IsGrounded;
            HitWarningMotion motion = new(Numerics(velocity),
                Numerics(ReadHudGravity(rigidbody, grounded)), System.Numerics.Vector3.Zero, 0f,
                ReadHudModifierDrive(entry.Key, rigidbody, grounded), default, false);
            // Order concurrent routines stably and take the first recent one as the primary hold drive.
            List<ModifierDrive> all = [.. entry.HoldDrives.OrderBy(pair => pair.Key.ToInt64()).Select(pair => pair.Value)
                .Where(drive => GetRecentDrive(drive.Drive, drive.StepElapsed) != null).Select(drive => drive.Drive)];
            // With no recent per-routine drive, the last single hold drive is used if still
            // recent.
            ModifierDrive? hold = all.Count > 0 ? all[0] : GetRecentDrive(entry.HoldDrive, entry.HoldDriveSeconds);
            ModifierDrive? secondHold = all.Count > 1 ? all[1] : null;
            ModifierDrive? flick = GetRecentDrive(entry.FlickDrive, entry.FlickDriveSeconds);
            // Flick controller state is attached only when it was sampled within half a fixed step
            // of the flick drive.
            if (flick is { } flicked && entry.FlickController is { } state && Math.Abs(state.Time - entry.FlickDriveFixedTime) < Time.fixedDeltaTime * 0.5)
                flick = flicked with { Controller = state.State, TargetRotation = state.Orientation };
            float radius = 0f;
            System.Numerics.Vector3 half = System.Numerics.Vector3.Zero;
            var rotation = rigidbody.rotation;
            System.Numerics.Quaternion attitude = new(rotation.x, rotation.y, rotation.z, rotation.w);
            bool ball = entry.Name.Contains("Ball", StringComparison.OrdinalIgnoreCase);
            if (entry.Structure.Collider is { } collider)
            {
                var bounds = collider.bounds.extents;
                // Radius is the mean of the bounds extents: extents 0.5, 0.3 and 0.1 give 0.3.
                radius = (bounds.x + bounds.y + bounds.z) / 3f;
                // Balls get equal half extents, boxes get their scaled size halved, and other
                // shapes are estimated from the world bounds and rotation.
                half = ball
                    ? new System.Numerics.Vector3(radius)
                    : collider.TryCast<BoxCollider>() is { } box
                        ? Numerics(Vector3.Scale(box.size, Abs(collider.transform.lossyScale)) * 0.5f)
                            : PathScene.EstimateHalfExtents(attitude, Numerics(bounds));
            }
            Vector3 inertia = rigidbody.inertiaTensor;
            bool measured = ReadAcceleration(entry.Key, now,
                velocity, rigidbody.angularVelocity, out Vector3 measuredAcceleration, out Vector3 measuredSpin);
            // Inertia is reduced to the mean of its diagonal. Held age is never negative and is
            // zero when no hold time exists.
            held.Add(new HudHeldStructure(entry.Key, RenderedCenterOfMass(rigidbody), velocity, motion,
                hold, flick, rigidbody.mass, radius, attitude, entry.Structure.Rigidbody.angularVelocity,
                (inertia.x + inertia.y + inertia.z) / 3f, ball, UnityVector(half),
                entry.Structure.IsGrounded, contacts.Values.Any(contact => contact.Last.Structure == entry.Key),
                ReadWire(entry, rigidbody),
                entry.Structure.Collider == null ? null : ReadStructureMaterial(entry.Key, entry.Structure.Collider),
                secondHold, entry.Structure,
                (float)Math.Max(0d, now - (entry.HeldObservedSeconds ?? now)), (float)retainSeconds,
                heldHulls.TryGetValue(entry.Key, out PathHull physicsHull) ? physicsHull : null,
                measuredAcceleration, measuredSpin, measured));
        }

        // A drive counts while its stamp lies within retainSeconds of now, like the hold itself.
        ModifierDrive? GetRecentDrive(ModifierDrive? drive, double seconds) =>
            drive is not null && FighterFlightPath.HeldRecently(now, seconds, retainSeconds) ? drive : null;
    }

    private HitWarningDrive ReadHudModifierDrive(StructureKey key, Rigidbody target, bool grounded)
    {
        // No drive is returned unless the force came from this body and was observed within 0.1 s
        // of session time.
        if (!tracked.TryGetValue(key, out Tracked entry) ||
            entry.ModifierForce is not { } force || force.BodyId != target.GetInstanceID() ||
            session.ElapsedSeconds - force.ObservedSeconds > RestSeconds) return default;
        double age = Time.fixedTimeAsDouble - force.FixedTime;
        // The record must be no more than 1.5 fixed steps old and not ahead of the current fixed
        // time.
        if (age < 0d || age > force.StepSeconds * 1.5) return default;
        // Onset means the record is from this fixed step and the force now accumulated still
        // points the same way as the recorded change.
        bool onset = age == 0d &&
            Vector3.Dot(target.GetAccumulatedForce(force.StepSeconds), force.VelocityChange) > 0f;
        Vector3 change = force.VelocityChange;
        // A grounded body drops the vertical part, since the floor absorbs it.
        if (grounded) change.y = 0f;
        // The forecast treats the push as ongoing only when it repeated and was expected to
        // continue.
        return HitWarningDrive.Forecast(Numerics(change), force.StepSeconds, onset, force.Repeated && force.Continues);
    }

    /// <summary>True iff SlipBall contact support counts in the forecast.</summary>
    public bool SlipBallSupportEnabled { get; set; }

    /// <summary>True iff a ball carrying SlipBall reads as such.</summary>
    public bool SlipBallEnabled { get; set; }
}
