using System;
using Il2CppInterop.Runtime.Injection;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace RumbleFlightTrainer;

internal sealed partial class FlightRuntime
{
    public const string Gym = "Gym";

    /// <summary>
    /// Il2Cpp type injection applies to the whole process, so the flag limits registration to the
    /// first runtime built.
    /// </summary>
    private static bool observerRegistered;
    /// <summary>
    /// Only one runtime is live at a time. Other instances fail the ReferenceEquals checks and do
    /// nothing.
    /// </summary>
    private static FlightRuntime? current;

    private readonly Scene scene;
    private readonly string sceneExitReason;
    private readonly Rigidbody body;
    private readonly MelonLogger.Instance logger;
    private readonly FlightGameHooks hooks;
    private Action<TraceRecord>? trainer;
    private Action<string>? stopTrainer;
    private int? frameProcessed;
    private int? originId;
    private bool originObserved;
    private string? pendingStop;

    public static StructureTelemetry? ActiveTelemetry => current?.Telemetry;

    public PlayerController Controller { get; }
    public PlayerMovement Movement { get; }
    public int PhysicsBodyInstanceId => body.GetInstanceID();
    public FlightObservationStream Observations { get; }
    public StructureTelemetry? Telemetry { get; private set; }
    public Transform? Origin { get; private set; }

    public static bool IsTrainerMap(string? name) => name is Gym or "Park";

#if REPEATED_COPY // built from FlightRuntime.cs
    public static FlightRuntime? TryOpenTrainer(Scene scene, MelonLogger.Instance logger)
    {
        if (!IsTrainerMap(scene.name))
        {
            return null;
        }
        return TryOpen(scene, logger);
    }
#endif

#if REPEATED_COPY // built from FlightRuntime.cs
    private static FlightRuntime? TryOpen(Scene scene, MelonLogger.Instance logger)
    {
        FlightRuntime? active = current;
        if (active is not null)
        {
            if (active.IsCurrent(scene))
            {
                return active;
            }
            // A stale runtime is stopped and released before a new local player is looked up.
            active.StopTrainer("local_player_changed_or_unavailable");
        }

        PlayerController? controller = FindLocalController();
        PlayerMovement? movement = controller?.PlayerMovement;
        Rigidbody? body = controller?.PlayerPhysics?.PhysicsRigidbody;
        if (controller == null || movement == null || body == null)
        {
            return null;
        }
        return current = new FlightRuntime(scene, controller, movement, body, logger);
    }
#endif

#if REPEATED_COPY // built from FlightRuntime.cs
    private FlightRuntime(Scene scene, PlayerController controller,
        PlayerMovement movement, Rigidbody body, MelonLogger.Instance logger)
    {
        this.scene = scene;
        sceneExitReason = scene.name == Gym ? "left_active_gym" : "left_active_map";
        this.body = body;
        this.logger = logger;
        Controller = controller;
        Movement = movement;
        hooks = FlightGameHooks.Install(logger);
        // If setup throws, no runtime owns the hooks. They are disposed before rethrowing, and
        // current is left unassigned.
        try
        {
            if (!observerRegistered)
            {
                ClassInjector.RegisterTypeInIl2Cpp<FlightContactObserver>();
                observerRegistered = true;
            }

            CaptureMetadata capture = new(
                Application.version,
                controller.ActorNo,
                hooks.StructureCollisionProbeInstalled,
                hooks.EnvironmentCollisionProbeInstalled);
            Observations = new FlightObservationStream(capture);
            Observations.ObservationCaptured += Publish;
            Telemetry = new StructureTelemetry(Observations, controller, body, logger);
        }
        catch
        {
            hooks.Dispose();
            throw;
        }
    }
#endif

    public void AttachTrainer(Action<TraceRecord> observe, Action<string> stop)
    {
        trainer = observe;
        stopTrainer = stop;
    }

#if REPEATED_COPY // built from FlightRuntime.cs
    public void DetachTrainer()
    {
        trainer = null;
        stopTrainer = null;
        Release();
    }
#endif

#if REPEATED_COPY // built from FlightRuntime.cs
    private void Release()
    {
        // Only the live runtime releases anything, so repeated or stale calls do nothing.
        if (!ReferenceEquals(current, this))
        {
            return;
        }
        current = null;
        Observations.ObservationCaptured -= Publish;
        ReleaseTelemetry();
        hooks.Dispose();
    }
#endif

