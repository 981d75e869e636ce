using HarmonyLib;
using Il2CppRUMBLE.MoveSystem;
using MelonLoader;
using RumbleFlightTrainer;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class RuntimeTests
{
    /// <summary>
    /// A single logger is shared by every runtime the tests open, and by the hook installer.
    /// </summary>
    private static readonly MelonLogger.Instance Logger = new("RuntimeTests");

    /// <summary>Opens the runtime for the host's map as TrainerMod does and collects what it observes.</summary>
    private static (FlightRuntime Runtime, List<TraceRecord> Records, List<string> Stops) Open()
    {
        // The runtime is opened on whatever scene is active, so each test loads a map before it
        // calls Open.
        var runtime = FlightRuntime.TryOpenTrainer(SceneManager.GetActiveScene(), Logger, 1f, true, true)!;
        var records = new List<TraceRecord>();
        var stops = new List<string>();
        // Records and stop reasons go straight into the lists, so the tests can check them after
        // each step.
        runtime.AttachTrainer(records.Add, stops.Add);
        return (runtime, records, stops);
    }

    /// <summary>One frame as TrainerMod drives the runtime: the fixed step, then the frame.</summary>
    private static bool Step(FlightRuntime runtime, Rigidbody body, UnityEngine.Vector3 velocity)
    {
        // Frame time moves forward by one fixed step, so each Step call produces exactly one fixed
        // update.
        Time.Step(Time.fixedDeltaTime);
        Time.StepFixed(() =>
        {
            body.linearVelocity = velocity;
            // The body is moved by hand inside the fixed step, before FixedUpdate samples it, so
            // the sample sees the new pose and velocity.
            body.position += velocity * Time.fixedDeltaTime;
            runtime.FixedUpdate();
        });
        // BeginFrame returns false once the runtime has stopped. The tests use that result to
        // detect the stop.
        return runtime.BeginFrame();
    }

    [Fact]
    public void EachFixedStepIsRecordedF7StartsASegmentAndLeavingTheGymStops()
    {
        using var session = new Session();
        session.Host.LoadMap("Gym");
        var (runtime, records, stops) = Open();
        for (int step = 0; step < 5; step++)
            Assert.True(Step(runtime, session.Host.PlayerBody, new UnityEngine.Vector3(0f, 0f, 2f)));

        var samples = records.OfType<PhysicsSample>().ToList();
        Assert.Equal(5, samples.Count);
        // Ticks start at 1 and rise by one for each fixed step.
        Assert.Equal(Enumerable.Range(1, 5).Select(tick => (long)tick), samples.Select(sample => sample.Tick));
        // Two steps apart, at 2 m/s, the body moves 0.08 m, which means each fixed step is 0.02 s
        // long.
        Assert.Equal(0.08f, samples[^1].Physics.BodyWorldPose.Position.Z - samples[^3].Physics.BodyWorldPose.Position.Z, 4);
        Assert.Equal(2f, samples[^1].Physics.LinearVelocityWorld.Z, 4);

        // Time moves on here without a fixed step, so the F7 press is handled by the frame alone.
        Time.Step(0.02f);
        UnityEngine.InputSystem.Keyboard.current.f7Key.Press();
        Assert.True(runtime.BeginFrame());
        var marked = Assert.Single(records.OfType<TraceEvent>(), record => record.Event == "segment_started");
        Assert.Equal("operator_marked_discontinuity", marked.Reason);
        // Pressing F7 moves the runtime from segment 1 to segment 2.
        Assert.Equal(2, runtime.Observations.Segment);
        // The first sample of the new segment carries no step across the break.
        Step(runtime, session.Host.PlayerBody, UnityEngine.Vector3.zero);
        Assert.Null(records.OfType<PhysicsSample>().Last().GameTimeSincePreviousStepSeconds);

        // Loading a map that is not a gym makes the next frame stop the runtime, and it reports
        // exactly one reason.
        SceneManager.LoadScene("Lobby");
        Assert.False(Step(runtime, session.Host.PlayerBody, UnityEngine.Vector3.zero));
        Assert.Equal(["left_active_gym"], stops);
    }

    [Fact]
    public void AReplacedLocalPlayerStopsTheRuntime()
    {
        using var session = new Session();
        session.Host.LoadMap("Park");
        var (runtime, _, stops) = Open();
        Assert.True(Step(runtime, session.Host.PlayerBody, UnityEngine.Vector3.zero));
        var oldBody = session.Host.PlayerBody;
        // Giving the player controller a different rigidbody counts as a changed local player.
        oldBody.GetComponentInParent<Il2CppRUMBLE.Players.PlayerController>().PlayerPhysics.PhysicsRigidbody =
            oldBody.gameObject.AddComponent<Rigidbody>();
        Assert.False(Step(runtime, oldBody, UnityEngine.Vector3.zero));
        Assert.Equal(["local_player_changed_or_unavailable"], stops);
    }

    [Fact]
    public void HooksPatchTheGameMethodsFeedTheRuntimeAndComeOffWhenItIsReleased()
    {
        using var session = new Session();
        session.Host.LoadMap("Gym");
        var patched = new[]
        {
            AccessTools.Method(typeof(Structure), nameof(Structure.OnFetchFromPool)),
            AccessTools.Method(typeof(Structure), nameof(Structure.Kill)),
            AccessTools.Method(typeof(Structure), nameof(Structure.OnCollisionEnter)),
            AccessTools.Method(typeof(CombatManager), nameof(CombatManager.RegisterPlayerHitEvent)),
            AccessTools.Method(typeof(HoldModifier), nameof(HoldModifier.Execute)),
            AccessTools.Method(typeof(HoldModifier._Execute_d__0), nameof(HoldModifier._Execute_d__0.MoveNext)),
            AccessTools.Method(typeof(FlickModifier._Execute_d__0), nameof(FlickModifier._Execute_d__0.MoveNext)),
        };
        // Hooks left from an earlier start in this process come off first, so these install anew.
        FlightGameHooks.Install(Logger).Dispose();
        // Only log lines written after this point are checked, so earlier tests cannot satisfy the
        // assertion.
        int logStart = MelonLogger.Lines.Count;
        var (runtime, records, _) = Open();
        var log = MelonLogger.Lines.Skip(logStart).ToList();
        Assert.Single(log, line => line.Contains("17 of 17 hooks OK"));
        // A routine that is not there is reported, not patched.
        Assert.Null(CombatRoutine.FindByOriginalName("ProcessNoSuchEvent", "MasterClient", "playerHitEvent", out var missing));
        Assert.Equal("original names are not available from these bindings", missing);
        // Each listed game method must have at least one Harmony owner while the runtime is
        // attached.
        Assert.All(patched, method => Assert.NotEmpty(Harmony.GetPatchInfo(method)!.Owners));

        Step(runtime, session.Host.PlayerBody, UnityEngine.Vector3.zero);
        session.Host.FetchDisc();
        // With held structures observed, as the HUD asks each frame, each hold step is followed:
        // the disc becomes a held structure with the hold's drive.
        for (int step = 0; step < 3; step++)
        {
            // Held structures are only followed while they are being observed, so this read comes
            // before each hold step.
            runtime.Telemetry!.ReadNearbyHudStructures(false, false, true, 0f, observeHeld: true, heldRetainSeconds: 1f, collect: true);
            session.Host.HoldDisc(new UnityEngine.Vector3(0f, 0f, 1f));
            Step(runtime, session.Host.PlayerBody, UnityEngine.Vector3.zero);
        }
        var held = new List<HudHeldStructure>();
        runtime.Telemetry!.ReadHeldStructures(1f, held);
        // The hold must be matched to the disc itself, not just to some held structure.
        Assert.Contains(held, item => item.Hold is { Kind: ModifierKind.Hold } && item.Source == session.Host.Disc);
        session.Host.HitPlayer();
        session.Host.DiscHitsFloor();
        session.Host.Disc.Kill();
        var events = records.OfType<GameplayObservation>().Select(record => record.Event).ToList();
        Assert.Contains("player_hit", events);
        Assert.Contains("structure_kill_requested", events);
        Assert.Contains("structure_pool_return", events);
        Assert.Contains(records, record => record is StructureImpactObservation);
        // The player hit produces exactly one health record, with damage 1.
        var health = Assert.Single(records.OfType<CombatHealthObservation>());
        Assert.Equal(("player_hit", 1), (health.Event, health.Damage));

        runtime.DetachTrainer();
        // Detaching removes every patch, so no listed method keeps an owner.
        Assert.All(patched, method => Assert.True(Harmony.GetPatchInfo(method) is not { Owners.Count: > 0 }));
    }

    [Fact]
    public void ABrokenStructureIsExplainedByThePlayersHitButNotByTheFloorUnderIt()
    {
        using var session = new Session();
        session.Host.LoadMap("Gym");
        var (runtime, records, _) = Open();
        BreakAnalysis Break(Action cause)
        {
            // The records are cleared for each break, so the Single lookups below see only this
            // break's events.
            records.Clear();
            Step(runtime, session.Host.PlayerBody, UnityEngine.Vector3.zero);
            session.Host.FetchDisc();
            session.Host.HoldDisc(new UnityEngine.Vector3(0f, -5f, 0f));
            Step(runtime, session.Host.PlayerBody, UnityEngine.Vector3.zero);
            cause();
            session.Host.Disc.Kill();
            // A break that names a player contact waits for its measurement over the next steps.
            for (int step = 0; step < 30; step++)
                Step(runtime, session.Host.PlayerBody, UnityEngine.Vector3.zero);
            return records.OfType<GameplayObservation>().Single(record => record.Event == "structure_destroyed").Break!;
        }

        var hit = Break(session.Host.HitPlayer);
        var kill = records.OfType<GameplayObservation>().Single(record => record.Event == "structure_kill_requested");
        // The break analysis points back to the kill request through that request's stamp.
        Assert.Equal(kill.Stamp, hit.KillRequest);
        Assert.True(hit.TimelineComplete);
        // The player hit is the only candidate cause.
        Assert.Equal("player_hit", Assert.Single(hit.Candidates).Event);

        // Landing on the floor is no wall hit, so nothing explains that break.
        var landed = Break(session.Host.DiscHitsFloor);
        // The floor impact is recorded, but it is not counted as a cause of the break.
        Assert.Contains(records, record => record is StructureImpactObservation);
        Assert.Empty(landed.Candidates);
        runtime.DetachTrainer();
    }
}
