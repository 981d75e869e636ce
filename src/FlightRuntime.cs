using System;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using PlayerMovement = Il2CppRUMBLE.Players.Subsystems.PlayerMovement;
using PlayerVR = Il2CppRUMBLE.Players.Subsystems.PlayerVR;

namespace RumbleFlightTrainer;

/// <summary>
/// Owns one capture session for the local player. At most one instance is current at a time, and a
/// replaced instance turns its entry points into no-ops.
/// </summary>
internal sealed partial class FlightRuntime
{
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    public const string Gym = "Gym";
#endif

    /// <summary>
    /// Registration of the injected Il2Cpp type happens once per process, not once per session.
    /// </summary>
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private static bool observerRegistered;
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private static FlightRuntime? current;
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private readonly Scene scene;
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private readonly string sceneExitReason;
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private readonly Rigidbody body;
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private readonly MelonLogger.Instance logger;
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private readonly FlightGameHooks hooks;
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private Action<TraceRecord>? trainer;
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private Action<string>? stopTrainer;
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private int? frameProcessed;
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private int? originId;
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private bool originObserved;
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private string? pendingStop;
#endif
    private Rigidbody? supportVrBody;
    private ConfigurableJoint? supportJoint;

    private FlightRuntime(
        Scene scene,
        PlayerController controller,
        PlayerMovement movement,
        Rigidbody body,
        MelonLogger.Instance logger,
        float ironBootsVerticalVelocityThreshold,
        bool observeModifierSteps,
        bool flickDisplay)
    {
        this.scene = scene;
        // This is the reason code used when the active scene stops matching the scene this session
        // was opened for.
        sceneExitReason = scene.name == Gym ? "left_active_gym" : "left_active_map";
        this.body = body;
        this.logger = logger;
        Controller = controller;
        Movement = movement;
        hooks = FlightGameHooks.Install(logger);
        // If building the stream or telemetry throws, the hooks are disposed before rethrowing.
        // Nothing is stored in current yet, so nothing else would release them.
        try
        {
            if (!observerRegistered)
            {
                ClassInjector.RegisterTypeInIl2Cpp<FlightContactObserver>();
                observerRegistered = true;
            }
            var metadata = new CaptureMetadata(
                Application.version,
                controller.ActorNo,
                hooks.StructureCollisionProbeInstalled,
                hooks.EnvironmentCollisionProbeInstalled);
            Observations = new FlightObservationStream(metadata);
            Observations.ObservationCaptured += Publish;
            Telemetry = new StructureTelemetry(Observations, controller, body, logger, scene.name == Gym, ironBootsVerticalVelocityThreshold)
            {
                ObserveFlickDisplay = flickDisplay,
                ObserveModifierSteps = observeModifierSteps,
            };
        }
        catch
        {
            hooks.Dispose();
            throw;
        }
    }

#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    public PlayerController Controller { get; }
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    public PlayerMovement Movement { get; }
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    public int PhysicsBodyInstanceId => body.GetInstanceID();
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    public FlightObservationStream Observations { get; }
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    public StructureTelemetry? Telemetry { get; private set; }
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    public Transform? Origin { get; private set; }
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    public static StructureTelemetry? ActiveTelemetry => current?.Telemetry;
#endif

#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    public static bool IsTrainerMap(string name) => name is Gym or "Park";
#endif

    /// <summary>
    /// Installs the game hooks ahead of the first runtime.
    /// </summary>
    public static void Prepare(MelonLogger.Instance logger) => FlightGameHooks.Install(logger);

    public static FlightRuntime? TryOpenTrainer(
        Scene scene,
        MelonLogger.Instance logger,
        float ironBootsVerticalVelocityThreshold,
        bool observeModifierSteps,
        bool flickDisplay) =>
        IsTrainerMap(scene.name) ? TryOpen(scene, logger, ironBootsVerticalVelocityThreshold, observeModifierSteps, flickDisplay) : null;

