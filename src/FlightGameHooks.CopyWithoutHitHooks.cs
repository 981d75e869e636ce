/*
 * Installs Harmony patches on game methods for structure pooling, kills, hold and flick modifiers
 * and collisions, and forwards each call to the telemetry that is active at that moment. Every
 * hook reads FlightRuntime.ActiveTelemetry once and does nothing when it is null, so the patches
 * stay in place but idle when no telemetry is active. The collision enter and stay prefixes save
 * the telemetry's current environment collision in Harmony's state and clear it. A finalizer puts
 * it back after the game method ends, even when that method throws. Patched methods are recorded
 * so that Dispose removes exactly those.
 */
using System.Reflection;
using HarmonyLib;
using Il2CppRUMBLE.MoveSystem;
using MelonLoader;
using UnityEngine;

namespace RumbleFlightTrainer;

internal sealed class FlightGameHooks : IDisposable
{
    /// <summary>
    /// Carried from prefix to finalizer through __state. Owner is kept so the restore reaches the
    /// telemetry that was active at entry, even if the active one changes during the call.
    /// </summary>
    private sealed record EnvironmentFrame(
        StructureTelemetry Owner,
        StructureTelemetry.EnvironmentCollision? Previous);

    private static StructureTelemetry? Active => FlightRuntime.ActiveTelemetry;
    private readonly MelonLogger.Instance logger;
    /// <summary>
    /// Its Id is passed to Unpatch, so Dispose removes only patches added through this instance.
    /// </summary>
    private readonly Harmony harmony = new("TorvoVia.RumbleFlightRuntime");
    private readonly List<MethodBase> methods = [];

    /// <summary>
    /// False when the game method was not found or patching threw. The other five patches report
    /// failure only through the log.
    /// </summary>
    public bool StructureCollisionProbeInstalled { get; }
    public bool EnvironmentCollisionProbeInstalled { get; }

    public FlightGameHooks(MelonLogger.Instance logger)
    {
        this.logger = logger;
        Patch(typeof(Structure), nameof(Structure.OnFetchFromPool), nameof(FetchPostfix), true);
        Patch(typeof(Structure), nameof(Structure.OnReturnToPool), nameof(ReturnPrefix));
        Patch(typeof(Structure), nameof(Structure.Kill), nameof(KillPrefix));
        Patch(typeof(HoldModifier), nameof(HoldModifier.Execute), nameof(HoldPrefix));
        Patch(typeof(FlickModifier), nameof(FlickModifier.Execute), nameof(FlickPrefix));
        // Observe structure touches where CombatManager registers them.
        StructureCollisionProbeInstalled = Patch(
            typeof(CombatManager),
            nameof(CombatManager.RegisterStructureCollisionEvent),
            nameof(StructureCollisionPrefix),
            parameterTypes: [
                typeof(Structure),
                typeof(Structure),
                typeof(Collision),
            ]);
        // These lifecycle hooks observe RUMBLE's raw collision callback and
        // restore the previous callback frame through a Harmony finalizer.
        var enterInstalled = Patch(
            typeof(Structure),
            nameof(Structure.OnCollisionEnter),
            nameof(EnvironmentEnterPrefix),
            finalizer: nameof(EnvironmentCollisionFinalizer));
        var stayInstalled = Patch(
            typeof(Structure),
            nameof(Structure.OnCollisionStay),
            nameof(EnvironmentStayPrefix),
            finalizer: nameof(EnvironmentCollisionFinalizer));
        // Both enter and stay must be patched for the probe to count as installed, so one of them
        // may still be active when this is false.
        EnvironmentCollisionProbeInstalled = enterInstalled && stayInstalled;
    }

