/*
 * Describes how the local player's body touches and moves against game structures and builds one
 * motion frame per physics tick. The constructor attaches contact observers to the player's body
 * and to the rigidbodies of the foot and pill colliders. ReportContact then passes each collision
 * to ObserveContact. Sample extends or expires the tracked structures and reads fixed-step motion
 * for at most 16 of them. It then spends what is left of the MaxNearby budget on requested and
 * nearby bodies. CaptureCollider turns a collider into a cached shape-and-frame descriptor that
 * goes back to the session only when something other than its frames changes.
 */
using Il2CppRUMBLE.Physics;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.MoveSystem;
using UnityEngine;

namespace RumbleFlightTrainer;

// Records only proved player-structure physics. The receiving body is passed explicitly;
// a collider's attachedRigidbody is never used by itself to identify the receiver.
internal sealed partial class StructureTelemetry : IDisposable
{
#if REPEATED_COPY // built from StructureTelemetry.ColliderShapes.cs
    private readonly Dictionary<int, Rigidbody> receivingBodies = new();
#endif
    private readonly Dictionary<int, BodyRequest> requestedBodies = new();
    private readonly Dictionary<int, (StructureKey? Owner, FixedMotionSample Motion)> fixedBodies = new();
    /// <summary>
    /// Descriptor cache keyed by collider instance id together with structure key, so one collider
    /// seen under different structure keys keeps separate descriptors.
    /// </summary>
    private readonly Dictionary<(int Collider, StructureKey? Key), ColliderDescriptorObservation> descriptors = new();
    private string fixedSimulationMode = string.Empty;
    private readonly List<FlightContactObserver> observers = new();
    private readonly Dictionary<int, StructureKey> keys = new();
    private readonly HashSet<int> returned = new();
    private readonly Dictionary<int, bool> cages = new();
    private readonly Dictionary<StructureKey, Tracked> tracked = new();
    private readonly Dictionary<StructureKey, StructureMotion> nearby = new();
    private readonly HashSet<StructureKey> sampledKeys = new();
    private readonly HashSet<StructureKey> touchingKeys = new();
    private readonly Dictionary<ContactKey, ActiveContact> contacts = new();
    private readonly HashSet<ContactKey> impulsesThisTick = new();
    private readonly List<StructureKey> expired = new();
    private readonly List<ContactKey> ended = new();
    private readonly HashSet<string> warnings = new();
    private double groundReadAt = double.NegativeInfinity;
    private readonly Dictionary<IntPtr, FlickController> flickControllers = new();
    private readonly Dictionary<IntPtr, FlickCast> flickCasts = new();
    private readonly List<HudPlayerHitbox> hudHitboxes = new();
    private readonly HashSet<StructureKey> hudHitWarnings = new();
    private readonly HashSet<StructureKey> hudTouchingKeys = new();
    private readonly Dictionary<StructureKey, (double FirstSeconds, double LastSeconds)> restStates = new();
#if REPEATED_COPY // built from StructureTelemetry.ColliderShapes.cs
    private readonly List<(Vector3 Position, Quaternion Rotation, Vector3 Scale)> hudPoses = new();
#endif
    private readonly Dictionary<StructureKey, List<HudNearbyCollider>> hudNearby = new();
    private readonly Dictionary<StructureKey, HudStructureVelocity> hudVelocities = new();
    private readonly Dictionary<(StructureKey Key, int Collider), HudMeshShape> hudMeshes = new();
    private readonly Dictionary<(StructureKey Key, int Collider), ColliderShape> hudShapes = new();
    private readonly Dictionary<int, Structure> hudOwners = new();
    private readonly HashSet<int> hudNonStructures = new();
    private readonly HashSet<StructureKey> destroyedHudKeys = new();
    private readonly Dictionary<StructureKey, PathMaterial> structureMaterials = new();
    private readonly Dictionary<StructureKey, System.Numerics.Vector3[][]> heldWires = new();
    private readonly Dictionary<StructureKey, PathHull> heldHulls = new();
    private readonly Dictionary<StructureKey, List<(double Time, Vector3 Position, Vector3 Angular)>> motionHistory = new();
    private readonly SlipBallAccelerationFilter slipBallAccelerations = new();
    private readonly SlipBallSupportNormal slipBallSupport = new();
    private readonly HashSet<StructureKey> slipBallSupportStructures = [];
    private bool slipBallSupportCounted = true;