    public bool BeginFrame()
    {
        if (!ReferenceEquals(current, this))
        {
            return false;
        }
        int frame = Time.frameCount;
        // Later calls in the same frame return true without checking the stop, the key or the
        // origin again.
        if (frameProcessed == frame)
        {
            return true;
        }
        frameProcessed = frame;

        Scene active = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        // A stop deferred by FixedUpdate wins. Otherwise a scene change is checked before player
        // identity, so the scene-exit reason takes precedence.
        string? stop = pendingStop ?? (active != this.scene
            ? sceneExitReason
            : !IsCurrent(active) ? "local_player_changed_or_unavailable" : null);
        if (stop is not null)
        {
            StopTrainer(stop);
            return false;
        }

        PlayerVR? playerVr = Controller.PlayerVR;
        Origin = playerVr == null ? null : playerVr.Origin;
        int? tracking = Origin == null ? null : Origin!.GetInstanceID();
        // F7 takes precedence over an origin change in the same frame. The new origin is still
        // recorded, so that change is not reported later.
        if (Keyboard.current?.f7Key.wasPressedThisFrame ?? false)
        {
            ResetSegment(frame, "desktop_f7", "operator_marked_discontinuity");
        }
        else if (originObserved && originId != tracking)
        {
            ResetSegment(frame, "melon_late_update", "tracking_origin_instance_changed");
        }
        originId  = tracking;
        originObserved = true;
        return true;
    }

#if REPEATED_COPY // built from FlightRuntime.cs
    public void FixedUpdate()
    {
        // FixedUpdate never stops the trainer itself. It sets pendingStop, and the next BeginFrame
        // performs the stop.
        if (!ReferenceEquals(current, this) || pendingStop is not null)
        {
            return;
        }
        try
        {
            Scene active = SceneManager.GetActiveScene();
            if (!IsCurrent(active))
            {
                pendingStop = active != scene
                    ? sceneExitReason : "local_player_changed_or_unavailable";
                return;
            }

            int frame = Time.frameCount;
            double elapsed = Observations.ElapsedSeconds;
            float fixedDelta = Time.fixedDeltaTime;
            // Impulse equals g·m·dt. With mass 70, dt 0.02 and g.y −9.81, y is −13.734. It is null
            // when gravity is off or the body is kinematic.
            Vec3? gravityImpulse = body.useGravity && !body.isKinematic ? ToVec3(
                Physics.gravity * (body.mass * fixedDelta)) : null;
            PhysicsState state = new(
                Time.fixedTimeAsDouble,
                fixedDelta,
                new Pose(ToVec3(body.position), ToQuat(body.rotation)),
                ToVec3(body.worldCenterOfMass),
                ToVec3(body.linearVelocity),
                ToVec3(body.angularVelocity),
                Movement.IsGrounded(),
                gravityImpulse);
            StructureFrame? structures = null;
            try
            {
                // Telemetry errors are isolated: telemetry is dropped and the physics sample is
                // still captured, with no structures.
                structures = Telemetry?.Sample(Observations.NextPhysicsTick, state, elapsed);
            }
            catch (Exception ex)
            {
                logger.Warning($"Structure telemetry stopped: {ex}");
                ReleaseTelemetry();
            }
            Observations.CapturePhysics(frame, state, structures);
        }
        catch (Exception exception)
        {
            logger.Error($"Flight fixed-step observation failed: {exception}");
            // Any other error ends capture for this runtime at the next frame.
            pendingStop = "fixed_capture_error";
        }
    }
#endif

#if REPEATED_COPY // built from FlightRuntime.cs
    internal static PlayerController? FindLocalController()
    {
        PlayerManager? manager = Singleton<PlayerManager>.instance;
        if (manager == null || !manager.IsInitialized)
        {
            return null;
        }
        PlayerController? controller = manager.LocalPlayer?.Controller;
        return controller != null && controller.IsInitialized
               && controller.ControllerType == ControllerType.Player
            ? controller : null;
    }
#endif

    private bool IsCurrent(Scene active)
    {
        // The runtime stays current only for its own scene, the same local controller and the same
        // rigidbody.
        return active == scene
               && Controller != null && body != null && Movement != null
               && FindLocalController() == Controller
               && Controller.PlayerPhysics?.PhysicsRigidbody == body;
    }

    private void ResetSegment(int frame, string source, string reason)
    {
        Telemetry?.ResetContacts();
        Observations.StartSegment(frame, source, reason);
    }

#if REPEATED_COPY // built from FlightRuntime.cs
    private void Publish(TraceRecord observation)
    {
        try
        {
            // An error in the observer stops the trainer and unsubscribes the stream, so it is not
            // raised back into the capture path.
            trainer?.Invoke(observation);
        }
        catch (Exception ex)
        {
            logger.Error($"Flight HUD observation failed: {ex}");
            StopTrainer("observation_error");
        }
    }
#endif

#if REPEATED_COPY // built from FlightRuntime.cs
    private void StopTrainer(string reason)
    {
        stopTrainer?.Invoke(reason);
        Release();
    }
#endif

    private void ReleaseTelemetry()
    {
        StructureTelemetry? telemetry = Telemetry;
        // Telemetry is cleared before disposal, so it stays detached even if Dispose throws.
        Telemetry = null;
        try
        {
            telemetry?.Dispose();
        }
        catch (Exception ex)
        {
            logger.Warning("Could not release structure telemetry: " + ex.Message);
        }
    }

    internal static Vec3 ToVec3(Vector3 value) => new(value.x, value.y, value.z);

    internal static Quat ToQuat(Quaternion value) => new(value.x, value.y, value.z, value.w);
}