    private static FlightRuntime? TryOpen(
        Scene scene,
        MelonLogger.Instance logger,
        float ironBootsVerticalVelocityThreshold,
        bool observeModifierSteps,
        bool flickDisplay)
    {
        // An instance still valid for this scene and player is reused. Otherwise the old one is
        // stopped, which clears current before a new one is built.
        if (current is not null)
        {
            if (current.IsCurrent(scene))
                return current;
            current.StopTrainer("local_player_changed_or_unavailable");
        }
        var controller = FindLocalController();
        var movement = controller?.PlayerMovement;
        var body = controller?.PlayerPhysics?.PhysicsRigidbody;
        // Returns null without touching current when the local player is not ready, so a later
        // call can retry.
        if (controller == null || movement == null || body == null)
            return null;
        return current = new FlightRuntime(
            scene,
            controller,
            movement,
            body,
            logger,
            ironBootsVerticalVelocityThreshold,
            observeModifierSteps,
            flickDisplay);
    }

#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    public void AttachTrainer(Action<TraceRecord> observe, Action<string> stop)
    {
        trainer = observe;
        stopTrainer = stop;
    }
#endif

    public void DetachTrainer()
    {
        // The callbacks are cleared first so that no observation reaches the trainer during
        // release.
        trainer = null;
        stopTrainer = null;
        Release();
    }

    private void Release()
    {
        // Only the current instance tears down. Repeated calls and calls from a replaced instance
        // do nothing.
        if (!ReferenceEquals(current, this))
            return;
        current = null;
        Observations.ObservationCaptured -= Publish;
        ReleaseTelemetry();
        hooks.Dispose();
    }

#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    public bool BeginFrame()
    {
        if (!ReferenceEquals(current, this))
            return false;
        var frame = Time.frameCount;
        // The checks run at most once per rendered frame. Later calls in the same frame report the
        // session as still open.
        if (frameProcessed == frame)
            return true;
        frameProcessed = frame;
        var active = SceneManager.GetActiveScene();
        // A stop requested during a fixed step is carried out here, outside the physics step.
        var stop = pendingStop ?? (active != scene ? sceneExitReason : IsCurrent(active) ? null : "local_player_changed_or_unavailable");
        if (stop is not null)
        {
            StopTrainer(stop);
            return false;
        }
        Origin = Controller.PlayerVR is var playerVr && playerVr != null ? playerVr.Origin : null;
        var originId = Origin != null ? Origin.GetInstanceID() : default(int?);
        // The first frame only records the origin. A later change, including to or from no origin,
        // resets contacts and starts a new segment.
        if (originObserved && this.originId != originId)
        {
            Telemetry?.ResetContacts();
            Observations.StartSegment(frame, "melon_late_update", "tracking_origin_instance_changed");
        }
        this.originId = originId;
        originObserved = true;
        Observations.FlushBreaks();
        // Flushing can publish an observation whose handler stops the session, so ownership is
        // checked again.
        return ReferenceEquals(current, this);
    }
#endif

    public void FixedUpdate()
    {
        if (!ReferenceEquals(current, this) || pendingStop is not null)
            return;
        try
        {
            var active = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            if (!IsCurrent(active))
            {
                // This only records the reason. The stop itself runs in the next BeginFrame.
                pendingStop = active != scene ? sceneExitReason : "local_player_changed_or_unavailable";
                return;
            }
            Observations.FlushBreaks();
            // Flushing may have stopped the session through Publish.
            if (!ReferenceEquals(current, this))
                return;

            var frame = Time.frameCount;
            var sampleTime = Observations.ElapsedSeconds;
            var deltaTime = Time.fixedDeltaTime;
            var grounded = Movement.IsGrounded();
            var externalForcesApplied = Physics.simulationMode == SimulationMode.FixedUpdate;
            var liveMass = body.isKinematic ? default(float?) : body.mass;
            // Gravity impulse for one step. It is set only when physics steps in FixedUpdate and
            // the body is dynamic with gravity on. With gravity (0, -9.81, 0), mass 40 and a 0.02
            // s step it is (0, -7.848, 0).
            Vec3? gravityIncrement = externalForcesApplied && liveMass is { } mass && body.useGravity
                ? ToVec3(Physics.gravity * (mass * deltaTime))
                : null;
            // The final flag is true only while airborne, with a live mass of exactly 40 and a
            // support joint that passes HasValidatedSupportJoint.
            var physics = new PhysicsState(
                Time.fixedTimeAsDouble,
                deltaTime,
                new Pose(ToVec3(body.position), ToQuat(body.rotation)),
                ToVec3(body.worldCenterOfMass),
                ToVec3(body.linearVelocity),
                ToVec3(body.angularVelocity),
                grounded,
                gravityIncrement,
                externalForcesApplied && !grounded && liveMass == 40f && HasValidatedSupportJoint());
            StructureFrame? structureFrame = null;
            try
            {
                structureFrame = Telemetry?.Sample(Observations.NextPhysicsTick, physics, sampleTime);
            }
            catch (Exception caught)
            {
                // A telemetry failure drops only the telemetry. The physics sample is still
                // captured, without a structure frame.
                logger.Warning($"Structure telemetry stopped: {caught}");
                ReleaseTelemetry();
            }
            Observations.CapturePhysics(frame, physics, structureFrame);
        }
        catch (Exception caught)
        {
            logger.Error($"Flight fixed-step observation failed: {caught}");
            // Any other failure ends the session at the next BeginFrame.
            pendingStop = "fixed_capture_error";
        }
    }