    public StructureTelemetry(
        FlightObservationStream session,
        PlayerController controller,
        Rigidbody body,
        MelonLoader.MelonLogger.Instance logger,
        bool ironBootsEnabled,
        float ironBootsVerticalVelocityThreshold)
    {
        this.session = session;
        this.controller = controller;
        this.body = body;
        this.logger = logger;
        this.ironBootsEnabled = ironBootsEnabled;
        // The gate holds the vertical-velocity threshold; the enabled flag is kept separately on
        // the instance.
        ironBootsGate = new IronBootsContactGate(ironBootsVerticalVelocityThreshold);
        actor = controller.ActorNo;
        PlayerPhysics physics = controller.PlayerPhysics;
        SphereCollider? foot = physics.FootCollider;
        CapsuleCollider? pill = physics.pillBodyCollider;
        // A missing foot or pill collider leaves its id at 0 instead of failing construction.
        footId = foot == null ? 0 : foot.GetInstanceID();
        capsuleId = pill == null ? 0 : pill.GetInstanceID();
        // Shared across the three AddObserver calls, because the main body and the colliders'
        // attached rigidbodies may be the same object.
        HashSet<int> seen = new();
        try
        {
            AddObserver(body, seen);
            AddObserver(foot == null ? null : foot.attachedRigidbody, seen);
            AddObserver(pill == null ? null : pill.attachedRigidbody, seen);
        }
        catch (Exception error)
        {
            // A failure here marks contact observation failed, so ReportContact ignores every
            // later collision and Sample reports contacts as unavailable.
            contactFailed = true;
            ReportFailure("local_collision_observer", error);
        }
    }

    public StructureFrame Sample(long tick, PhysicsState playerState, double playerSampleSeconds)
    {
        // The per-tick impulse set is cleared before any other step, so impulses never carry over
        // from an earlier tick.
        impulsesThisTick.Clear();
        SampleIronBootsVelocity(tick);
        RefreshCombatSource();
        ExpireInvalidContacts();
        touchingKeys.Clear();
        // Every live contact on a tracked structure renews its lease to 100 ticks ahead; for
        // example, a contact seen at tick 500 sets Until to 600.
        foreach (ActiveContact contact in contacts.Values)
        {
            StructureKey? key = contact.Last.Structure;
            if (key.HasValue && tracked.TryGetValue(key.Value, out Tracked? item))
            {
                item.Until = tick + KeepAfterRelevanceTicks;
                touchingKeys.Add(key.Value);
            }
        }

        expired.Clear();
        List<Tracked> ordered = new();
        foreach (Tracked item in tracked.Values)
        {
            if (!IsActive(item))
                expired.Add(item.Key);
            else
            {
                // Once the lease has lapsed, the structure is renewed only when a local joint
                // modifier was observed and still has an attached body.
                if (item.Until < tick)
                {
                    JointControl? modifier = item.LocalModifierObserved
                        ? item.Structure.ActiveJointControl : null;
                    if (modifier == null || modifier.AttachedBody == null)
                    {
                        // Keep a structure that still has colliders in the local overlap set.
                        if (hudNearby.ContainsKey(item.Key))
                            continue;
                        // Lapsed structures with no attached modifier and no nearby colliders are
                        // dropped.
                        expired.Add(item.Key); continue;
                    }
                    item.Until = tick + KeepAfterRelevanceTicks;
                }
                ordered.Add(item);
            }
        }

        // Destroyed structures invalidate their impact capture before Forget removes their state.
        foreach (StructureKey key in expired)
        {
            if (tracked[key].Destroyed)
                InvalidateImpactCapture(key);
            Forget(key);
        }
        // The fixed capture must start before ReadFixedStructureMotion runs in the query below.
        StartFixedCapture(tick, playerState, playerSampleSeconds);

        // Order of priority: touching first, then locally modified, then non-combat-only (false
        // sorts before true), then the latest lease, then instance id as a deterministic
        // tie-break. Only 16 are read, and reads that return null are dropped by OfType.
        StructureMotion[] active = [.. ordered
            .OrderByDescending(item => touchingKeys.Contains(item.Key))
            .ThenByDescending(item => item.LocalModifierObserved)
            .ThenBy(item => item.CombatOnly)
            .ThenByDescending(item => item.Until).ThenBy(item => item.Key.InstanceId).Take(MaxSnapshots)
            .Select(item => ReadFixedStructureMotion(item.Structure, item.Key, item.Name))
            .OfType<StructureMotion>()];
        sampledKeys.Clear();
        foreach (StructureMotion item in active)
            sampledKeys.Add(item.Key);

        // Requested bodies use up the nearby budget first; if MaxNearby were 8 and 3 requested
        // bodies were sampled, only 5 broad slots would remain.
        int requestedSamples = SampleRequestedBodies();
        bool broadSampled = SampleNearby(MaxNearby - requestedSamples);

        // Flags in order: combat source available, broad sampling done, tracked set truncated past
        // 16, contact observation live, requested bodies at the cap.
        return new(
            active,
            !nearbyFailed && combatManager != null,
            broadSampled,
            ordered.Count > MaxSnapshots,
            !contactFailed && observers.Count > 0,
            requestedBodies.Count >= MaxNearby);
    }

