using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppRUMBLE.MoveSystem;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RumbleFlightTrainer;

/// <summary>One reusable physics scene for both prediction clocks.</summary>
internal sealed class PredictionScene : IDisposable
{
    private const float CellMeters = 6.0F;

    private readonly MelonLogger.Instance logger;
    private Scene scene;
    private PhysicsScene physics;
    /// <summary>
    /// Cloned map colliders, keyed by the source collider's instance id.
    /// </summary>
    private readonly Dictionary<int, GameObject> statics = new();
    /// <summary>
    /// Instance ids that could not be cloned, so they are never retried.
    /// </summary>
    private readonly HashSet<int> rejected = new();
    private readonly HashSet<(int, int, int)> cells = new();
    /// <summary>
    /// Proxies keyed by structure name, so structures with the same name share one entry.
    /// </summary>
    private readonly Dictionary<string, ProxyBody> proxies = new();

    public PredictionScene(MelonLogger.Instance logger) => this.logger = logger;

    public bool Valid => scene.IsValid() && physics.IsValid();
    public int StaticCount => statics.Count;

    public bool Create()
    {
        // A later call after success reuses the existing scene instead of making a second one.
        if (Valid)
            return true;
        try
        {
            // Physics3D local mode gives the scene its own physics scene, so simulating it leaves
            // the game's default physics untouched.
            scene = SceneManager.CreateScene("RumbleFlightTrainer prediction",
                new CreateSceneParameters(LocalPhysicsMode.Physics3D));
            physics = scene.GetPhysicsScene();
            return Valid;
        }
        catch (Exception exception)
        {
            logger.Warning("Prediction scene could not be created: " + exception.Message);
            return false;
        }
    }

    public void Dispose()
    {
        try
        {
            // Unload errors are ignored so the caches below are always cleared and a later Create
            // starts from an empty scene.
            if (scene.IsValid())
                SceneManager.UnloadSceneAsync(scene);
        }
        catch
        {
        }
        statics.Clear();
        rejected.Clear();
        cells.Clear();
        proxies.Clear();
        scene = default;
        physics = default;
    }

    public void Step(float seconds) => physics.Simulate(seconds);

    // Incremental cells ---------------------------------------------------

    /// <summary>Loads the map colliders of the cell holding the point once; returns the cells loaded.</summary>
    public int EnsureAround(Vector3 point, int budget)
    {
        // Floor keeps negative coordinates in the right cell: x = -1 gives -1/6, floored to cell
        // -1, not 0.
        var cell = ((int)Mathf.Floor(point.x / CellMeters),
            (int)Mathf.Floor(point.y / CellMeters),
            (int)Mathf.Floor(point.z / CellMeters));
        // A spent budget returns 0 without claiming the cell, so the cell can load on a later
        // call. A cell that is already claimed also returns 0.
        if (budget <= 0 || !cells.Add(cell))
            return 0;
        Vector3 center = new(
            (cell.Item1 + 0.5F) * CellMeters,
            (cell.Item2 + 0.5F) * CellMeters,
            (cell.Item3 + 0.5F) * CellMeters);
        // The 5.4 m radius exceeds the 5.2 m from a cell's center to its corners, so the query
        // covers the whole cell plus a margin. It searches the live game physics on all layers and
        // ignores triggers.
        foreach (Collider source in Physics.OverlapSphere(center,
            CellMeters * 0.9F, ~0, QueryTriggerInteraction.Ignore))
        {
            if (!IsMapCollider(source))
                continue;
            int id = source.GetInstanceID();
            if (statics.ContainsKey(id) || rejected.Contains(id))
                continue;
            // Clone-or-reject: a missing geometry clone could miss walls and
            // falsely succeed, so unsupported colliders are excluded outright.
            if (!CloneStatic(source))
                rejected.Add(id);
        }
        // Counts the cell even when it held no map colliders, so callers spend budget per cell.
        return 1;
    }

