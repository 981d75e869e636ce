// Stand-in for the engine's physics. Bodies and colliders keep what is set on them; queries are
// answered from the colliders' world bounds (boxes as oriented boxes, spheres and capsules as
// such), and a scene step moves non-kinematic bodies under gravity. No solver: the host reports
// collisions itself through GameObject.SendMessage.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum SimulationMode { FixedUpdate = 0, Update = 1, Script = 2 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezePosition = 14, FreezeAll = 126 }
    public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }

    public class PhysicsMaterial : Object
    {
        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public float sleepThreshold { get; set; } = 0.005f;
        // Force added since the last simulation step, as mass times velocity change over the step.
        internal Vector3 accumulatedForce, accumulatedTorque;
        public Vector3 GetAccumulatedForce(float step) => accumulatedForce;
        public Vector3 GetAccumulatedTorque(float step) => accumulatedTorque;
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        private bool sleeping;
        public bool IsSleeping() => sleeping;
        /// <summary>
        /// Sleeping is only a flag in this stub: Simulate still moves a sleeping body and AddForce
        /// does not clear it, while Unity leaves a sleeping body at rest until something wakes it,
        /// as AddForce does.
        /// </summary>
        public void Sleep() => sleeping = true;
        public void WakeUp() => sleeping = false;
        /// <summary>
        /// Moves the transform at once, unlike Unity, which moves the body during the next
        /// simulation step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        public Vector3 GetPointVelocity(Vector3 point) => linearVelocity + Vector3.Cross(angularVelocity, point - worldCenterOfMass);
        /// <summary>
        /// Velocity changes at once here, even on a kinematic body, while Unity applies added force
        /// during the next simulation step and ignores it on kinematic bodies.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            var dt = Time.fixedDeltaTime;
            linearVelocity += mode switch
            {
                ForceMode.Force => force * (dt / mass),
                ForceMode.Impulse => force / mass,
                ForceMode.Acceleration => force * dt,
                _ => force,
            };
            accumulatedForce += mode switch
            {
                ForceMode.Force => force,
                ForceMode.Impulse => force / dt,
                ForceMode.Acceleration => force * mass,
                _ => force * (mass / dt),
            };
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get => sharedMaterial ??= new PhysicsMaterial(); set => sharedMaterial = value; }
        public float contactOffset { get; set; } = 0.01f;
        public Rigidbody attachedRigidbody => owner?.GetComponentInParent<Rigidbody>();
        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 LocalHalfExtents => Vector3.one * 0.5f;

        public Bounds bounds
        {
            get
            {
                var m = transform.localToWorldMatrix;
                var c = m.MultiplyPoint3x4(LocalCenter);
                var h = LocalHalfExtents;
                var ext = new Vector3(
                    Math.Abs(m.m00) * h.x + Math.Abs(m.m01) * h.y + Math.Abs(m.m02) * h.z,
                    Math.Abs(m.m10) * h.x + Math.Abs(m.m11) * h.y + Math.Abs(m.m12) * h.z,
                    Math.Abs(m.m20) * h.x + Math.Abs(m.m21) * h.y + Math.Abs(m.m22) * h.z);
                return new Bounds(c, ext * 2f);
            }
        }

        /// <summary>Closest point on the collider's oriented box to <paramref name="point"/>.</summary>
        public Vector3 ClosestPoint(Vector3 point)
        {
            // Spheres, capsules and meshes are clamped to their box here, so a point off the
            // corner of a sphere collider gets that box corner, while Unity returns the nearest
            // point on the true shape.
            var local = transform.InverseTransformPoint(point) - LocalCenter;
            var h = LocalHalfExtents;
            var clamped = new Vector3(Math.Clamp(local.x, -h.x, h.x), Math.Clamp(local.y, -h.y, h.y), Math.Clamp(local.z, -h.z, h.z));
            return transform.TransformPoint(clamped + LocalCenter);
        }

        /// <summary>
        /// Every shape is tested as its box here, and a ray that starts inside the box hits at
        /// distance 0 with a zero normal, while Unity reports no hit for a collider the ray starts
        /// inside.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            var toLocal = transform.worldToLocalMatrix;
            var o = toLocal.MultiplyPoint3x4(ray.origin) - LocalCenter;
            var d = toLocal.MultiplyVector(ray.direction);
            var h = LocalHalfExtents;
            float tMin = 0f, tMax = float.MaxValue; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (Math.Abs(o[i]) > h[i]) return false; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            var distance = tMin * (transform.localToWorldMatrix.MultiplyVector(d)).magnitude / Math.Max(ray.direction.magnitude, 1e-9f);
            if (distance > maxDistance) return false;
            var n = Vector3.zero;
            if (axis >= 0) n[axis] = sign;
            hit = new RaycastHit { point = ray.origin + ray.direction.normalized * distance, distance = distance, normal = transform.TransformDirection(n).normalized, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalHalfExtents => size * 0.5f;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalHalfExtents => Vector3.one * radius;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalHalfExtents
        {
            get { var h = Vector3.one * radius; h[direction] = Math.Max(height * 0.5f, radius); return h; }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
        /// <summary>
        /// The mesh counts only as its bounds box, and a missing mesh as a single point at the
        /// local origin, unlike Unity, which tests the mesh's triangles.
        /// </summary>
        internal override Vector3 LocalCenter => sharedMesh?.bounds.center ?? Vector3.zero;
        internal override Vector3 LocalHalfExtents => sharedMesh?.bounds.extents ?? Vector3.zero;
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public Transform transform => collider?.transform;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 impulse { get; set; }
        public float separation { get; set; }
        public Collider thisCollider { get; set; }
        public Collider otherCollider { get; set; }
    }

    /// <summary>A collision report; the host builds it and sends it to the receiving object.</summary>
    public class Collision
    {
        public ContactPoint[] contacts { get; set; } = Array.Empty<ContactPoint>();
        public Collider collider { get; set; }
        public Vector3 impulse { get; set; }
        public Vector3 relativeVelocity { get; set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public int contactCount => contacts.Length;
        /// <summary>Set when the receiver is the pair's other collider.</summary>
        public bool Flipped { get; set; }
        public ContactPairHeader m_Header { get; set; }
        public ContactPair m_Pair { get; set; }
        public ContactPoint GetContact(int index) => contacts[index];
        public int GetContacts(ContactPoint[] buffer)
        {
            var n = Math.Min(buffer.Length, contacts.Length);
            Array.Copy(contacts, buffer, n);
            return n;
        }
    }

    /// <summary>The two bodies of a native contact pair.</summary>
    public struct ContactPairHeader
    {
        public Vector3 m_ThisBodyLinearVelocity;
        public Vector3 m_OtherBodyLinearVelocity;
    }

    /// <summary>The two colliders of a native contact pair.</summary>
    public struct ContactPair
    {
        public Collider collider;
        public Collider otherCollider;
        public EntityId m_ColliderID;
        public EntityId m_OtherColliderID;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
    }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    public class ConfigurableJoint : Joint
    {
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public Vector3 targetPosition { get; set; }
        public Vector3 targetVelocity { get; set; }
    }

    public readonly struct PhysicsScene
    {
        private readonly SceneManagement.SceneData scene;
        internal PhysicsScene(SceneManagement.SceneData scene) => this.scene = scene;
        public bool IsValid() => scene is { Loaded: true };

        /// <summary>Moves each non-kinematic body of this scene by its velocity under gravity.</summary>
        public void Simulate(float step)
        {
            // No contacts, damping, drag, constraints or sleeping are applied here, unlike Unity's
            // Simulate, which also resolves collisions.
            if (!IsValid()) return;
            foreach (var body in scene.Objects.SelectMany(o => o.GetComponentsInChildren<Rigidbody>()).Distinct())
            {
                if (body.isKinematic) continue;
                if (body.useGravity) body.linearVelocity += Physics.gravity * step;
                body.position += body.linearVelocity * step;
                var w = body.angularVelocity;
                if (w.sqrMagnitude > 0f) body.rotation = Quaternion.AngleAxis(w.magnitude * step * Mathf.Rad2Deg, w) * body.rotation;
                body.accumulatedForce = body.accumulatedTorque = Vector3.zero;
            }
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        public static float bounceThreshold { get; set; } = 2f;
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        public static bool autoSyncTransforms { get; set; }
        /// <summary>
        /// Empty here, unlike Unity, where it pushes pending Transform changes into the physics
        /// engine; these queries read transforms directly, so there is nothing to push.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>
        /// UseGlobal always lets triggers through here, with no global setting behind it as Unity
        /// has.
        /// </summary>
        internal static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
            SceneManagement.SceneManager.AllComponents<Collider>()
                .Where(c => c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0 &&
                            !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, triggers))
                if (c.Raycast(ray, out var hit, maxDistance)) hits.Add(hit);
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, triggers);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, triggers).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius + 1e-8f).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            var found = OverlapSphere(position, radius, layerMask, triggers);
            var n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, triggers).Length > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -1,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            // Samples nine spheres along the segment, so a thin collider lying between samples can
            // be missed, unlike Unity's exact capsule test.
            for (int i = 0; i <= 8; i++)
                if (CheckSphere(Vector3.Lerp(start, end, i / 8f), radius, layerMask, triggers)) return true;
            return false;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = -1,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            // Compares the axis-aligned bounds of the rotated box with each collider's bounds, so
            // it can report overlaps that Unity's exact oriented test would not.
            var box = new Bounds(center, Vector3.zero);
            foreach (var sx in new[] { -1f, 1f }) foreach (var sy in new[] { -1f, 1f }) foreach (var sz in new[] { -1f, 1f })
                box.Encapsulate(center + orientation * new Vector3(sx * halfExtents.x, sy * halfExtents.y, sz * halfExtents.z));
            return Colliders(layerMask, triggers).Any(c => c.bounds.Intersects(box));
        }

        /// <summary>Penetration of two colliders placed at the given poses, from their oriented boxes' world bounds.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            var a = PlacedBounds(colliderA, positionA, rotationA);
            var b = PlacedBounds(colliderB, positionB, rotationB);
            direction = Vector3.zero; distance = 0f;
            if (!a.Intersects(b)) return false;
            float best = float.MaxValue;
            // The direction found is always one of the world axes, taken from the bounds overlap,
            // while Unity finds the shortest separation between the actual shapes; bounds that
            // only touch give false.
            for (int i = 0; i < 3; i++)
            {
                float push = b.max[i] - a.min[i], pull = a.max[i] - b.min[i];
                if (push < best) { best = push; var d = Vector3.zero; d[i] = 1f; direction = d; }
                if (pull < best) { best = pull; var d = Vector3.zero; d[i] = -1f; direction = d; }
            }
            distance = best;
            return best > 0f;
        }

        private static Bounds PlacedBounds(Collider c, Vector3 position, Quaternion rotation)
        {
            var m = Matrix4x4.TRS(position, rotation, c.transform.lossyScale);
            var center = m.MultiplyPoint3x4(c.LocalCenter);
            var result = new Bounds(center, Vector3.zero);
            var h = c.LocalHalfExtents;
            foreach (var sx in new[] { -1f, 1f }) foreach (var sy in new[] { -1f, 1f }) foreach (var sz in new[] { -1f, 1f })
                result.Encapsulate(m.MultiplyPoint3x4(c.LocalCenter + new Vector3(sx * h.x, sy * h.y, sz * h.z)));
            return result;
        }
    }

    /// <summary>A set of layers as bits; the names of the 32 layers are the host's to set.</summary>
    public struct LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
        public int value;
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(names, name);
        public static string LayerToName(int layer) => layer is >= 0 and < 32 ? names[layer] : "";
        /// <summary>Host side: names a layer, as the project settings do.</summary>
        public static void SetLayerName(int layer, string name) => names[layer] = name;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
    }
}