    private bool Patch(
        Type gameType,
        string methodName,
        string hook,
        bool postfix = false,
        Type[]? parameterTypes = null,
        string? finalizer = null)
    {
        try
        {
            // A null parameterTypes matches by name alone, while passing types selects one
            // overload. A method that is not found becomes an exception, so it is logged and
            // reported like any other patch failure.
            var original = AccessTools.DeclaredMethod(
                gameType,
                methodName,
                parameterTypes) ?? throw new MissingMethodException(
                    gameType.FullName,
                    methodName);
            // A method already patched here is reported as installed without being patched again.
            if (methods.Contains(original))
                return true;
            var patch = new HarmonyMethod(typeof(FlightGameHooks), hook);
            // Postfix hooks get no finalizer, so the finalizer argument is ignored for them.
            if (postfix)
                harmony.Patch(original, postfix: patch);
            else
                harmony.Patch(
                    original,
                    prefix: patch,
                    finalizer: finalizer is null
                        ? null
                        : new HarmonyMethod(typeof(FlightGameHooks), finalizer));
            methods.Add(original);
            return true;
        }
        catch (Exception exception)
        {
            logger.Warning($"Flight hook {gameType.Name}.{methodName} failed: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Harmony binds __0 to the first argument and shares __state with the finalizer of the same
    /// call.
    /// </summary>
    private static void EnvironmentEnterPrefix(
        Structure __instance,
        Collision __0,
        out EnvironmentFrame? __state)
    {
        BeginEnvironmentCollision(__instance, __0, "enter", out __state);
    }

    private static void EnvironmentStayPrefix(
        Structure __instance,
        Collision __0,
        out EnvironmentFrame? __state)
    {
        BeginEnvironmentCollision(__instance, __0, "stay", out __state);
    }

    private static void BeginEnvironmentCollision(
        Structure structure,
        Collision collision,
        string phase,
        out EnvironmentFrame? state)
    {
        state = null;
        // Read once so the saved frame and the guarded lambda refer to the same telemetry.
        var capture = Active;
        if (capture is null)
            return;
        state = new EnvironmentFrame(capture, capture.ActiveEnvironmentCollision);
        // Cleared before the new collision begins, so no value from an outer callback remains in
        // place while this one runs.
        capture.ActiveEnvironmentCollision = null;
        capture.Guard(
            "structure_environment_collision",
            () => capture.BeginEnvironmentCollision(structure, collision, phase));
    }

    private static Exception? EnvironmentCollisionFinalizer(
        Exception? __exception,
        EnvironmentFrame? __state)
    {
        // With no active telemetry at entry, there is nothing to restore.
        if (__state is not null)
            __state.Owner.ActiveEnvironmentCollision = __state.Previous;
        // Returning the exception unchanged rethrows it, so the game sees the same failure it
        // would see without the patch.
        return __exception;
    }

    private static void StructureCollisionPrefix(
        Structure __0,
        Structure __1,
        Collision __2)
    {
        var capture = Active;
        capture?.Guard(
            "structure_collision_probe",
            () => capture.OnStructureCollision(__0, __1, __2));
    }

    private static void FetchPostfix(Structure __instance)
    {
        var capture = Active;
        capture?.Guard("pool_fetch", () => capture.OnFetch(__instance));
    }

    private static void ReturnPrefix(Structure __instance)
    {
        var capture = Active;
        capture?.Guard("pool_return", () => capture.OnReturn(__instance));
    }

    private static void KillPrefix(Structure __instance)
    {
        var capture = Active;
        capture?.Guard("structure_kill", () => capture.OnKill(__instance));
    }

    /// <summary>
    /// Hold and flick share one handler, and only the label passed to Guard differs.
    /// </summary>
    private static void HoldPrefix(IProcessor __0, StackConfiguration __1)
    {
        var capture = Active;
        capture?.Guard("hold_execute", () => capture.OnModifier(__0, __1));
    }

    private static void FlickPrefix(IProcessor __0, StackConfiguration __1)
    {
        var capture = Active;
        capture?.Guard("flick_execute", () => capture.OnModifier(__0, __1));
    }

    public void Dispose()
    {
        foreach (var method in methods)
        {
            try
            {
                // Each unpatch is tried on its own, so one failure does not stop the remaining
                // methods from being unpatched.
                harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
            }
            catch (Exception exception)
            {
                logger.Warning($"Could not remove flight hook {method.Name}: {exception.Message}");
            }
        }
    }
}
