using System.Numerics;

namespace RumbleFlightTrainer;

internal sealed partial class StructureTelemetry : IDisposable
{
    private readonly Dictionary<int, UnityEngine.Rigidbody> receivingBodies = [];
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<int, BodyRequest> requestedBodies = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<int, (StructureKey?, FixedMotionSample)> fixedBodies = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<(int InstanceId, StructureKey? Key), ColliderDescriptorObservation> descriptors = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private string fixedSimulationMode = string.Empty;
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly List<FlightContactObserver> observers = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<int, StructureKey> keys = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly HashSet<int> returned = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<int, bool> cages = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<StructureKey, Tracked> tracked = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<StructureKey, StructureMotion> nearby = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly HashSet<StructureKey> sampledKeys = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly HashSet<StructureKey> touchingKeys = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<ContactKey, ActiveContact> contacts = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly HashSet<ContactKey> impulsesThisTick = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly List<StructureKey> expired = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly List<ContactKey> ended = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly HashSet<string> warnings = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly List<HudPlayerHitbox> hudHitboxes = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly HashSet<StructureKey> hudHitWarnings = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly HashSet<StructureKey> hudTouchingKeys = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<StructureKey, (double, double)> restStates = [];
#endif
    private readonly List<(UnityEngine.Vector3, UnityEngine.Quaternion, UnityEngine.Vector3)> hudPoses = [];
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<StructureKey, List<HudNearbyCollider>> hudNearby = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<StructureKey, HudStructureVelocity> hudVelocities = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<(StructureKey, int), HudMeshShape> hudMeshes = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly HashSet<StructureKey> destroyedHudKeys = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<StructureKey, PathMaterial> structureMaterials = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<StructureKey, System.Numerics.Vector3[][]> heldWires = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<StructureKey, PathHull> heldHulls = [];
#endif
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private readonly Dictionary<StructureKey, List<(double, UnityEngine.Vector3, UnityEngine.Vector3)>> motionHistory = [];
#endif

    /// <summary>
    /// Builds the collider's frame reference for this tick. Descriptors are cached per collider
    /// instance and structure key. A new descriptor is recorded only when something other than the
    /// two frames changes, and each frame is returned only when it differs from the stored one by
    /// more than the tolerance.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private ColliderFrameReference CaptureCollider(
        UnityEngine.Collider collider, UnityEngine.Rigidbody? attached,
        StructureKey? key, UnityEngine.Transform root, UnityEngine.Rigidbody? reference,
        bool sampleMesh = false)
    {
        var colliderTransform = collider.transform;
        var parent = colliderTransform.parent;
        // A collider on the root itself has an identity local frame.
        var local = Frame(root == colliderTransform ? UnityEngine.Matrix4x4.identity :
            root.worldToLocalMatrix * colliderTransform.localToWorldMatrix);
        AffineFrame? toReference = null;
        if (reference != null)
        {
            var rigidTransform = reference.transform;
            // Unit scale keeps the reference body's transform scale out of the reference frame.
            var worldToLocal = UnityEngine.Matrix4x4.TRS(
                rigidTransform.position, rigidTransform.rotation,
                UnityEngine.Vector3.one).inverse;
            toReference = Frame(worldToLocal * root.localToWorldMatrix);
        }
        var identity = (collider.GetInstanceID(), key);
        descriptors.TryGetValue(identity, out var previous);
        var shape = ReadShape(collider);
        // Mesh data is only gathered for convex meshes with bounds. ReadShape sets bounds only
        // when a baked outline exists and the bounds read succeeded.
        if (shape?.Convex == true &&
            shape.MeshBounds is { } bounds)
        {
            var previousShape = previous?.Descriptor.Shape;
            // A baked wireframe takes precedence over sampled contours.
            if (sampleMesh &&
                FlightBakedWireframes.Match(shape, session.GameVersion,
                    FlightRuntime.ToVec3(colliderTransform.lossyScale)) is { } baked)
                shape = shape with { MeshEdges = baked };
            else if (
                previousShape?.MeshEdges is not null ||
                previousShape?.MeshContours is not null)
            {
                // Reuse the stored shape, keeping its edges or contours, when nothing else about
                // it changed. When sampling, stored baked edges that no longer match are not
                // reused, and contours are sampled again instead.
                if ((!sampleMesh || previousShape.MeshEdges is null) &&
                    previousShape with
                    {
                        MeshContours = null,
                        MeshEdges = null
                    } == shape)
                    shape = previousShape;
                else if (sampleMesh)
                    shape = shape with
                    {
                        MeshContours = CaptureMeshContours(
                            collider, attached, bounds)
                    };
            }
            else if (sampleMesh)
                shape = shape with
                {
                    MeshContours = CaptureMeshContours(collider, attached, bounds)
                };
        }
        var descriptor = new ColliderDescriptor(
            collider.GetInstanceID(),
            attached == null ? null : attached.GetInstanceID(), key,
            root.GetInstanceID(), reference == null ? null : reference.GetInstanceID(),
            parent == null ? null : parent.GetInstanceID(), shape, local, toReference);
        // The two frames are copied from the stored descriptor before comparing, so a collider
        // that only moves does not record a new descriptor.
        if (previous is null || previous.Descriptor !=
            descriptor with
            {
                ColliderToRoot = previous.Descriptor.ColliderToRoot,
                RootToReferenceBody = previous.Descriptor.RootToReferenceBody
            })
        {
            previous = session.CaptureCollider(UnityEngine.Time.frameCount,
                descriptor);
            descriptors[identity] = previous;
        }
        var stored = previous.Descriptor;
        // A null frame means the stored one still applies. The reference frame is also null when
        // no reference body was given.
        return new ColliderFrameReference(
            previous.Stamp.Sequence,
            NearlyEqual(stored.ColliderToRoot, local) ? null : local,
            toReference is not { } requested ||
            NearlyEqual(stored.RootToReferenceBody, requested) ? null : requested,
            previous);
    }