    /// <summary>
    /// Entry point for collision callbacks. Once disposed or after any failure, all later contacts
    /// are ignored.
    /// </summary>
    public void ReportContact(int receiverId, UnityEngine.Collision collision, string phase)
    {
        if (disposed || contactFailed)
            return;
        try
        {
            ObserveContact(receiverId, collision, phase);
        }
        catch (Exception error)
        {
            contactFailed = true;
            ReportFailure("local_collision_observer", error);
            // Open contacts are closed with the reason observer_failed, so none stays active after
            // observation stops.
            CloseContacts(default, "observer_failed");
        }
    }

    /// <summary>
    /// Builds a collider's shape, its collider-to-root frame and, when a reference body is given,
    /// its root-to-reference frame. Frame changes alone do not create a new descriptor; they are
    /// returned as per-call overrides.
    /// </summary>
    private ColliderFrameReference CaptureCollider(
        Collider collider,
        Rigidbody? attached,
        StructureKey? key,
        Transform root,
        Rigidbody? reference,
        bool sampleMesh = false)
    {
        Transform visual = collider.transform;
        Transform? parent = visual.parent;
        // When the root is the collider's own transform, the frame is identity and the matrix
        // product is not computed.
        AffineFrame colliderToRoot = Frame(root == visual
            ? Matrix4x4.identity : root.worldToLocalMatrix * visual.localToWorldMatrix);
        AffineFrame? rootToReference = null;
        if (reference != null)
        {
            Transform referenceTransform = reference.transform;
            // Built from position and rotation with unit scale, so any scale on the reference
            // body's transform is left out of the root-to-reference frame.
            Matrix4x4 referenceToWorld = Matrix4x4.TRS(
                referenceTransform.position,
                referenceTransform.rotation,
                Vector3.one);
            rootToReference = Frame(referenceToWorld.inverse * root.localToWorldMatrix);
        }
        (int Collider, StructureKey? Key) identity = (collider.GetInstanceID(), key);
        descriptors.TryGetValue(identity, out ColliderDescriptorObservation? observation);
        ColliderShape shape = ReadShape(collider);
        // Only convex meshes get outline handling. ReadShape sets MeshBounds only when a baked
        // outline exists for the mesh name.
        if (shape.Convex == true && shape.MeshBounds is MeshLocalBounds bounds)
        {
            ColliderShape? existingShape = observation?.Descriptor.Shape;
            // Only an exact current descriptor match may carry a previously sampled contour.
            MeshEdge[]? bakedEdges = sampleMesh
                ? FlightBakedWireframes.Match(
                    shape,
                    session.GameVersion,
                    FlightRuntime.ToVec3(visual.lossyScale))
                : null;
            if (bakedEdges != null)
                shape = shape with { MeshEdges = bakedEdges };
            else if (existingShape != null
                && (existingShape.MeshEdges != null || existingShape.MeshContours != null)
                && (!sampleMesh || existingShape.MeshEdges == null)
                && existingShape with
                {
                    MeshContours = null,
                    MeshEdges = null,
                } == shape)
                shape = existingShape;
            else if (sampleMesh)
                // No shipped geometry matches these bounds yet. Sample once.
                shape = shape with
                {
                    MeshContours = CaptureMeshContours(collider, attached, bounds),
                };
        }
        ColliderDescriptor current = new(
            identity.Collider,
            attached == null ? null : attached.GetInstanceID(),
            key,
            root.GetInstanceID(),
            reference == null ? null : reference.GetInstanceID(),
            parent == null ? null : parent.GetInstanceID(),
            shape,
            colliderToRoot,
            rootToReference);
        // The comparison copies the old frames into the new descriptor, so only a change in ids or
        // shape registers a new observation with the session.
        if (observation == null || observation.Descriptor != current with
            {
                ColliderToRoot = observation.Descriptor.ColliderToRoot,
                RootToReferenceBody = observation.Descriptor.RootToReferenceBody,
            })
        {
            observation = session.CaptureCollider(Time.frameCount, current);
            descriptors[identity] = observation;
        }
        ColliderDescriptor descriptor = observation.Descriptor;
        long stamp = observation.Stamp.Sequence;
        // Each frame is returned only when it differs from the descriptor's baseline by more than
        // the tolerance; otherwise it is null and the baseline applies.
        return new ColliderFrameReference(
            stamp,
            NearlyEqual(descriptor.ColliderToRoot, colliderToRoot) ? null : colliderToRoot,
            rootToReference.HasValue && !NearlyEqual(descriptor.RootToReferenceBody, rootToReference.Value)
                ? rootToReference.Value : null,
            observation);
    }