    private static bool IsMapCollider(Collider collider)
    {
        // Triggers and colliders riding a rigidbody are not static map geometry.
        if (collider == null || collider.isTrigger || collider.attachedRigidbody != null)
            return false;
        int layer = collider.gameObject.layer;
        if (layer == 22 || collider.name.StartsWith("Hitbox", StringComparison.Ordinal))
            return false;                       // player hitboxes
        // Anything under a Structure is left out here, because live structures are modelled by
        // ProxyFor instead.
        return collider.GetComponentInParent<Structure>() == null;
    }

    private bool CloneStatic(Collider source)
    {
        try
        {
            var host = new GameObject("p:" + source.name);
            // The host must live in the prediction scene so that only its physics sees the copy.
            SceneManager.MoveGameObjectToScene(host, scene);
            // A fresh root takes the source's world pose and lossy scale.
            var sourceTransform = source.transform;
            host.transform.SetPositionAndRotation(
                sourceTransform.position, sourceTransform.rotation);
            host.transform.localScale = sourceTransform.lossyScale;
            host.layer = source.gameObject.layer;
            if (CopyCollider(source, host) == null)
            {
                UnityEngine.Object.Destroy(host);
                return false;
            }
            statics[source.GetInstanceID()] = host;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Copies a box, sphere, capsule or meshed collider onto the host; null for any other kind.</summary>
    private static Collider? CopyCollider(Collider source, GameObject host)
    {
        Collider copy;
        // TryCast yields null when the collider is not of that type, so the checks below pick the
        // first matching kind.
        var box = source.TryCast<BoxCollider>();
        var sphere = source.TryCast<SphereCollider>();
        var capsule = source.TryCast<CapsuleCollider>();
        var mesh = source.TryCast<MeshCollider>();
        if (box != null)
        {
            var boxCopy = host.AddComponent<BoxCollider>();
            boxCopy.center = box.center;
            boxCopy.size = box.size;
            copy = boxCopy;
        }
        else if (sphere != null)
        {
            var sphereCopy = host.AddComponent<SphereCollider>();
            sphereCopy.center = sphere.center;
            sphereCopy.radius = sphere.radius;
            copy = sphereCopy;
        }
        else if (capsule != null)
        {
            var capsuleCopy = host.AddComponent<CapsuleCollider>();
            capsuleCopy.center = capsule.center;
            capsuleCopy.radius = capsule.radius;
            capsuleCopy.height = capsule.height;
            capsuleCopy.direction = capsule.direction;
            copy = capsuleCopy;
        }
        else if (mesh != null && mesh.sharedMesh != null)
        {
            var meshCopy = host.AddComponent<MeshCollider>();
            meshCopy.convex = mesh.convex;
            meshCopy.sharedMesh = mesh.sharedMesh;
            copy = meshCopy;
        }
        else
        {
            return null;
        }
        // Copies keep the source's physics material, so bounce and friction match the original
        // surface.
        copy.isTrigger = false;
        copy.sharedMaterial = source.sharedMaterial;
        copy.contactOffset = source.contactOffset;
        return copy;
    }

    // Proxies -------------------------------------------------------------

    /// <summary>Lazily built kinematic proxy of one live structure; null when impossible.</summary>
    public ProxyBody? ProxyFor(Structure source)
    {
        string name = source.resourceName ?? source.gameObject.name;
        // Unity's null check on Object causes a proxy whose host was destroyed to be rebuilt.
        if (proxies.TryGetValue(name, out var existing) && existing.Object != null)
            return existing;
        try
        {
            var body = source.Rigidbody;
            // Without a rigidbody no host is created and nothing is cached.
            if (body == null)
                return null;
            var host = new GameObject("proxy:" + name);
            SceneManager.MoveGameObjectToScene(host, scene);
            host.transform.SetPositionAndRotation(body.transform.position, body.transform.rotation);
            host.transform.localScale = body.transform.lossyScale;
            host.layer = body.gameObject.layer;
            // Clones pair with the colliders' ACTUAL owning transforms: every
            // non-trigger collider below the root, not just the root's own.
            Vector3 rootScale = body.transform.lossyScale;
            int cloned = 0;
            foreach (var child in body.GetComponentsInChildren<Collider>())
            {
                // Only colliders owned by this rigidbody are copied; ones under a nested rigidbody
                // are skipped.
                if (child == null || child.isTrigger || child.attachedRigidbody != body)
                    continue;
                GameObject owner;
                if (child.transform == body.transform)
                {
                    // Colliders on the root itself go straight onto the host, which already has
                    // the root's pose and scale.
                    owner = host;
                }
                else
                {
                    owner = new GameObject("c:" + child.name);
                    // The child object is parented first and then given the child's world pose,
                    // which reproduces its offset from the root.
                    owner.transform.SetParent(host.transform, false);
                    owner.transform.SetPositionAndRotation(
                        child.transform.position, child.transform.rotation);
                    // Local scale compensates for the root's lossy scale.
                    Vector3 childScale = child.transform.lossyScale;
                    // Dividing by the root's lossy scale restores the child's world scale under
                    // the host: a child of 2 under a root of 0.5 gets local 4, and 4 × 0.5 = 2.
                    owner.transform.localScale = new Vector3(
                        Safe(childScale.x, rootScale.x), Safe(childScale.y, rootScale.y),
                        Safe(childScale.z, rootScale.z));
                    owner.layer = child.gameObject.layer;
                }
                if (CopyCollider(child, owner) != null)
                    cloned++;
            }
            // A structure with no copyable collider gets no proxy and is not cached, so the next
            // call tries again.
            if (cloned == 0)
            {
                UnityEngine.Object.Destroy(host);
                return null;
            }
            var clone = host.AddComponent<Rigidbody>();
            // Match the live kinematics that steer the solver: mass, damping,
            // velocity limits, depenetration velocity, deactivation threshold.
            clone.mass = body.mass;
            clone.useGravity = body.useGravity;
            clone.linearDamping = body.linearDamping;
            clone.angularDamping = body.angularDamping;
            clone.maxAngularVelocity = body.maxAngularVelocity;
            clone.maxLinearVelocity = body.maxLinearVelocity;
            clone.maxDepenetrationVelocity = body.maxDepenetrationVelocity;
            clone.sleepThreshold = body.sleepThreshold;
            clone.solverIterations = body.solverIterations;
            clone.solverVelocityIterations = body.solverVelocityIterations;
            clone.collisionDetectionMode = body.collisionDetectionMode;
            clone.constraints = body.constraints;
            // Park, called just below, makes the body kinematic again until Reset.
            clone.isKinematic = false;
            clone.centerOfMass = body.centerOfMass;
            clone.inertiaTensor = body.inertiaTensor;
            clone.inertiaTensorRotation = body.inertiaTensorRotation;

            var proxy = new ProxyBody { Object = host, Body = clone, Type = name };
            // Parks the new proxy so it waits far below until Reset places it.
            proxy.Park();
            proxies[name] = proxy;
            return proxy;
        }
        catch (Exception exception)
        {
            logger.Warning("Prediction proxy for " + name + " could not be built: " + exception.Message);
            return null;
        }
    }

    /// <summary>Child lossy per parent lossy ratio; parent-free axes keep the world value.</summary>
    private static float Safe(float world, float parent)
        => MathF.Abs(parent) < 1.0e-5F ? world : world / parent;
}

/// <summary>One kinematic proxy; reset is isKinematic=false, clone assignment, then wake.</summary>
internal sealed class ProxyBody
{
    public GameObject Object = null!;
    public Rigidbody Body = null!;
    public string Type = "";

    /// <summary>
    /// Clears kinematic mode before assigning velocities so they take effect in the next Step.
    /// WakeUp makes a sleeping body simulate again.
    /// </summary>
    public void Reset(PredictionState state)
    {
        Body.isKinematic = false;
        Body.position = state.Position;
        Body.rotation = state.Rotation;
        Body.linearVelocity = state.Velocity;
        Body.angularVelocity = state.Spin;
        Body.WakeUp();
    }

    public void Park()
    {
        Body.isKinematic = true;
        Body.position = Parked;
    }

    /// <summary>
    /// All parked proxies share this single point, 5000 m below the origin.
    /// </summary>
    private static readonly Vector3 Parked = new(0F, -5000F, 0F);
}