#endif
    private ColliderShape? ReadShape(UnityEngine.Collider collider)
    {
        if (collider.TryCast<UnityEngine.BoxCollider>() is { } box)
        {
            return new ColliderShape(
                "box", FlightRuntime.ToVec3(box.center),
                FlightRuntime.ToVec3(box.size), null, null, null, null, null, null,
                null, null, null, null);
        }

        if (collider.TryCast<UnityEngine.SphereCollider>() is { } sphere)
        {
            return new ColliderShape(
                "sphere", FlightRuntime.ToVec3(sphere.center), null,
                sphere.radius, null, null, null, null, null, null,
                null, null, null);
        }

        if (collider.TryCast<UnityEngine.CapsuleCollider>() is { } capsule)
        {
            return new ColliderShape(
                "capsule", FlightRuntime.ToVec3(capsule.center), null,
                capsule.radius, capsule.height,
                capsule.direction, null, null, null, null, null, null, null);
        }

        // Unsupported collider types still produce a shape, tagged "unsupported", rather than
        // null.
        if (collider.TryCast<UnityEngine.MeshCollider>() is not { } mesh)
            return new ColliderShape(
                "unsupported", null, null, null, null, null, null, null, null,
                null, null, null, null);
        var sharedMesh = mesh.sharedMesh;
        var convex = mesh.convex;
        var result = new ColliderShape(
            "mesh", null, null, null, null, null,
            sharedMesh == null ? null : sharedMesh.GetInstanceID(),
            sharedMesh == null ? null : sharedMesh.name, convex, mesh.cookingOptions.ToString(), null, null, null);
        if (sharedMesh != null && result.Convex == true &&
            FlightBakedWireframes.HasBakedOutline(result.MeshName))
        {
            try
            {
                var bounds = sharedMesh.bounds;
                result = result with
                {
                    MeshBounds = new MeshLocalBounds(
                        FlightRuntime.ToVec3(bounds.center),
                        FlightRuntime.ToVec3(bounds.size))
                };
            }
            catch (Exception failure)
            {
                // On failure the shape keeps no bounds, so CaptureCollider skips mesh sampling for
                // it.
                ReportFailure("structure_mesh_bounds", failure);
            }
        }

        return result;
    }

    private Vec3[][] CaptureMeshContours(
        UnityEngine.Collider collider, UnityEngine.Rigidbody? attached,
        MeshLocalBounds bounds)
    {
        Vec3[][] contours;
        try
        {
            var colliderToWorld = ColliderPhysicsFrame(collider, attached);
            var worldToCollider = colliderToWorld.inverse;
            // Hits are mapped back into collider space with the same physics frame, so the
            // contours do not depend on where the body was when sampled. A miss yields null for
            // that segment.
            contours = FlightMeshContours.Sample(bounds, (start, end) =>
            {
                var hit = CastCollider(collider, colliderToWorld,
                    new UnityEngine.Vector3(start.X, start.Y, start.Z),
                    new UnityEngine.Vector3(end.X, end.Y, end.Z));
                if (!hit.HasValue) return null;
                var point = worldToCollider.MultiplyPoint3x4(hit.Value.point);
                return new System.Numerics.Vector3(point.x, point.y, point.z);
            });
        }
        catch (Exception failure)
        {
            ReportFailure("structure_mesh_contours", failure);
            // Any sampling failure gives no contours rather than partial ones.
            return [];
        }

        return contours;
    }

    private static UnityEngine.Matrix4x4 ColliderPhysicsFrame(
        UnityEngine.Collider collider, UnityEngine.Rigidbody? attached)
    {
        var local = collider.transform.localToWorldMatrix;
        if (attached == null) return local;
        var attachedTransform = attached.transform;
        var attachedKinematic = UnityEngine.Matrix4x4.TRS(
            attachedTransform.position, attachedTransform.rotation,
            UnityEngine.Vector3.one);
        var simulationBody = UnityEngine.Matrix4x4.TRS(
            attached.position, attached.rotation, UnityEngine.Vector3.one);
        // Re-expresses the collider relative to the body's transform, then places it at the body's
        // simulated pose. The transform and the rigidbody pose can differ within a physics step.
        // Both poses use unit scale so the collider's own scale stays in the local matrix. For
        // example, if the transform trails the body by 0.1 along x, the result moves 0.1 further
        // along x.
        return simulationBody * attachedKinematic.inverse * local;
    }

    private static UnityEngine.RaycastHit? CastCollider(UnityEngine.Collider collider,
        UnityEngine.Matrix4x4 colliderToWorld, UnityEngine.Vector3 start, UnityEngine.Vector3 end)
    {
        var origin = colliderToWorld.MultiplyPoint3x4(start);
        var segment = colliderToWorld.MultiplyPoint3x4(end) - origin;
        var distance = segment.magnitude;
        // !(distance > 0) rejects both zero-length and NaN segments. Collider.Raycast tests only
        // this collider, not the scene.
        if (!(distance > 0) ||
            !collider.Raycast(new UnityEngine.Ray(origin, segment / distance),
                out var hit, distance)) return null;
        return hit;
    }
    /// <summary>
    /// Stores the origin and the three transformed basis vectors, so scale and shear carry into the
    /// axes.
    /// </summary>
    private static AffineFrame Frame(UnityEngine.Matrix4x4 matrix) => new(
        FlightRuntime.ToVec3(matrix.MultiplyPoint3x4(UnityEngine.Vector3.zero)),
        FlightRuntime.ToVec3(matrix.MultiplyVector(UnityEngine.Vector3.right)),
        FlightRuntime.ToVec3(matrix.MultiplyVector(UnityEngine.Vector3.up)),
        FlightRuntime.ToVec3(matrix.MultiplyVector(UnityEngine.Vector3.forward)));