    /// <summary>
    /// Collider types are tried in a fixed order. Any other type gives an "unsupported" shape with
    /// every field null.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.ColliderShapes.cs
    private ColliderShape ReadShape(Collider collider)
    {
        if (collider.TryCast<BoxCollider>() is { } box)
            return new("box", FlightRuntime.ToVec3(box.center), FlightRuntime.ToVec3(box.size),
                null, null, null, null, null, null, null, null, null, null);
        if (collider.TryCast<SphereCollider>() is { } sphere)
            return new("sphere", FlightRuntime.ToVec3(sphere.center), null, sphere.radius,
                null, null, null, null, null, null, null, null, null);
        if (collider.TryCast<CapsuleCollider>() is { } capsule)
            return new("capsule", FlightRuntime.ToVec3(capsule.center), null,
                capsule.radius, capsule.height, capsule.direction, null, null, null, null, null, null, null);
        if (collider.TryCast<MeshCollider>() is { } mesh)
        {
            Mesh? shared = mesh.sharedMesh;
            ColliderShape result = new(
                "mesh", null, null, null, null, null,
                shared == null ? null : shared.GetInstanceID(),
                shared == null ? null : shared.name,
                mesh.convex, mesh.cookingOptions.ToString(), null, null, null);
            // Mesh bounds are read only for convex meshes that have a baked outline. If the read
            // fails, the shape is returned without bounds and CaptureCollider then skips outline
            // handling.
            if (shared != null && result.Convex == true
                && FlightBakedWireframes.HasBakedOutline(result.MeshName))
            {
                try
                {
                    Bounds meshBounds = shared.bounds;
                    result = result with
                    {
                        MeshBounds = new(
                            FlightRuntime.ToVec3(meshBounds.center),
                            FlightRuntime.ToVec3(meshBounds.size)),
                    };
                }
                catch (Exception error) { ReportFailure("structure_mesh_bounds", error); }
            }
            return result;
        }
        return new("unsupported", null, null, null, null, null, null, null, null, null, null, null, null);
    }
#endif

    /// <summary>
    /// FlightMeshContours supplies probe segments in collider-local space. Each segment is cast in
    /// world space and the hit is mapped back to local space. A miss returns null for that segment,
    /// and any exception returns an empty array.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.ColliderShapes.cs
    private Vec3[][] CaptureMeshContours(Collider collider, Rigidbody? attached, MeshLocalBounds bounds)
    {
        try
        {
            Matrix4x4 colliderToWorld = ColliderPhysicsFrame(collider, attached);
            Matrix4x4 worldToCollider = colliderToWorld.inverse;
            return FlightMeshContours.Sample(bounds, (start, end) =>
            {
                Vector3 colliderStart = new(start.X, start.Y, start.Z);
                Vector3 colliderEnd = new(end.X, end.Y, end.Z);
                RaycastHit? hit = CastCollider(collider, colliderToWorld, colliderStart, colliderEnd);
                if (hit is not RaycastHit actual)
                    return null;
                Vector3 local = worldToCollider.MultiplyPoint3x4(actual.point);
                return new System.Numerics.Vector3(local.x, local.y, local.z);
            });
        }
        catch (Exception error)
        {
            ReportFailure("structure_mesh_contours", error);
            return [];
        }
    }
#endif