    private bool HasValidatedSupportJoint()
    {
        var vrBody = Controller.PlayerPhysics?.VRrigidbody;
        if (vrBody == null || vrBody == body || vrBody.isKinematic || vrBody.mass != 40f)
            return false;
        // The joint lookup is cached per VR body. It is redone when that body changes, when the
        // joint is destroyed, or when the joint is connected elsewhere.
        if (supportVrBody != vrBody ||
            supportJoint == null ||
            supportJoint.connectedBody != vrBody)
        {
            supportVrBody = vrBody;
            supportJoint = body.GetComponents<ConfigurableJoint>()
                .FirstOrDefault(joint => joint != null && joint.connectedBody == vrBody);
        }
        // Only this exact setup is accepted: mass scales 3 and 1, vertical motion locked,
        // horizontal axes free.
        return supportJoint != null &&
            supportJoint.massScale == 3f &&
            supportJoint.connectedMassScale == 1f &&
            supportJoint.yMotion == ConfigurableJointMotion.Locked &&
            supportJoint.xMotion == ConfigurableJointMotion.Free &&
            supportJoint.zMotion == ConfigurableJointMotion.Free;
    }

    internal static PlayerController? FindLocalController()
    {
        var manager = Singleton<PlayerManager>.instance;
        if (manager == null || !manager.IsInitialized)
            return null;
        var controller = manager.LocalPlayer?.Controller;
        // Only an initialized controller of type PC counts as the local player.
        return controller != null &&
               controller.IsInitialized &&
               controller.ControllerType == ControllerType.PC
            ? controller
            : null;
    }

    /// <summary>
    /// The session stays valid only while the same scene is active and the local controller and its
    /// physics body are the same instances captured at open.
    /// </summary>
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private bool IsCurrent(Scene active) =>
        active == scene &&
        Controller != null &&
        body != null &&
        Movement != null &&
        FindLocalController() == Controller &&
        Controller.PlayerPhysics?.PhysicsRigidbody == body;
#endif

    private void Publish(TraceRecord observation)
    {
        try
        {
            // Destruction events are retained by the telemetry before the trainer sees them.
            if (observation is GameplayObservation destruction &&
                destruction.Event == "structure_destroyed" &&
                Telemetry is { } telemetry)
            {
                telemetry.Guard("iron_boots_break_diagram", () => telemetry.RetainIronBootsBreak(destruction));
            }
            trainer?.Invoke(observation);
        }
        catch (Exception caught)
        {
            logger.Error($"Flight HUD observation failed: {caught}");
            StopTrainer("observation_error");
        }
    }

    private void StopTrainer(string reason)
    {
        // The trainer is told the reason before resources are released.
        stopTrainer?.Invoke(reason);
        Release();
    }

#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    private void ReleaseTelemetry()
    {
        // Telemetry is detached before Dispose, so a failing Dispose still leaves it cleared and
        // ActiveTelemetry null.
        var telemetry = Telemetry;
        Telemetry = null;
        try { telemetry?.Dispose(); }
        catch (Exception caught) { logger.Warning("Could not release structure telemetry: " + caught.Message); }
    }
#endif

#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    internal static Vec3 ToVec3(Vector3 value) => new(value.x, value.y, value.z);
#endif
#if REPEATED_COPY // built from FlightRuntime.StateAndFrameChecks.cs
    internal static Quat ToQuat(Quaternion value) => new(value.x, value.y, value.z, value.w);
#endif
}