#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private static bool NearlyEqual(AffineFrame? baseline, AffineFrame frame) =>
        baseline is { } value && Near(value.Origin, frame.Origin) &&
        Near(value.XAxis, frame.XAxis) && Near(value.YAxis, frame.YAxis) &&
        Near(value.ZAxis, frame.ZAxis);
#endif

    /// <summary>
    /// Compares squared distances against the squared tolerance, which avoids a square root.
    /// </summary>
    private static bool Near(Vec3 a, Vec3 b) =>
        (new UnityEngine.Vector3(a.X, a.Y, a.Z) -
            new UnityEngine.Vector3(b.X, b.Y, b.Z)).sqrMagnitude <= FrameToleranceSquared;

    private static Pose ReadPose(UnityEngine.Rigidbody rigidbody) => new(
        FlightRuntime.ToVec3(rigidbody.position), FlightRuntime.ToQuat(rigidbody.rotation));

    private static BodyKinematics ReadBody(UnityEngine.Rigidbody rigidbody) => new(
        rigidbody.GetInstanceID(), ReadPose(rigidbody),
        FlightRuntime.ToVec3(rigidbody.worldCenterOfMass),
        FlightRuntime.ToVec3(rigidbody.linearVelocity),
        FlightRuntime.ToVec3(rigidbody.angularVelocity));

    private static bool Valid(BodyKinematics motion)
    {
        var rotation = motion.WorldPose.Rotation;
        return Finite(motion.WorldPose.Position) && Finite(motion.WorldCenterOfMass) &&
            Finite(motion.LinearVelocityWorld) && Finite(motion.AngularVelocityWorld) &&
            float.IsFinite(rotation.X) && float.IsFinite(rotation.Y) &&
            float.IsFinite(rotation.Z) && float.IsFinite(rotation.W) &&
            rotation.X * rotation.X + rotation.Y * rotation.Y + rotation.Z * rotation.Z +
            rotation.W * rotation.W > 1e-6f;
    }

#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    private static bool Finite(Vec3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
#endif

