/*
 * Attaches Harmony hooks to the game's structure pooling, hold and flick modifiers, combat
 * manager, health coroutines and collision callbacks. Each call is forwarded to whichever
 * telemetry session FlightRuntime reports as active, and the hooks that begin work do nothing when
 * there is none. Install builds one shared instance whose constructor patches every target,
 * records an Ok, Degraded or Failed status per hook, and logs a summary; Dispose removes the
 * patches again. Prefixes that open a piece of work hand it through Harmony's __state to a postfix
 * or finalizer, which closes it after the game's method returns. The finalizers pass any exception
 * through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RumbleFlightTrainer;

/// <summary>
/// Implements IDisposable so its owner can remove the patches; the instance also holds the status
/// list that the summary reads.
/// </summary>
internal sealed class FlightGameHooks : IDisposable
{
    /// <summary>
    /// Maps a hook method's name to the feature it serves, so the summary can say what is lost when
    /// that hook fails. Several hooks share one feature, so a feature can appear in more than one
    /// status line.
    /// </summary>
    private static readonly Dictionary<string, string> Features = new()
    {
        ["FetchPostfix"]             = "structure tracking",
        ["ReturnPrefix"]             = "structure tracking",
        ["KillPrefix"]               = "structure tracking",
        ["HoldPrefix"]               = "hold and flick tracking",
        ["FlickPrefix"]              = "hold and flick tracking",
        ["HoldStepPrefix"]           = "hold force prediction",
        ["FlickStepPrefix"]          = "Flick Display and flick force prediction",
        ["PlayerHitPrefix"]          = "player hit scoring",
        ["PlayerHitScorePostfix"]    = "player hit scoring",
        ["RegisterCombatEventPrefix"] = "player hit scoring",
        ["HitHealthPrefix"]          = "health changes from hits",
        ["BelowHealthPrefix"]        = "health changes from hits from beneath",
        ["JumpHealthPrefix"]         = "health changes from jumps on structures",
        ["RemoteJumpHealthPrefix"]   = "health changes from remote jumps on structures",
        ["StructureCollisionPrefix"] = "structure collisions in the break timeline",
        ["EnvironmentEnterPrefix"]   = "environment collisions in the break timeline",
        ["EnvironmentStayPrefix"]    = "environment collisions in the break timeline",
    };

    /// <summary>
    /// Drive kinds whose read failure has already been logged. It is static, so each kind warns at
    /// most once per process, not once per instance.
    /// </summary>
    private static readonly HashSet<string> Warned = new();

    private readonly MelonLoader.MelonLogger.Instance logger;
    /// <summary>
    /// Every patch goes through this Harmony instance, and Dispose unpatches by its Id, so other
    /// patches on the same game methods stay in place.
    /// </summary>
    private readonly Harmony harmony = new("TorvoVia.RumbleFlightRuntime");
    /// <summary>
    /// Targets this instance has patched; used to skip a target requested a second time and to know
    /// what to unpatch on Dispose.
    /// </summary>
    private readonly List<MethodBase> methods = new();
    /// <summary>
    /// One entry per Record call, in install order; LogSummary counts them and lists the ones that
    /// are not Ok in that order.
    /// </summary>
    private readonly List<HookStatus> status = new();

    /// <summary>
    /// Set by Install on its first call; later calls return this same instance and ignore their
    /// logger argument.
    /// </summary>
    private static FlightGameHooks shared;
    /// <summary>
    /// Read fresh on every hook call, so the hooks follow session changes without being
    /// reinstalled; null means no session.
    /// </summary>
    private static StructureTelemetry Active => FlightRuntime.ActiveTelemetry;
    /// <summary>
    /// Sum of the time spent in both routine lookups across all PatchRoutine calls, reported
    /// separately in the summary.
    /// </summary>
    private TimeSpan lookupTime;

    // The generated coroutine routine for each patched game method. Found by its original name
    // first; when that name is not in this game version, by the closure's shape and its position.
    private static CombatRoutine hitRoutine, belowRoutine, jumpRoutine, remoteJumpRoutine;
    /// <summary>
    /// Member accessors for the hold and flick coroutines; null when that coroutine is not patched,
    /// which the step hooks check before reading through them.
    /// </summary>
    private static ModifierRoutineBindings holdRoutine, flickRoutine;
    /// <summary>
    /// Lets ReadHoldDrive log the break speeds it read only once per process.
    /// </summary>
    private static bool breakSpeedsLogged;

    /// <summary>
    /// True only when the structure-on-structure collision method with the Collision parameter was
    /// found and patched.
    /// </summary>
    public bool StructureCollisionProbeInstalled { get; private set; }
    /// <summary>
    /// True only when both OnCollisionEnter and OnCollisionStay were patched; one without the other
    /// leaves this false.
    /// </summary>
    public bool EnvironmentCollisionProbeInstalled { get; private set; }

    /// <summary>
    /// All patching and logging happens inside the constructor, so only the first call does any
    /// work; both feature flags are passed as true here.
    /// </summary>
    public static FlightGameHooks Install(MelonLoader.MelonLogger.Instance logger)
        => shared ??= new FlightGameHooks(logger, observeModifiers: true, flickDisplay: true);

    /// <summary>
    /// Private so that Install is the only way in, which keeps one set of these patches per
    /// process.
    /// </summary>
    private FlightGameHooks(
        MelonLoader.MelonLogger.Instance logger,
        bool observeModifiers,
        bool flickDisplay)
    {
        this.logger = logger;
        // Times the whole install, including the routine lookups that lookupTime also sums on
        // their own.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        InstallHooks(observeModifiers, flickDisplay);
        // Runs after InstallHooks so the summary sees every recorded status.
        LogSummary(stopwatch.Elapsed);
    }

    // The trainer installs as many hooks as it can and keeps its features as independent as it
    // can: a hook that does not attach on this game version costs its feature, not every other
    // one. Records how the install went, for the summary line below.
    private void Record(string hook, string name, HookState state, string detail)
    {
        status.Add(new HookStatus(
            name,
            Features.TryGetValue(hook, out var feature) ? feature : hook,
            state,
            detail));
    }

    /// <summary>
    /// Each Patch call catches its own failure and returns false, so every later hook is still
    /// attempted after one fails.
    /// </summary>
    private void InstallHooks(bool observeModifiers, bool flickDisplay)
    {
        // A postfix, so the structure is reported after the pool has handed it out; the return and
        // kill hooks below are prefixes and see the structure before the game acts on it.
        Patch(typeof(Il2CppRUMBLE.MoveSystem.Structure), "OnFetchFromPool", nameof(FetchPostfix), true);
        Patch(typeof(Il2CppRUMBLE.MoveSystem.Structure), "OnReturnToPool", nameof(ReturnPrefix));
        Patch(typeof(Il2CppRUMBLE.MoveSystem.Structure), "Kill", nameof(KillPrefix));
        // Hold and flick Execute calls feed the same OnModifier handler; the coroutine hooks below
        // follow each step of the modifier while it runs.
        Patch(typeof(Il2CppRUMBLE.MoveSystem.HoldModifier), "Execute", nameof(HoldPrefix));
        Patch(typeof(Il2CppRUMBLE.MoveSystem.FlickModifier), "Execute", nameof(FlickPrefix));
        // The prefix name doubles as the status key, so a failed hold coroutine is reported under
        // hold force prediction.
        holdRoutine = observeModifiers
            ? PatchModifier(typeof(Il2CppRUMBLE.MoveSystem.HoldModifier),
                nameof(HoldStepPrefix), nameof(ModifierStepPostfix), nameof(HoldStepFinalizer))
            : null;
        // Flick is hooked when either flag is set, since its postfix serves both the display and
        // the force prediction.
        flickRoutine = (observeModifiers || flickDisplay)
            ? PatchModifier(typeof(Il2CppRUMBLE.MoveSystem.FlickModifier),
                nameof(FlickStepPrefix), nameof(FlickStepPostfix), nameof(FlickStepFinalizer))
            : null;
        // The finalizer closes the player-hit registration that the prefix opened, even when
        // RegisterPlayerHitEvent throws, so the registration does not stay open past the call.
        Patch(typeof(Il2CppRUMBLE.MoveSystem.CombatManager), "RegisterPlayerHitEvent",
            nameof(PlayerHitPrefix), finalizer: nameof(PlayerHitFinalizer));
        // A postfix because it needs the factor the game computed, which arrives as __result.
        Patch(typeof(Il2CppRUMBLE.MoveSystem.CombatManager), "GetPjotrVelocityFactor",
            nameof(PlayerHitScorePostfix), true);
        // Runs while a registration is open, so the session can pair the combat event with the
        // score read above.
        Patch(typeof(Il2CppRUMBLE.MoveSystem.CombatManager), "RegisterCombatEvent",
            nameof(RegisterCombatEventPrefix));

        // The generated coroutine routines that change health, found by their original name, or
        // by their shape and position when the name is not there.
        hitRoutine = PatchRoutine("ProcessPlayerHitEvent", "MasterClient", "playerHitEvent",
            closure => closure.GetProperty("activeGuardStone") != null,
            "__ProcessPlayerHitEvent_g__MasterClient_0_d", generatedIndex: 1, generatedCount: 3,
            nameof(HitHealthPrefix));
        // Told apart from the ordinary hit closure by the absence of an activeGuardStone property;
        // the position lookup is given index 0 of a count of 2.
        belowRoutine = PatchRoutine("ProcessPlayerHitFromBeneathEvent", "MasterClient", "playerHitEvent",
            closure => closure.GetProperty("activeGuardStone") == null,
            "__ProcessPlayerHitFromBeneathEvent_g__MasterClient_0_d",
            generatedIndex: 0, generatedCount: 2, nameof(BelowHealthPrefix));
        // The local and remote jump routines share a method name and an event property. The local
        // function name picks one of them by name, and positions 0 and 1 of 2 pick one by
        // position, with no shape test.
        jumpRoutine = PatchRoutine("ProcessJumpOnStructureEvent", "MasterClient", "jumpOnStructureEvent",
            _ => true,
            "__ProcessJumpOnStructureEvent_g__MasterClient_0_d",
            generatedIndex: 0, generatedCount: 2, nameof(JumpHealthPrefix));
        remoteJumpRoutine = PatchRoutine("ProcessJumpOnStructureEvent", "RemoteClient", "jumpOnStructureEvent",
            _ => true,
            "__ProcessJumpOnStructureEvent_g__RemoteClient_1_d",
            generatedIndex: 1, generatedCount: 2, nameof(RemoteJumpHealthPrefix));

        // Structure-on-structure contacts, with the collision in hand.
        StructureCollisionProbeInstalled = Patch(typeof(Il2CppRUMBLE.MoveSystem.CombatManager),
            nameof(Il2CppRUMBLE.MoveSystem.CombatManager.RegisterStructureCollisionEvent),
            nameof(StructureCollisionPrefix),
            parameterTypes: new[] {
                typeof(Il2CppRUMBLE.MoveSystem.Structure),
                typeof(Il2CppRUMBLE.MoveSystem.Structure),
                typeof(Collision)
            });
        // Both collision callbacks share one finalizer, which restores the session's previous
        // environment collision.
        bool enterInstalled = Patch(typeof(Il2CppRUMBLE.MoveSystem.Structure), "OnCollisionEnter",
            nameof(EnvironmentEnterPrefix), finalizer: nameof(EnvironmentCollisionFinalizer));
        bool stayInstalled = Patch(typeof(Il2CppRUMBLE.MoveSystem.Structure), "OnCollisionStay",
            nameof(EnvironmentStayPrefix), finalizer: nameof(EnvironmentCollisionFinalizer));
        EnvironmentCollisionProbeInstalled = enterInstalled && stayInstalled;
    }

    /// <summary>
    /// Unpatches each target separately, so one failure is logged and the remaining targets are
    /// still removed.
    /// </summary>
    public void Dispose()
    {
        foreach (var method in methods)
        {
            try { harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id); }
            catch (Exception error)
            { logger.Warning($"Could not remove flight hook {method.Name}: {error.Message}"); }
        }
        // The next Install patches again.
        if (shared == this) shared = null;
    }

    /// <summary>
    /// Resolves the coroutine type behind a hold or flick modifier and patches its MoveNext with a
    /// step prefix, postfix and finalizer. Returns the bindings only when the patch went in, so
    /// callers keep null for a coroutine that is missing or failed to patch.
    /// </summary>
    private ModifierRoutineBindings PatchModifier(Type type, string prefix, string postfix, string finalizer)
    {
        var label = $"{type.Name} coroutine";
        // Find reports a hard failure as null plus an error, and a partial success as bindings
        // with a Missing list.
        var bindings = ModifierRoutineBindings.Find(type, out var error);
        if (bindings == null)
        {
            logger.Warning($"Flight hook for {type.Name} skipped: {error}");
            Record(prefix, label, HookState.Failed, error);
            return null;
        }

        // Missing members only switch off the readings that need them; the hook still goes in.
        var missing = bindings.Missing.Count == 0
            ? null
            : $"missing {string.Join(", ", bindings.Missing)}";
        if (missing != null)
        {
            logger.Warning($"Flight hook for {type.Name}: {missing}; readings that need them are off.");
        }

        // A hook with missing members is recorded as Degraded, with the list as its detail. For
        // example, Missing holding Reach and Target gives the detail "missing Reach, Target".
        if (!Patch(bindings.Type, "MoveNext", prefix, finalizer: finalizer, after: postfix, label: label, degraded: missing))
            return null;
        return bindings;
    }

    // Resolves one generated coroutine routine and installs its Harmony hooks. Every game-version
    // drift is a warning and a disabled feature rather than an exception.
    private CombatRoutine PatchRoutine(string method, string localFunction, string eventProperty,
        Func<Type, bool> closureShape, string originalName, int generatedIndex, int generatedCount,
        string hook)
    {
        var label = $"{method}.{localFunction}";
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // Both lookups run on every call, even when the name match succeeds, so the two results
        // can be compared and both can be timed.
        var byName = CombatRoutine.FindByOriginalName(method, localFunction, eventProperty,
            out var nameError);
        var byPosition = CombatRoutine.FindByEvent(
            eventProperty, closureShape, originalName, generatedIndex, generatedCount,
            out var shapeError);
        // Only the lookups are timed here; the time spent patching counts only toward the overall
        // install time.
        lookupTime += timer.Elapsed;

        string source;
        string degraded = null;
        CombatRoutine routine;
        if (byName != null)
        {
            routine = byName;
            // On a name match, the lookup's out message is what gets logged as the source.
            source = nameError;
            // A disagreement between the two lookups is only logged; the name match is used either
            // way.
            if (byPosition != null && byPosition.Type != byName.Type)
                logger.Msg(
                    $"Flight hook for {label}: the position lookup would have picked " +
                    $"{byPosition.Type.DeclaringType?.Name}.{byPosition.Type.Name}; using the name match.");
        }
        else if (byPosition != null)
        {
            // The hook is still installed when only the position lookup succeeds, but it is marked
            // Degraded with the name lookup's error as the reason.
            routine = byPosition;
            source = shapeError;
            degraded = $"found by position only ({nameError})";
            logger.Warning($"Flight hook for {label}: {degraded}.");
        }
        else
        {
            // Both errors are kept, joined by a semicolon, so the log shows why each lookup
            // failed.
            var reason = $"{nameError}; {shapeError}";
            logger.Warning($"Flight hook for {label} skipped: {reason}");
            Record(hook, label, HookState.Failed, reason);
            return null;
        }

        // The finalizer closes the health sample that the prefix opened, whether or not MoveNext
        // throws.
        if (!Patch(routine.Type, "MoveNext", hook, finalizer: nameof(CombatHealthFinalizer),
            label: label, degraded: degraded))
            return null;

        // Logged only after a successful patch; a failed patch has already been recorded by Patch.
        logger.Msg($"Flight hook for {label} uses {source}.");
        return routine;
    }

    /// <summary>
    /// Patches one method and records the outcome. With postfix set, the hook goes in as a postfix
    /// alone and after and finalizer are not used; otherwise it is a prefix with an optional
    /// postfix and finalizer.
    /// </summary>
    private bool Patch(
        Type gameType,
        string methodName,
        string hook,
        bool postfix = false,
        Type[] parameterTypes = null,
        string finalizer = null,
        string after = null,
        string label = null,
        string degraded = null)
    {
        var name = label ?? $"{gameType.Name}.{methodName}";
        try
        {
            // DeclaredMethod looks only at the type's own methods, and parameterTypes narrows the
            // search to one overload when given. A null result becomes an exception so that it
            // lands in the catch below.
            var target = AccessTools.DeclaredMethod(gameType, methodName, parameterTypes)
                ?? throw new MissingMethodException(gameType.FullName, methodName);
            // A target this instance has already patched counts as installed: nothing new is
            // attached and no status is recorded.
            if (methods.Contains(target)) return true;
            var replacement = new HarmonyMethod(typeof(FlightGameHooks), hook);
            if (postfix) harmony.Patch(target, postfix: replacement);
            else harmony.Patch(
                target,
                prefix: replacement,
                postfix: after == null ? null : new HarmonyMethod(typeof(FlightGameHooks), after),
                finalizer: finalizer == null ? null : new HarmonyMethod(typeof(FlightGameHooks), finalizer));
            // Added only after Harmony succeeds, so Dispose unpatches only targets that were
            // really patched.
            methods.Add(target);
            // The hook is recorded as Degraded when the caller passed a reason, and as Ok
            // otherwise.
            Record(hook, name, degraded == null ? HookState.Ok : HookState.Degraded, degraded);
            return true;
        }
        catch (Exception error)
        {
            // Any failure, whether a missing method or a Harmony error, becomes a Failed status
            // rather than an exception out of the constructor.
            logger.Warning($"Flight hook {name} failed: {error.Message}");
            Record(hook, name, HookState.Failed, error.Message);
            return false;
        }
    }

    /// <summary>
    /// Worked example: 15 Ok, 1 degraded and 1 failed give "15 of 17 hooks OK, 1 degraded, 1
    /// failed" as a warning. That line is followed by one Degraded line and one Off line, each
    /// naming its feature.
    /// </summary>
    private void LogSummary(TimeSpan elapsed)
    {
        string version;
        // Reading the version is wrapped, so a failure there does not stop the summary.
        try { version = Application.version; }
        catch { version = "unknown"; }
        var ok = status.Count(s => s.State == HookState.Ok);
        var degraded = status.Count(s => s.State == HookState.Degraded);
        var failed = status.Count(s => s.State == HookState.Failed);
        var message =
            $"Flight Trainer compatibility (game {version}): " +
            $"{ok} of {status.Count} hooks OK, {degraded} degraded, {failed} failed. " +
            $"Hook install took {elapsed.TotalMilliseconds:0} ms, routine lookup {lookupTime.TotalMilliseconds:0.00} ms.";
        // A clean install logs one info line and nothing else.
        if (degraded == 0 && failed == 0)
        {
            logger.Msg(message);
            return;
        }
        logger.Warning(message);
        foreach (var entry in status.Where(s => s.State != HookState.Ok))
            logger.Warning($"  {(entry.State == HookState.Failed ? "Off" : "Degraded")}: " +
                $"{entry.Feature} ({entry.Name}: {entry.Detail})");
    }

    /// <summary>
    /// Opens a player-hit registration before the game registers the hit, and hands it to the
    /// finalizer through __state.
    /// </summary>
    private static void PlayerHitPrefix(
        Il2CppRUMBLE.MoveSystem.Structure __0,
        Il2CppRUMBLE.Players.Player __1,
        out StructureTelemetry.PlayerHitRegistration __state)
    {
        StructureTelemetry.PlayerHitRegistration registration = null;
        var session = Active;
        // With no session, or when the begin call does not assign, __state stays null and the
        // finalizer does nothing.
        session?.Guard(
            "player_hit_registration",
            () => registration = session.BeginPlayerHitRegistration(__0, __1));
        __state = registration;
    }

    /// <summary>
    /// Ends the registration on the owner stored in it rather than on Active, so it is closed even
    /// if the active session changed during the call. Returning __exception leaves the game's
    /// exception, if any, as it was.
    /// </summary>
    private static Exception PlayerHitFinalizer(
        Exception __exception,
        StructureTelemetry.PlayerHitRegistration __state)
    {
        if (__state != null)
        {
            __state.Owner.EndPlayerHitRegistration(__state);
        }
        return __exception;
    }

    /// <summary>
    /// Reads the velocity factor the game just computed, but only while a player-hit registration
    /// is open, so calls outside RegisterPlayerHitEvent are ignored.
    /// </summary>
    private static void PlayerHitScorePostfix(
        Il2CppRUMBLE.MoveSystem.CombatManager __instance,
        Vector3 __0,
        int __1,
        Vector3 __2,
        int __3,
        float __result)
    {
        // Only calls whose second argument is zero are read; all others return before touching the
        // session.
        if (__1 != 0) return;
        var session = Active;
        if (session == null || !session.PlayerHitRegistrationActive) return;
        session.Guard(
            "player_hit_score",
            () => session.ReadPlayerHitScore(__instance, __0, __2, __3, __result));
    }

    private static void RegisterCombatEventPrefix(Il2CppRUMBLE.MoveSystem.ICombatEvent __0)
    {
        var session = Active;
        if (session == null || !session.PlayerHitRegistrationActive) return;
        session.Guard("player_hit_event_score", () => session.MatchPlayerHitScore(__0));
    }

    /// <summary>
    /// Runs before each MoveNext of the hit coroutine and reads its event through hitRoutine,
    /// opening a health sample tagged player_hit. An event that is not a PlayerHitEvent yields no
    /// frame, so the finalizer skips that step.
    /// </summary>
    private static void HitHealthPrefix(object __instance, out HealthFrame __state)
    {
        __state = BeginCombatHealth(capture =>
        {
            var hit = hitRoutine?.ReadEvent(__instance)?.TryCast<Il2CppRUMBLE.MoveSystem.PlayerHitEvent>();
            return hit == null
                ? null
                : capture.BeginCombatHealth(
                    hit.Player,
                    hit.StructureSnapshot,
                    "player_hit",
                    hit.Timestamp);
        });
    }

    private static void BelowHealthPrefix(object __instance, out HealthFrame __state)
    {
        __state = BeginCombatHealth(capture =>
        {
            // Tries the beneath event first and then the ordinary hit event; both are tagged
            // player_hit_from_beneath because they come through this routine.
            var captured = belowRoutine?.ReadEvent(__instance);
            if (captured == null) return null;
            var fromBelow = captured.TryCast<Il2CppRUMBLE.MoveSystem.PlayerHitFromBeneathEvent>();
            if (fromBelow != null)
            {
                return capture.BeginCombatHealth(
                    fromBelow.Player,
                    fromBelow.StructureSnapshot,
                    "player_hit_from_beneath",
                    fromBelow.Timestamp);
            }
            // The same visible method may also carry the ordinary player-hit event.
            var hit = captured.TryCast<Il2CppRUMBLE.MoveSystem.PlayerHitEvent>();
            return hit == null
                ? null
                : capture.BeginCombatHealth(
                    hit.Player,
                    hit.StructureSnapshot,
                    "player_hit_from_beneath",
                    hit.Timestamp);
        });
    }

    /// <summary>
    /// Reads the local jump routine; it differs from the remote hook only in the bindings it reads
    /// through.
    /// </summary>
    private static void JumpHealthPrefix(object __instance, out HealthFrame __state)
    {
        __state = BeginCombatHealth(capture =>
        {
            var jump = jumpRoutine?.ReadEvent(__instance)?.TryCast<Il2CppRUMBLE.MoveSystem.JumpOnStructureEvent>();
            return jump == null
                ? null
                : capture.BeginCombatHealth(
                    jump.Player,
                    jump.StructureSnapshot,
                    "jump_on_structure",
                    jump.Timestamp);
        });
    }

    /// <summary>
    /// Uses the same jump_on_structure tag as the local jump, so the tag alone does not tell the
    /// two apart.
    /// </summary>
    private static void RemoteJumpHealthPrefix(object __instance, out HealthFrame __state)
    {
        __state = BeginCombatHealth(capture =>
        {
            var jump = remoteJumpRoutine?.ReadEvent(__instance)?.TryCast<Il2CppRUMBLE.MoveSystem.JumpOnStructureEvent>();
            return jump == null
                ? null
                : capture.BeginCombatHealth(
                    jump.Player,
                    jump.StructureSnapshot,
                    "jump_on_structure",
                    jump.Timestamp);
        });
    }

    /// <summary>
    /// Shared by the four health prefixes. Returns null when there is no session or the read gives
    /// no sample; otherwise it pairs the sample with the session that took it, so the finalizer can
    /// check that session is still the active one.
    /// </summary>
    private static HealthFrame BeginCombatHealth(
        Func<StructureTelemetry, StructureTelemetry.CombatHealthSample> read)
    {
        var capture = Active;
        if (capture == null) return null;
        StructureTelemetry.CombatHealthSample sample = null;
        capture.Guard("combat_health_before", () => sample = read(capture));
        return sample == null ? null : new HealthFrame(capture, sample);
    }

    /// <summary>
    /// Ends the sample only when the session that began it is still active; success is passed as
    /// true only when MoveNext did not throw.
    /// </summary>
    private static Exception CombatHealthFinalizer(Exception __exception, HealthFrame __state)
    {
        if (__state != null && Active == __state.Owner)
        {
            var frame = __state;
            frame.Owner.Guard(
                "combat_health_after",
                () => frame.Owner.EndCombatHealth(frame.Sample, __exception == null));
        }
        return __exception;
    }

    private static void EnvironmentEnterPrefix(
        Il2CppRUMBLE.MoveSystem.Structure __instance,
        Collision __0,
        out EnvironmentFrame __state)
        => BeginEnvironmentCollision(__instance, __0, "enter", out __state);

    private static void EnvironmentStayPrefix(
        Il2CppRUMBLE.MoveSystem.Structure __instance,
        Collision __0,
        out EnvironmentFrame __state)
        => BeginEnvironmentCollision(__instance, __0, "stay", out __state);

    /// <summary>
    /// Saves the session's current environment collision into the frame and clears the slot before
    /// beginning this one, so each callback starts from an empty slot. The finalizer puts the saved
    /// value back even when the game's method throws. The two captures run under separate Guard
    /// labels.
    /// </summary>
    private static void BeginEnvironmentCollision(
        Il2CppRUMBLE.MoveSystem.Structure structure,
        Collision collision,
        string phase,
        out EnvironmentFrame state)
    {
        state = null;
        var session = Active;
        if (session == null) return;
        state = new EnvironmentFrame(session, session.ActiveEnvironmentCollision);
        session.ActiveEnvironmentCollision = null;
        session.Guard(
            "structure_environment_collision",
            () => session.BeginEnvironmentCollision(structure, collision, phase));
        session.Guard(
            "structure_side_player_contact",
            () => session.CaptureStructureSidePlayerContact(structure, collision, phase));
    }

    /// <summary>
    /// Uses the owner saved in the frame, not Active, so the restore happens even if the session
    /// changed during the callback.
    /// </summary>
    private static Exception EnvironmentCollisionFinalizer(
        Exception __exception,
        EnvironmentFrame __state)
    {
        if (__state != null)
        {
            __state.Owner.ActiveEnvironmentCollision = __state.Previous;
        }
        return __exception;
    }

    /// <summary>
    /// Forwards structure-on-structure contacts, together with the collision, to the session;
    /// nothing is opened here, so no finalizer is needed.
    /// </summary>
    private static void StructureCollisionPrefix(
        Il2CppRUMBLE.MoveSystem.Structure __0,
        Il2CppRUMBLE.MoveSystem.Structure __1,
        Collision __2)
    {
        var session = Active;
        session?.Guard("structure_collision_probe",
            () => session.OnStructureCollision(__0, __1, __2));
    }
    /// <summary>
    /// The pool fetch, return and kill hooks only forward the structure to the session, each under
    /// its own Guard label.
    /// </summary>
    private static void FetchPostfix(Il2CppRUMBLE.MoveSystem.Structure __instance)
    {
        var session = Active;
        session?.Guard("pool_fetch", () => session.OnFetch(__instance));
    }
    private static void ReturnPrefix(Il2CppRUMBLE.MoveSystem.Structure __instance)
    {
        var session = Active;
        session?.Guard("pool_return", () => session.OnReturn(__instance));
    }
    private static void KillPrefix(Il2CppRUMBLE.MoveSystem.Structure __instance)
    {
        var session = Active;
        session?.Guard("structure_kill", () => session.OnKill(__instance));
    }
    /// <summary>
    /// Both modifier Execute hooks hand the processor and stack configuration to one OnModifier
    /// handler; only the Guard label tells hold from flick.
    /// </summary>
    private static void HoldPrefix(
        Il2CppRUMBLE.MoveSystem.IProcessor __0,
        Il2CppRUMBLE.MoveSystem.StackConfiguration __1)
    {
        var session = Active;
        session?.Guard("hold_execute", () => session.OnModifier(__0, __1));
    }
    private static void FlickPrefix(
        Il2CppRUMBLE.MoveSystem.IProcessor __0,
        Il2CppRUMBLE.MoveSystem.StackConfiguration __1)
    {
        var session = Active;
        session?.Guard("flick_execute", () => session.OnModifier(__0, __1));
    }

    /// <summary>
    /// Harmony passes the returned step to ModifierStepPostfix, which ends it with the result of
    /// MoveNext.
    /// </summary>
    private static void HoldStepPrefix(
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase __instance,
        out StructureTelemetry.HudModifierStep? __state)
        => __state = BeginModifierStep(__instance, holdRoutine, "hold", ReadHoldDrive);

    // Whether this step starts a cast is read before the game advances the coroutine.
    private static void FlickStepPrefix(
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase __instance,
        out (StructureTelemetry.HudModifierStep? Step, bool StartsCast) __state)
    {
        bool startsCast = false;
        var session = Active;
        // The cast-start check runs only when the display or the HUD steps consume it and the
        // flick bindings exist; otherwise startsCast stays false.
        if (session != null
            && (session.ObserveFlickDisplay || session.ObserveHudModifierSteps)
            && flickRoutine != null)
        {
            session.Guard("flick_display_begin", () =>
                startsCast = session.IsFlickCastStart(__instance, flickRoutine));
        }
        // The HUD step and the cast flag travel together as one tuple, because a patch gets a
        // single __state.
        __state = (BeginModifierStep(__instance, flickRoutine, "flick",
            ReadFlickDrive), startsCast);
    }

    /// <summary>
    /// Opens a HUD force step keyed by the coroutine's native pointer. Returns null when there is
    /// no session, HUD steps are not observed, or the bindings are missing.
    /// </summary>
    private static StructureTelemetry.HudModifierStep? BeginModifierStep(
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase instance,
        ModifierRoutineBindings bindings,
        string kind,
        Func<object, ModifierRoutineBindings, object, ModifierDrive?> readDrive)
    {
        var session = Active;
        if (session == null || !session.ObserveHudModifierSteps || bindings == null)
            return null;

        StructureTelemetry.HudModifierStep? step = null;
        session.Guard($"hud_{kind}_force_begin", () =>
        {
            // The display closure is read once and captured here, so the drive reader later sees
            // the same closure object the step was begun with.
            var closure = bindings.Display(instance);
            // The drive is passed as a callback rather than read now, so the session decides
            // whether and when the prediction inputs are read.
            step = session.BeginHudModifierStep(
                instance.Pointer, kind,
                bindings.Processor(instance), bindings.Configuration(instance),
                bindings.Structure(closure), bindings.Body(closure),
                () => readDrive(instance, bindings, closure));
        });
        return step;
    }

    // Non-finite or non-positive readings become zero.
    private static float Finite(float value)
        => float.IsFinite(value) && value > 0f ? value : 0f;
    // The vertical offset may legitimately be negative, so only a non-finite value is rejected.
    private static float FiniteOffset(float value)
        => float.IsFinite(value) ? value : 0f;

    /// <summary>
    /// Takes the x component of each gain vector. A null controller or a failing read gives (0, 0,
    /// 0), and the drive is still built with those zeros.
    /// </summary>
    private static (float P, float I, float D) ReadGains(
        Il2CppRUMBLE.Utilities.PIDControllerVelocity pid)
    {
        try
        {
            return pid == null
                ? default
                : (pid.proportionalGain.x, pid.integralGain.x, pid.derivativeGain.x);
        }
        catch { return default; }
    }

    private static void WarnOnce(string kind, Exception error)
    {
        // HashSet.Add returns false for a kind that is already present, so the second and later
        // failures of the same kind are silent.
        if (!Warned.Add(kind)) return;
        MelonLoader.MelonLogger.Warning(
            $"Could not read the game's {kind} drive, so the prediction skips it: {error.Message}");
    }

    /// <summary>
    /// Builds the hold prediction input from the running coroutine and its closure. A missing head
    /// or hand gives null, and any exception is warned once per kind and also gives null.
    /// </summary>
    private static ModifierDrive? ReadHoldDrive(object routine, ModifierRoutineBindings bindings, object closure)
    {
        try
        {
            var head = bindings.Head(routine);
            var hand = bindings.Hand(routine);
            if (head == null || hand == null) return null;
            var modifier = bindings.Modifier<Il2CppRUMBLE.MoveSystem.HoldModifier>(routine);

            // Convert.ToSingle with the invariant culture turns the game's numeric field into a
            // float, whatever its declared numeric type.
            var holdForce = Convert.ToSingle(modifier.ForcePercentage, System.Globalization.CultureInfo.InvariantCulture);
            var holdGrounded = Convert.ToSingle(
                modifier.GroundedForcePercentage, System.Globalization.CultureInfo.InvariantCulture);
            var reach = bindings.Reach(closure);
            var reachOffset = bindings.ReachOffset(closure);
            var headOffset = Convert.ToSingle(modifier.headOffset, System.Globalization.CultureInfo.InvariantCulture);
            var (kp, ki, kd) = ReadGains(bindings.VelocityPid(routine));
            // Break speeds pass through Finite, so a NaN or negative threshold is sent as 0.
            var breakSpeed = Finite(Convert.ToSingle(
                modifier.VelocityTreshold, System.Globalization.CultureInfo.InvariantCulture));
            var groundedBreakSpeed = Finite(Convert.ToSingle(
                modifier.GroundedVelocityTreshold, System.Globalization.CultureInfo.InvariantCulture));
            if (!breakSpeedsLogged)
            {
                breakSpeedsLogged = true;
                TrainerLog.Info(
                    $"Hold break speeds read from the game: {breakSpeed:0.##} m/s free, " +
                    $"{groundedBreakSpeed:0.##} m/s grounded.");
            }

            // Forces are divided by 2500, so a ForcePercentage of 1250 becomes 0.5. Hold passes
            // null where flick passes a target rotation, and the reach values pass through Finite
            // while the head offset keeps its sign.
            return new ModifierDrive(
                ModifierKind.Hold, ToNumerics(head.position), ToNumerics(hand.position),
                holdForce / 2500f, default, default, holdGrounded / 2500f, null,
                Finite(reach), Finite(reachOffset), FiniteOffset(headOffset),
                kp, ki, kd, breakSpeed, groundedBreakSpeed);
        }
        catch (Exception error) { WarnOnce("hold", error); return null; }
    }

    /// <summary>
    /// Builds the flick prediction input. It needs both hands and the head, and like the hold
    /// reader it turns any exception into one warning per kind and a null result.
    /// </summary>
    private static ModifierDrive? ReadFlickDrive(object routine, ModifierRoutineBindings bindings, object closure)
    {
        try
        {
            var left = bindings.LeftHand(closure);
            var right = bindings.RightHand(closure);
            var head = bindings.Head(routine);
            if (left == null || right == null || head == null) return null;
            var modifier = bindings.Modifier<Il2CppRUMBLE.MoveSystem.FlickModifier>(routine);
            var bodyForce = Convert.ToSingle(modifier.holdForceScalar, System.Globalization.CultureInfo.InvariantCulture);
            // The body point is the midpoint of the two hands: hands at (0, 1, 0) and (0.4, 1, 2)
            // give (0.2, 1, 1).
            var body = (right.position + left.position) * 0.5f;
            var target = bindings.Target(routine);
            var reach = bindings.Reach(closure);
            var reachOffset = bindings.ReachOffset(closure);
            var headOffset = Convert.ToSingle(modifier.headOffset, System.Globalization.CultureInfo.InvariantCulture);
            var (kp, ki, kd) = ReadGains(bindings.VelocityPid(routine));
            // The scalar is divided by 1000, so 500 becomes 0.5. A fixed 0.6 goes where hold
            // passes its grounded force, the Unity target rotation is copied component by
            // component, and both break speeds are 0.
            return new ModifierDrive(
                ModifierKind.Flick, ToNumerics(head.position), ToNumerics(body),
                bodyForce / 1000f, default, default, 0.6f,
                new System.Numerics.Quaternion(target.x, target.y, target.z, target.w),
                Finite(reach), Finite(reachOffset), FiniteOffset(headOffset),
                kp, ki, kd, 0f, 0f);
        }
        catch (Exception error) { WarnOnce("flick", error); return null; }
    }

    /// <summary>
    /// Copies a Unity vector into the System.Numerics type that the ModifierDrive position
    /// arguments take.
    /// </summary>
    private static System.Numerics.Vector3 ToNumerics(Vector3 value)
        => new(value.x, value.y, value.z);

    /// <summary>
    /// Runs three consumers in order after MoveNext: it ends the HUD step, then runs the flick
    /// controller observer, then the flick display. Each consumer gets the StartsCast flag taken in
    /// the prefix.
    /// </summary>
    private static void FlickStepPostfix(
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase __instance,
        bool __result,
        (StructureTelemetry.HudModifierStep? Step, bool StartsCast) __state)
    {
        ModifierStepPostfix(__result, __state.Step);
        var session = Active;
        if (session != null && session.ObserveHudModifierSteps && flickRoutine != null)
        {
            session.Guard("flick_controller", () =>
                session.ObserveFlickController(__instance, flickRoutine, __result, __state.StartsCast));
        }

        var telemetry = Active;
        // The display part runs only when the display is observed and the flick bindings exist,
        // whether or not HUD steps are observed.
        if (telemetry == null || !telemetry.ObserveFlickDisplay)
            return;
        var bindings = flickRoutine;
        if (bindings == null) return;
        telemetry.Guard(
            "flick_display",
            () => telemetry.ObserveFlickStep(__instance, bindings, __result, __state.StartsCast));
    }

    /// <summary>
    /// Ends a step only when the session that began it is still active. The pattern unwraps the
    /// nullable step and takes its owner in one test, and __result is the value MoveNext returned.
    /// </summary>
    private static void ModifierStepPostfix(bool __result, StructureTelemetry.HudModifierStep? __state)
    {
        if (__state is { Owner: var owner } step && Active == owner)
            owner.Guard("hud_modifier_force_end", () => owner.EndHudModifierStep(step, __result));
    }

    /// <summary>
    /// The postfix is skipped when MoveNext throws, so the finalizer then ends the step as not
    /// continuing.
    /// </summary>
    private static Exception HoldStepFinalizer(Exception __exception, StructureTelemetry.HudModifierStep? __state)
    {
        if (__exception != null) ModifierStepPostfix(false, __state);
        return __exception;
    }

    private static Exception FlickStepFinalizer(
        Exception __exception, (StructureTelemetry.HudModifierStep? Step, bool StartsCast) __state)
    {
        if (__exception != null) ModifierStepPostfix(false, __state.Step);
        return __exception;
    }

    // How one install turned out. The split lets the log say how many hooks are in and how many of
    // them the trainer had to go without, and which features that costs.
    private enum HookState { Ok, Degraded, Failed }

    /// <summary>
    /// Feature comes from the Features map; Detail holds the error or the degraded reason and is
    /// null for Ok entries.
    /// </summary>
    private sealed record HookStatus(
        string Name, string Feature, HookState State, string Detail);

    /// <summary>
    /// Previous is the environment collision that was active before the callback; the finalizer
    /// puts it back.
    /// </summary>
    private sealed record EnvironmentFrame(
        StructureTelemetry Owner, StructureTelemetry.EnvironmentCollision Previous);

    /// <summary>
    /// Owner is the session that opened the sample, and it is compared with Active before the
    /// sample is ended.
    /// </summary>
    private sealed record HealthFrame(
        StructureTelemetry Owner, StructureTelemetry.CombatHealthSample Sample);
}
