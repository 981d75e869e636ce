/*
 * Forwards calls from game methods (structure pooling and kills, hold and flick modifiers, combat
 * hit registration, combat coroutines and collisions) to whichever StructureTelemetry is active at
 * the moment. It does this with Harmony prefixes, postfixes and finalizers. Every hook reads
 * Active again and does nothing when it is null, and it runs its work through Guard with its own
 * label. Paired hooks pass a frame from prefix to postfix or finalizer through Harmony's __state,
 * so the closing call goes to the telemetry that opened it. Dispose removes every patch recorded
 * while the hooks were installed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Il2CppObjectBase = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
using MelonLoader;
using UnityEngine;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Utilities;

namespace RumbleFlightTrainer;

internal sealed class FlightGameHooks : IDisposable
{
    private readonly MelonLogger.Instance logger;
    /// <summary>
    /// The Harmony id is passed to Unpatch in Dispose, so only patches made under this id are
    /// removed.
    /// </summary>
    private readonly Harmony harmony = new("TorvoVia.RumbleFlightRuntime");
    /// <summary>
    /// Records each method patched successfully; Patch checks it to skip a second patch and Dispose
    /// walks it to unpatch.
    /// </summary>
    private readonly List<MethodBase> methods = [];
    /// <summary>
    /// Read on each call rather than cached, so a hook always sees the telemetry current when the
    /// game calls it.
    /// </summary>
    private static StructureTelemetry? Active => FlightRuntime.ActiveTelemetry;
    /// <summary>
    /// Static so the static hooks can reach them; each stays null when its coroutine type could not
    /// be found or patched, and the matching health prefix then yields no frame.
    /// </summary>
    private static CombatRoutine? hitRoutine, belowRoutine, jumpRoutine, remoteJumpRoutine;
    /// <summary>
    /// Makes the hold break-speed message print once per process.
    /// </summary>
    private static bool breakSpeedsLogged;
    /// <summary>
    /// Holds the drive kinds already warned about, so each kind logs at most one warning.
    /// </summary>
    private static readonly HashSet<string> Warned = [];

    public bool StructureCollisionProbeInstalled { get; }
    public bool EnvironmentCollisionProbeInstalled { get; }

    /// <summary>
    /// Every hook is attempted independently: a failed Patch logs and returns false, and
    /// installation goes on with the rest.
    /// </summary>
    public FlightGameHooks(MelonLogger.Instance logger, bool hitWarningEnabled)
    {
        this.logger = logger;
        Patch(typeof(Structure), nameof(Structure.OnFetchFromPool), nameof(FetchPostfix), postfix: true);
        Patch(typeof(Structure), nameof(Structure.OnReturnToPool), nameof(ReturnPrefix));
        Patch(typeof(Structure), nameof(Structure.Kill), nameof(KillPrefix));
        Patch(typeof(HoldModifier), nameof(HoldModifier.Execute), nameof(HoldPrefix));
        Patch(typeof(FlickModifier), nameof(FlickModifier.Execute), nameof(FlickPrefix));
        // The step hooks add a postfix to each coroutine's MoveNext. Each postfix closes the step
        // its prefix opened, or the finalizer does when MoveNext throws.
        if (hitWarningEnabled)
        {
            Patch(typeof(HoldModifier._Execute_d__18), nameof(HoldModifier._Execute_d__18.MoveNext),
                nameof(HoldStepPrefix), after: nameof(ModifierStepPostfix), finalizer: nameof(ModifierStepFinalizer));
            Patch(typeof(FlickModifier._Execute_d__19), nameof(FlickModifier._Execute_d__19.MoveNext),
                nameof(FlickStepPrefix), after: nameof(ModifierStepPostfix), finalizer: nameof(ModifierStepFinalizer));
        }
        // The finalizer closes the registration even when RegisterPlayerHitEvent throws; the score
        // postfix and combat-event prefix below only act while that registration is open.
        Patch(typeof(CombatManager), nameof(CombatManager.RegisterPlayerHitEvent), nameof(PlayerHitPrefix), finalizer: nameof(PlayerHitFinalizer));
        Patch(typeof(CombatManager), nameof(CombatManager.GetPjotrVelocityFactor), nameof(PlayerHitScorePostfix), postfix: true);
        Patch(typeof(CombatManager), nameof(CombatManager.RegisterCombatEvent), nameof(RegisterCombatEventPrefix));
        // Each result is stored so the matching health prefix can map a running coroutine back to
        // its closure object.
        hitRoutine = PatchRoutine("__c__DisplayClass91_0", "__ProcessPlayerHitEvent_g__MasterClient_0_d", 1, 3, nameof(HitHealthPrefix));
        belowRoutine = PatchRoutine("__c__DisplayClass93_0", "__ProcessPlayerHitFromBeneathEvent_g__MasterClient_0_d", 0, 2, nameof(BelowHealthPrefix));
        jumpRoutine = PatchRoutine("__c__DisplayClass96_0", "__ProcessJumpOnStructureEvent_g__MasterClient_0_d", 0, 2, nameof(JumpHealthPrefix));
        remoteJumpRoutine = PatchRoutine("__c__DisplayClass96_0", "__ProcessJumpOnStructureEvent_g__RemoteClient_1_d", 1, 2, nameof(RemoteJumpHealthPrefix));
        // The parameter types select this exact overload, since DeclaredMethod would otherwise
        // match by name only.
        StructureCollisionProbeInstalled = Patch(
            typeof(CombatManager), nameof(CombatManager.RegisterStructureCollisionEvent),
            nameof(StructureCollisionPrefix), parameterTypes: [typeof(Structure), typeof(Structure), typeof(Collision)]);
        bool enterInstalled = Patch(typeof(Structure), nameof(Structure.OnCollisionEnter),
            nameof(EnvironmentEnterPrefix), finalizer: nameof(EnvironmentCollisionFinalizer));
        bool stayInstalled = Patch(typeof(Structure), nameof(Structure.OnCollisionStay),
            nameof(EnvironmentStayPrefix), finalizer: nameof(EnvironmentCollisionFinalizer));
        // The environment probe counts as installed only when both the enter and the stay patches
        // succeeded.
        EnvironmentCollisionProbeInstalled = enterInstalled && stayInstalled;
    }

    /// <summary>
    /// A failure on one method is logged and the loop carries on with the remaining methods; the
    /// list itself is not cleared.
    /// </summary>
    public void Dispose()
    {
        foreach (MethodBase method in methods)
        {
            try
            {
                harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
            }
            catch (Exception error)
            {
                logger.Warning($"Could not remove flight hook {method.Name}: {error.Message}");
            }
        }
    }

    /// <summary>
    /// Returns null when the coroutine type is not found or its MoveNext cannot be patched, so
    /// callers never hold a routine without a hook.
    /// </summary>
    private CombatRoutine? PatchRoutine(
        string closureClass, string originalName, int generatedIndex, int generatedCount, string hook)
    {
        CombatRoutine? routine = CombatRoutine.Find(
            closureClass, originalName, generatedIndex, generatedCount, out string? why);
        if (routine is null)
        {
            logger.Warning($"Flight hook for {originalName} skipped: {why}");
            return null;
        }

        // Patches the coroutine's MoveNext with the health prefix and CombatHealthFinalizer, so a
        // sample is taken around each step of the coroutine.
        return Patch(routine.Type, nameof(IEnumerator.MoveNext), hook, finalizer: nameof(CombatHealthFinalizer))
            ? routine
            : null;
    }

    /// <summary>
    /// Returns true when the method is patched now or was patched before, and false after logging
    /// any failure.
    /// </summary>
    private bool Patch(Type gameType, string methodName, string hook,
        bool postfix = false, Type[]? parameterTypes = null, string? finalizer = null, string? after = null)
    {
        try
        {
            // DeclaredMethod only finds methods declared on the type itself; a null result is
            // turned into an exception so the catch below logs it.
            MethodInfo info = AccessTools.DeclaredMethod(gameType, methodName, parameterTypes)
                ?? throw new MissingMethodException(gameType.FullName, methodName);
            if (methods.Contains(info)) return true;
            var marker = new HarmonyMethod(typeof(FlightGameHooks), hook);
            // In postfix mode the hook becomes the postfix and any after or finalizer argument is
            // ignored; otherwise the hook is the prefix.
            if (postfix) harmony.Patch(info, postfix: marker);
            else harmony.Patch(info, prefix: marker,
                postfix: after is null ? null : new HarmonyMethod(typeof(FlightGameHooks), after),
                finalizer: finalizer is null ? null : new HarmonyMethod(typeof(FlightGameHooks), finalizer));
            methods.Add(info);
            return true;
        }
        catch (Exception error)
        {
            logger.Warning($"Flight hook {gameType.Name}.{methodName} failed: {error.Message}");
            return false;
        }
    }

    /// <summary>
    /// __state stays null unless the guarded begin call assigns the registration, and the finalizer
    /// then has nothing to close.
    /// </summary>
    private static void PlayerHitPrefix(Structure __0, Player __1, out StructureTelemetry.PlayerHitRegistration? __state)
    {
        StructureTelemetry.PlayerHitRegistration? registration = null;
        StructureTelemetry? capture = Active;
        capture?.Guard("player_hit_registration", () => registration = capture.BeginPlayerHitRegistration(__0, __1));
        __state = registration;
    }

    /// <summary>
    /// Ends the registration on the telemetry that began it, even if Active has changed since; the
    /// exception is returned unchanged so the game still sees it.
    /// </summary>
    private static Exception? PlayerHitFinalizer(Exception? __exception, StructureTelemetry.PlayerHitRegistration? __state)
    {
        if (__state is { } registration) registration.Owner.EndPlayerHitRegistration(registration);
        return __exception;
    }

    /// <summary>
    /// Only calls whose int argument is 0, made while a player-hit registration is open, are passed
    /// on with the computed result.
    /// </summary>
    private static void PlayerHitScorePostfix(
        CombatManager __instance, Vector3 __0, int __1, Vector3 __2, int __3, float __result)
    {
        if (__1 != 0) return;
        StructureTelemetry? capture = Active;
        if (capture is not { PlayerHitRegistrationActive: true }) return;
        capture.Guard("player_hit_score", () =>
            capture.ReadPlayerHitScore(__instance, __0, __2, __3, __result));
    }

    /// <summary>
    /// Runs before the game registers the event, so the telemetry can pair the event with the score
    /// read during the same registration.
    /// </summary>
    private static void RegisterCombatEventPrefix(ICombatEvent __0)
    {
        StructureTelemetry? capture = Active;
        if (capture is not { PlayerHitRegistrationActive: true }) return;
        capture.Guard("player_hit_event_score", () => capture.MatchPlayerHitScore(__0));
    }

    /// <summary>
    /// When hitRoutine is null or Owner returns another type, the closure is null and no health
    /// frame is created.
    /// </summary>
    private static void HitHealthPrefix(object __instance, out HealthFrame? __state) =>
        __state = BeginCombatHealth(capture =>
        {
            CombatManager.__c__DisplayClass91_0? closure = hitRoutine?.Owner(__instance) as CombatManager.__c__DisplayClass91_0;
            PlayerHitEvent? @event = closure?.playerHitEvent;
            return @event is null ? null
                : capture.BeginCombatHealth(@event.Player, @event.StructureSnapshot,
                    "player_hit", @event.Timestamp);
        });

    private static void BelowHealthPrefix(object __instance, out HealthFrame? __state) =>
        __state = BeginCombatHealth(capture =>
        {
            CombatManager.__c__DisplayClass93_0? closure = belowRoutine?.Owner(__instance) as CombatManager.__c__DisplayClass93_0;
            PlayerHitFromBeneathEvent? @event = closure?.playerHitEvent;
            return @event is null ? null
                : capture.BeginCombatHealth(@event.Player, @event.StructureSnapshot,
                    "player_hit_from_beneath", @event.Timestamp);
        });

    private static void JumpHealthPrefix(object __instance, out HealthFrame? __state) =>
        __state = BeginCombatHealth(capture =>
        {
            CombatManager.__c__DisplayClass96_0? closure = jumpRoutine?.Owner(__instance) as CombatManager.__c__DisplayClass96_0;
            JumpOnStructureEvent? @event = closure?.jumpOnStructureEvent;
            return @event is null ? null
                : capture.BeginCombatHealth(@event.Player, @event.StructureSnapshot,
                    "jump_on_structure", @event.Timestamp);
        });

    /// <summary>
    /// The remote-client coroutine shares the closure type and the jump_on_structure label with the
    /// master-client one.
    /// </summary>
    private static void RemoteJumpHealthPrefix(object __instance, out HealthFrame? __state) =>
        __state = BeginCombatHealth(capture =>
        {
            CombatManager.__c__DisplayClass96_0? closure = remoteJumpRoutine?.Owner(__instance) as CombatManager.__c__DisplayClass96_0;
            JumpOnStructureEvent? @event = closure?.jumpOnStructureEvent;
            return @event is null ? null
                : capture.BeginCombatHealth(@event.Player, @event.StructureSnapshot,
                    "jump_on_structure", @event.Timestamp);
        });

    /// <summary>
    /// The telemetry is captured once and stored in the frame, so the finalizer can check that the
    /// same instance is still active.
    /// </summary>
    private static HealthFrame? BeginCombatHealth(Func<StructureTelemetry, StructureTelemetry.CombatHealthSample?> read)
    {
        StructureTelemetry? capture = Active;
        if (capture is null) return null;
        StructureTelemetry.CombatHealthSample? sample = null;
        capture.Guard("combat_health_before", () => sample = read(capture));
        // A sample that was never produced leaves no frame, and the finalizer then does nothing.
        return sample is null ? null : new HealthFrame(capture, sample);
    }

    /// <summary>
    /// Ends the sample only if its telemetry is still the active one; the success flag is true when
    /// MoveNext did not throw.
    /// </summary>
    private static Exception? CombatHealthFinalizer(Exception? __exception, HealthFrame? __state)
    {
        if (__state is { } frame && Active == frame.Owner)
        {
            frame.Owner.Guard("combat_health_after", () => frame.Owner.EndCombatHealth(frame.Sample, __exception is null));
        }
        return __exception;
    }

    private static void ReturnPrefix(Structure __instance)
    {
        StructureTelemetry? capture = Active;
        capture?.Guard("pool_return", () => capture.OnReturn(__instance));
    }

    private static void KillPrefix(Structure __instance)
    {
        StructureTelemetry? capture = Active;
        capture?.Guard("structure_kill", () => capture.OnKill(__instance));
    }

    /// <summary>
    /// Hold and flick share OnModifier and differ only in their Guard label.
    /// </summary>
    private static void HoldPrefix(IProcessor __0, StackConfiguration __1)
    {
        StructureTelemetry? capture = Active;
        capture?.Guard("hold_execute", () => capture.OnModifier(__0, __1));
    }

    private static void FlickPrefix(IProcessor __0, StackConfiguration __1)
    {
        StructureTelemetry? capture = Active;
        capture?.Guard("flick_execute", () => capture.OnModifier(__0, __1));
    }

    /// <summary>
    /// __state is set first because an out parameter must be assigned on every return path,
    /// including the early one.
    /// </summary>
    private static void HoldStepPrefix(HoldModifier._Execute_d__18 __instance, out StructureTelemetry.HudModifierStep? __state)
    {
        __state = null;
        StructureTelemetry? capture = Active;
        if (capture is null || !capture.ObserveHudModifierSteps) return;
        StructureTelemetry.HudModifierStep? step = null;
        // The coroutine's native pointer is passed as its identity, and ReadHoldDrive is handed
        // over as a delegate, not called here.
        capture.Guard("hud_hold_force_begin", () =>
            step = capture.BeginHudModifierStep(__instance.Pointer, "hold", __instance.processor,
                __instance.config, __instance.__8__1?.structure, __instance.__8__1?.rb,
                () => ReadHoldDrive(__instance)));
        __state = step;
    }

    private static void FlickStepPrefix(FlickModifier._Execute_d__19 __instance, out StructureTelemetry.HudModifierStep? __state)
    {
        __state = null;
        StructureTelemetry? capture = Active;
        if (capture is null || !capture.ObserveHudModifierSteps) return;
        StructureTelemetry.HudModifierStep? step = null;
        capture.Guard("hud_flick_force_begin", () =>
            step = capture.BeginHudModifierStep(__instance.Pointer, "flick", __instance.processor,
                __instance.config, __instance.__8__1?.structure, __instance.__8__1?.rb,
                () => ReadFlickDrive(__instance)));
        __state = step;
    }

    /// <summary>
    /// Clamps to a finite positive value: NaN or infinity become 0, -3 becomes 0, and 2.5 stays
    /// 2.5.
    /// </summary>
    private static float Finite(float value) => float.IsFinite(value) && value > 0f ? value : 0f;

    /// <summary>
    /// Unlike Finite it keeps negative values, so an offset of -0.2 passes through and only NaN or
    /// infinity become 0.
    /// </summary>
    private static float FiniteOffset(float value) => float.IsFinite(value) ? value : 0f;

    /// <summary>
    /// Uses the x component of each gain vector; a null controller or any exception while reading
    /// gives (0, 0, 0).
    /// </summary>
    private static (float P, float I, float D) ReadGains(PIDControllerVelocity? controller)
    {
        try
        {
            return controller is null ? default : (
                controller.proportionalGain.x, controller.integralGain.x, controller.derivativeGain.x);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Uses the static MelonLogger because the hooks are static and have no access to the instance
    /// logger; HashSet.Add returns false for a repeated kind.
    /// </summary>
    private static void WarnOnce(string kind, Exception error)
    {
        if (Warned.Add(kind))
            MelonLogger.Warning(
                $"Could not read the game's {kind} drive, so the prediction skips it: {error.Message}");
    }

    /// <summary>
    /// Returns null when either transform is missing or any read throws, and the caller then has no
    /// drive for this step.
    /// </summary>
    private static Nullable<ModifierDrive> ReadHoldDrive(HoldModifier._Execute_d__18 routine)
    {
        try
        {
            Transform? head = routine._headTransform_5__3, hand = routine._handTransform_5__4;
            if (head == null || hand == null) return null;
            float forcePercentage = Convert.ToSingle(routine.__4__this.ForcePercentage, CultureInfo.InvariantCulture);
            float grounded = Convert.ToSingle(
                routine.__4__this.GroundedForcePercentage, CultureInfo.InvariantCulture);
            float n = routine.__8__1?.n ?? 0f;
            float n2 = routine.__8__1?.n2 ?? 0f;
            float offset = Convert.ToSingle(routine.__4__this.headOffset, CultureInfo.InvariantCulture);
            var (p, i, d) = ReadGains(routine._velocityPIDController_5__2);
            // Each break speed goes through Finite, so a missing, negative or non-finite threshold
            // arrives as 0.
            float breakSpeed = Finite(Convert.ToSingle(
                routine.__4__this.VelocityTreshold, CultureInfo.InvariantCulture));
            float breakSpeedGrounded = Finite(Convert.ToSingle(
                routine.__4__this.GroundedVelocityTreshold, CultureInfo.InvariantCulture));
            if (!breakSpeedsLogged)
            {
                breakSpeedsLogged = true;
                MelonLogger.Msg(
                    $"Hold break speeds read from the game: {breakSpeed:0.##} m/s free, {breakSpeedGrounded:0.##} m/s grounded.");
            }

            // Both force percentages are divided by 2500, so a ForcePercentage of 1250 becomes
            // 0.5; the two defaulted slots and the null rotation are left empty for hold.
            return new ModifierDrive(
                ModifierKind.HoldTowards, ToNumerics(head.position), ToNumerics(hand.position),
                forcePercentage / 2500f, default, default,
                grounded / 2500f,
                null,
                Finite(n), Finite(n2), FiniteOffset(offset),
                p, i, d, breakSpeed, breakSpeedGrounded);
        }
        catch (Exception error)
        {
            WarnOnce("hold", error);
            return null;
        }
    }

    /// <summary>
    /// Requires both hands and the head transform; if any is missing it returns null before reading
    /// the remaining fields.
    /// </summary>
    private static Nullable<ModifierDrive> ReadFlickDrive(FlickModifier._Execute_d__19 routine)
    {
        try
        {
            FlickModifier.__c__DisplayClass19_0? closure = routine.__8__1;
            Transform? head = routine._head_5__2;
            if (closure?.rightHand == null || closure.leftHand == null || head == null) return null;
            float forceScalar = Convert.ToSingle(
                routine.__4__this.holdForceScalar, CultureInfo.InvariantCulture);
            // The target point is the midpoint of the two hands: hands at (0, 1, 0) and (0, 1, 2)
            // give (0, 1, 1).
            Vector3 handCenter = (closure.rightHand.position + closure.leftHand.position) * 0.5f;
            Quaternion rotation = routine._targetFlickRotation_5__6;
            float n = closure.n;
            float n2 = closure.n2;
            float offset = Convert.ToSingle(routine.__4__this.headOffset, CultureInfo.InvariantCulture);
            var (p, i, d) = ReadGains(routine._velocityPIDController_5__3);

            // The force scalar is divided by 1000, so 500 becomes 0.5; the constant 0.6 fills the
            // slot hold takes from GroundedForcePercentage, and both break speeds are 0.
            return new ModifierDrive(
                ModifierKind.FlickTowards, ToNumerics(head.position), ToNumerics(handCenter),
                forceScalar / 1000f, default, default,
                0.6f,
                new System.Numerics.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w),
                Finite(n), Finite(n2), FiniteOffset(offset),
                p, i, d, 0f, 0f);
        }
        catch (Exception error)
        {
            WarnOnce("flick", error);
            return null;
        }
    }

    /// <summary>
    /// Copies Unity's vector into System.Numerics component by component, since ModifierDrive holds
    /// System.Numerics values.
    /// </summary>
    private static System.Numerics.Vector3 ToNumerics(Vector3 value) => new(value.x, value.y, value.z);

    /// <summary>
    /// __result is MoveNext's return value, false once the coroutine has finished; the step is only
    /// closed if its telemetry is still active.
    /// </summary>
    private static void ModifierStepPostfix(bool __result, Nullable<StructureTelemetry.HudModifierStep> __state)
    {
        if (__state is { } step && Active == step.Owner)
        {
            step.Owner.Guard("hud_modifier_force_end", () => step.Owner.EndHudModifierStep(step, __result));
        }
    }

    private static Exception? ModifierStepFinalizer(Exception? __exception, Nullable<StructureTelemetry.HudModifierStep> __state)
    {
        // The postfix is skipped when MoveNext throws, so the step is closed here as finished.
        if (__exception is not null) ModifierStepPostfix(false, __state);
        return __exception;
    }

    /// <summary>
    /// Keeps the collision that was active before this callback, so the finalizer can put it back
    /// when the callback returns or throws.
    /// </summary>
    private sealed record EnvironmentFrame(StructureTelemetry Owner, StructureTelemetry.EnvironmentCollision? Previous);
    /// <summary>
    /// Pairs a health sample with the telemetry that took it, for the ownership check in
    /// CombatHealthFinalizer.
    /// </summary>
    private sealed record HealthFrame(StructureTelemetry Owner, StructureTelemetry.CombatHealthSample Sample);

    /// <summary>
    /// Saves the current collision and clears it before beginning a new one, so the telemetry does
    /// not see the collision from an outer callback.
    /// </summary>
    private static void BeginEnvironmentCollision(Structure structure, Collision collision, string phase, out EnvironmentFrame? state)
    {
        state = null;
        StructureTelemetry? capture = Active;
        if (capture is null) return;
        state = new EnvironmentFrame(capture, capture.ActiveEnvironmentCollision);
        capture.ActiveEnvironmentCollision = null;
        // The environment collision and the structure-side player contact are guarded under
        // separate labels.
        capture.Guard("structure_environment_collision", () => capture.BeginEnvironmentCollision(structure, collision, phase));
        capture.Guard("structure_side_player_contact", () => capture.CaptureStructureSidePlayerContact(structure, collision, phase));
    }

    /// <summary>
    /// Restores the saved collision on the telemetry that saved it, whether or not Active has
    /// changed or the callback threw.
    /// </summary>
    private static Exception? EnvironmentCollisionFinalizer(Exception? __exception, EnvironmentFrame? __state)
    {
        if (__state is { } frame) frame.Owner.ActiveEnvironmentCollision = frame.Previous;
        return __exception;
    }

    /// <summary>
    /// Enter and stay share one path and differ only in the phase string passed to the telemetry.
    /// </summary>
    private static void EnvironmentEnterPrefix(Structure __instance, Collision __0, out EnvironmentFrame? __state) =>
        BeginEnvironmentCollision(__instance, __0, "enter", out __state);

    private static void EnvironmentStayPrefix(Structure __instance, Collision __0, out EnvironmentFrame? __state) =>
        BeginEnvironmentCollision(__instance, __0, "stay", out __state);

    /// <summary>
    /// Parameter order follows the overload selected in the constructor: two structures, then the
    /// collision.
    /// </summary>
    private static void StructureCollisionPrefix(Structure __0, Structure __1, Collision __2)
    {
        StructureTelemetry? capture = Active;
        capture?.Guard("structure_collision_probe", () => capture.OnStructureCollision(__0, __1, __2));
    }

    /// <summary>
    /// Runs as a postfix, so the telemetry sees the structure after the game's fetch-from-pool code
    /// has run.
    /// </summary>
    private static void FetchPostfix(Structure __instance)
    {
        StructureTelemetry? capture = Active;
        capture?.Guard("pool_fetch", () => capture.OnFetch(__instance));
    }
}