#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    public StructureTelemetry(
        FlightObservationStream session, Il2CppRUMBLE.Players.PlayerController controller,
        UnityEngine.Rigidbody body, MelonLoader.MelonLogger.Instance logger,
        bool ironBootsEnabled, float ironBootsVerticalVelocityThreshold)
    {
        this.session = session;
        this.controller = controller;
        this.body = body;
        this.logger = logger;
        this.ironBootsEnabled = ironBootsEnabled;
        ironBootsGate = new IronBootsContactGate(ironBootsVerticalVelocityThreshold);
        actor = controller.ActorNo;
        var physics = controller.PlayerPhysics;
        var foot = physics.FootCollider;
        var capsule = physics.pillBodyCollider;
        // Instance id 0 marks a missing foot or capsule collider.
        footId = foot == null ? 0 : foot.GetInstanceID();
        capsuleId = capsule == null ? 0 : capsule.GetInstanceID();
        var observed = new HashSet<int>();
        try
        {
            AddObserver(body, observed);
            AddObserver(foot == null ? null : foot.attachedRigidbody, observed);
            AddObserver(capsule == null ? null : capsule.attachedRigidbody, observed);
        }
        catch (Exception failure)
        {
            // A failure here disables contact reporting for the whole session.
            contactFailed = true;
            ReportFailure("local_collision_observer", failure);
        }
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    public StructureFrame Sample(
        long tick, PhysicsState playerState, double playerSampleSeconds)
    {
        impulsesThisTick.Clear();
        SampleIronBootsVelocity(tick);
        RefreshCombatSource();
        ExpireInvalidContacts();
        touchingKeys.Clear();
        foreach (var contact in contacts.Values)
        {
            if (contact.Last.Structure is { } key &&
                tracked.TryGetValue(key, out var entry))
            {
                // Touching a structure keeps it tracked for another 100 ticks.
                entry.Until = tick + 100;
                touchingKeys.Add(key);
            }
        }
        expired.Clear();
        var active = new List<Tracked>();
        foreach (var entry in tracked.Values)
        {
            if (!IsActive(entry))
            {
                expired.Add(entry.Key);
                continue;
            }
            if (entry.Until < tick)
            {
                var wire =
                    entry.LocalModifierObserved ?
                        entry.Structure.ActiveJointControl : null;
                // A structure past its deadline stays alive only while its locally observed joint
                // control still has an attached body. An entry with nearby HUD colliders is kept
                // tracked but is not sampled this tick.
                if (wire == null || wire.AttachedBody == null)
                {
                    if (hudNearby.ContainsKey(entry.Key)) continue;
                    expired.Add(entry.Key);
                    continue;
                }

                entry.Until = tick + 100;
            }
            active.Add(entry);
        }
        // Removal happens after the loop because changing the dictionary while enumerating it
        // would throw.
        foreach (var key in expired)
        {
            var item = tracked[key];
            if (item.Destroyed) InvalidateImpactCapture(key);
            Forget(key);
        }
        StartFixedCapture(tick, playerState, playerSampleSeconds);
        // Ranking order is touching, then locally modified, then non-combat-only, then latest
        // deadline. Instance id breaks ties so the same set gives the same order. Only the first
        // 16 are read, and reads that return null are dropped.
        var structures = active.OrderByDescending(item => touchingKeys.Contains(item.Key))
            .ThenByDescending(item => item.LocalModifierObserved)
            .ThenBy(item => item.CombatOnly).ThenByDescending(item => item.Until)
            .ThenBy(item => item.Key.InstanceId).Take(16)
            .Select(item => ReadFixedStructureMotion(
                item.Structure, item.Key, item.Name))
            .OfType<StructureMotion>()
            .ToArray();
        sampledKeys.Clear();
        foreach (var motion in structures) sampledKeys.Add(motion.Key);
        var requestedCount = SampleRequestedBodies();
        // Requested bodies are counted first; nearby sources get whatever remains of MaxNearby.
        var nearbySourceBudget = MaxNearby - requestedCount;
        var nearbyChanged = SampleNearby(nearbySourceBudget);
        var combatAvailable = !nearbyFailed && combatManager != null;
        return new StructureFrame(
            structures, combatAvailable,
            nearbyChanged, active.Count > 16,
            !contactFailed && observers.Count > 0,
            requestedBodies.Count >= MaxNearby);
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.MotionFrame.cs
    public void ReportContact(int receiverId, UnityEngine.Collision collision, string phase)
    {
        if (disposed || contactFailed) return;
        try { ObserveContact(receiverId, collision, phase); }
        catch (Exception failure)
        {
            contactFailed = true;
            ReportFailure("local_collision_observer", failure);
            // After the first failure, no further contacts are observed, and every open contact is
            // closed with this reason.
            CloseContacts(null, "observer_failed");
        }
    }
#endif
}