    /// <summary>
    /// Returns the rigidbody pose times the inverse of its transform pose times the collider's
    /// transform matrix. When the rigidbody and its transform agree, this equals the collider's
    /// plain localToWorld matrix.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.ColliderShapes.cs
    private static Matrix4x4 ColliderPhysicsFrame(Collider collider, Rigidbody? attached)
    {
        Matrix4x4 visual = collider.transform.localToWorldMatrix;
        if (attached == null)
            return visual;
        // A rigidbody can be moved independently of its visual wrapper. Preserve the
        // observed visual-to-collider relation but raycast at the rigidbody's own pose.
        Transform visualParent = attached.transform;
        Matrix4x4 currentVisual = Matrix4x4.TRS(
            visualParent.position,
            visualParent.rotation,
            Vector3.one);
        return Matrix4x4.TRS(attached.position, attached.rotation, Vector3.one)
            * currentVisual.inverse * visual;
    }
#endif

    /// <summary>
    /// Maps a collider-local segment into world space and raycasts only against this collider,
    /// limited to the segment length.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.ColliderShapes.cs
    private static RaycastHit? CastCollider(
        Collider collider, Matrix4x4 colliderToWorld, Vector3 start, Vector3 end)
    {
        Vector3 worldStart = colliderToWorld.MultiplyPoint3x4(start);
        Vector3 worldEnd = colliderToWorld.MultiplyPoint3x4(end);
        Vector3 delta = worldEnd - worldStart;
        float distance = delta.magnitude;
        // A zero-length segment returns null without raycasting, which also avoids dividing by
        // zero when normalizing.
        return distance > 0
            && collider.Raycast(new(worldStart, delta / distance), out RaycastHit hit, distance)
                ? hit : null;
    }
#endif

    /// <summary>
    /// Origin comes from transforming the zero point; the axes come from transforming unit vectors,
    /// so they keep any scale and shear.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.ColliderShapes.cs
    private static AffineFrame Frame(Matrix4x4 matrix) => new(
        FlightRuntime.ToVec3(matrix.MultiplyPoint3x4(Vector3.zero)),
        FlightRuntime.ToVec3(matrix.MultiplyVector(Vector3.right)),
        FlightRuntime.ToVec3(matrix.MultiplyVector(Vector3.up)),
        FlightRuntime.ToVec3(matrix.MultiplyVector(Vector3.forward)));
#endif

    /// <summary>
    /// A null baseline never matches, so the caller then reports the frame explicitly.
    /// </summary>
    private static bool NearlyEqual(AffineFrame? baseline, AffineFrame frame) =>
        baseline is { } value
        && Near(value.Origin, frame.Origin)
        && Near(value.XAxis, frame.XAxis)
        && Near(value.YAxis, frame.YAxis)
        && Near(value.ZAxis, frame.ZAxis);

    /// <summary>
    /// Distances are compared squared against the squared tolerance, which avoids a square root.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.ColliderShapes.cs
    private static bool Near(Vec3 a, Vec3 b) =>
        (new Vector3(a.X, a.Y, a.Z) - new Vector3(b.X, b.Y, b.Z)).sqrMagnitude <= FrameToleranceSquared;
#endif

#if REPEATED_COPY // built from StructureTelemetry.ColliderShapes.cs
    private static Pose ReadPose(Rigidbody rigidbody) => new(
        FlightRuntime.ToVec3(rigidbody.position),
        FlightRuntime.ToQuat(rigidbody.rotation));
#endif

#if REPEATED_COPY // built from StructureTelemetry.ColliderShapes.cs
    private static BodyKinematics ReadBody(Rigidbody rigidbody) => new(
        rigidbody.GetInstanceID(),
        ReadPose(rigidbody),
        FlightRuntime.ToVec3(rigidbody.worldCenterOfMass),
        FlightRuntime.ToVec3(rigidbody.linearVelocity),
        FlightRuntime.ToVec3(rigidbody.angularVelocity));
#endif

    /// <summary>
    /// Rejects any non-finite component. It also rejects rotations whose squared length is at most
    /// 1e-6, such as the all-zero quaternion.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.ColliderShapes.cs
    private static bool Valid(BodyKinematics motion)
    {
        Quat q = motion.WorldPose.Rotation;
        return Finite(motion.WorldPose.Position) && Finite(motion.WorldCenterOfMass) &&
            Finite(motion.LinearVelocityWorld) && Finite(motion.AngularVelocityWorld) &&
            float.IsFinite(q.X) && float.IsFinite(q.Y) && float.IsFinite(q.Z) &&
            float.IsFinite(q.W) && q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W > 1e-6f;
    }
#endif

    private static bool Finite(Vec3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
