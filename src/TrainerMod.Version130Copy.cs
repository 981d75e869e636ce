/*
 * Loads preferences into fields and drives a flight HUD through the MelonLoader update callbacks.
 * Every update first confirms that a trainer map is loaded and not loading. After the F8 request,
 * a ready local player and a startup delay, it opens a FlightRuntime whose observations feed a
 * FlightHudState. Each late update reads that state and the runtime's telemetry into a frame and
 * hands it to a lazily built FlightHudView. The runtime, state and view are shared fields that
 * only Stop clears together, so any map change, error or settings change that the runtime depends
 * on tears all three down at once.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.Utilities;
using System.Numerics;
using UnityEngine;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Vector3 = System.Numerics.Vector3;
using SceneManager = Il2CppRUMBLE.Managers.SceneManager;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace RumbleFlightTrainer;

public sealed class TrainerMod : MelonMod
{
    internal const string Version = "1.3.0";
    /// <summary>
    /// Counted in real time from the moment ReadReadyTarget first returns a target, or returns a
    /// different one, not from scene load.
    /// </summary>
    private const double StartupDelaySeconds = 3.0;
    private TrainerPreferences preferences;
    private Action unsubscribeMenu;
    private bool hudRequested, showPerStructureImpulse, perStructureImpulseAtContact,
        showStructureVelocity, showPlayerVelocity, showNormalSpeed, showHitWarning;
    private float hitWarningPullForce;
    private bool showNormalSpeedOnBreak, showVelocityOnBreak;
    private bool physicsHudEnabled = true;
    private bool ironBootsHudEnabled = true;
    private float contactHoldSeconds, ironBootsLastContactHoldSeconds, ironBootsVerticalVelocityThreshold;
    private Vector3 hudOffset, ironBootsHudOffset;
    private HudInstrumentSettings instrumentSettings;
    private HudPanelStyle physicsStyle, ironBootsStyle;
    private HudPaletteSettings paletteSettings;
    private HudPaletteColors paletteColors;
    private Scene? activeMap;
    /// <summary>
    /// Real-time stamp at which the current ready target was first seen; null while no target is
    /// ready or after a runtime stop.
    /// </summary>
    private double? mapReadySince;
    /// <summary>
    /// Instance ids of the controller, rigidbody, origin and headset; the delay restarts when any
    /// of the four differ.
    /// </summary>
    private (int LocalController, int PhysicsBody, int PlayerRoot, int HeadsetRoot) readyTarget;
    private FlightRuntime runtime;
    private FlightHudState state;
    private FlightHudView view;
    /// <summary>
    /// Reused every late update: filled in place by telemetry, or cleared, so entries from an
    /// earlier frame are never drawn.
    /// </summary>
    private readonly List<HudHeldStructure> heldStructures = [];

    public override void OnInitializeMelon()
    {
        preferences = new();
        // Read only here, not in ReadSettings, so saving settings from the menu never flips the
        // session's F8 state.
        hudRequested = TrainerPreferenceEntries.Entry(preferences.General, "HudEnabledOnStartup", true,
            "Enable the flight HUD in Gym and Park on startup. F8 toggles it for the current session.").Value;
        paletteSettings = new(preferences.General, LoggerInstance);
        ReadSettings(initializing: true);
    }

    public override void OnLateInitializeMelon() =>
        unsubscribeMenu = TrainerSettingsMenu.Register(this, preferences.MenuCategories(), ApplySavedSettings);

    private bool ShowHeldStructures =>
        instrumentSettings.Held.Show || instrumentSettings.FlightPath.ShowProjections;

    /// <summary>
    /// Passed to TryOpenTrainer when the runtime opens, so a change only takes effect on a fresh
    /// runtime.
    /// </summary>
    private bool NeedsModifierSteps => showHitWarning || ShowHeldStructures;

    /// <summary>
    /// Adds the player-velocity input to the instruments' own required inputs when that arrow is
    /// shown.
    /// </summary>
    private HudInstrumentInputs RequiredInputs =>
        instrumentSettings.RequiredInputs | (showPlayerVelocity ? HudInstrumentInputs.PlayerVelocity : 0);

    private void ApplySavedSettings()
    {
        // These two values are fixed into the runtime at open time, so a change stops it; because
        // Stop keeps mapReadySince, StartupDelayElapsed is already true for an unchanged player
        // and the runtime reopens on the next late update.
        var before = (NeedsModifierSteps, ironBootsVerticalVelocityThreshold); ReadSettings();
        var after = (NeedsModifierSteps, ironBootsVerticalVelocityThreshold);
        if (before != after) { Stop("telemetry_settings_changed"); return; }
        // All other settings apply in place: the state gets the new hold time and inputs, and
        // dropping the view makes the next late update rebuild it with the new flags.
        state?.ApplySettings(contactHoldSeconds, RequiredInputs);
        view?.Dispose(); view = null;
    }

    private void ReadSettings(bool initializing = false)
    {
        var physics = preferences.PhysicsHud; var ironBoots = preferences.IronBootsHud;
        physicsHudEnabled = TrainerPreferenceEntries.Entry(physics, "PhysicsHudEnabled", true,
            "Show the physics HUD: contact geometry, arrows, hit warnings and the status text. False hides all of it.").Value;
        ironBootsHudEnabled = TrainerPreferenceEntries.Entry(ironBoots, "IronBootsHudEnabled", true,
            "Show the Iron Boots diagram. False hides it.").Value;
        showPerStructureImpulse = preferences.HudEntry(physics, "HudShowPerStructureImpulse", false,
            "Show airborne gravity and the strongest individual contact impulse arrows.", "HudShowImpulse").Value;
        perStructureImpulseAtContact = preferences.HudEntry(physics, "HudPerStructureImpulseAtContact", false,
            "Start individual impulse arrows at their contact points. False starts them at the HUD origin.").Value;
        // The && short-circuit makes these four flags false whenever the physics HUD is off,
        // without reading their entries.
        showStructureVelocity = physicsHudEnabled && preferences.HudEntry(physics, "HudShowStructureVelocity", false,
            "Show relative velocity arrows for nearby structures.").Value;
        showPlayerVelocity = physicsHudEnabled && preferences.HudEntry(physics, "HudShowPlayerVelocity", false,
            "Show an arrow for your own world velocity on the player collider.").Value;
        showNormalSpeed = physicsHudEnabled && preferences.HudEntry(physics, "HudShowNormalSpeed", true,
            "Draw live normal-speed arrows toward the player when closing and away when separating. Before contact, estimate speed from the gap.").Value;
        showHitWarning = physicsHudEnabled && preferences.HudEntry(physics, "HudShowHitWarning", true,
            "Enable collision prediction and the palette-colored outline warning. False disables both.").Value;
        float pullForce = preferences.HudEntry(physics, "HudHitWarningPullForce", 300f,
            "Sideways force toward the player for moving structures in the prediction, in newtons. Zero disables the extra bend.").Value;
        // Non-finite values fall back to 300 and negatives clamp to zero, so -50 becomes 0 and NaN
        // becomes 300.
        hitWarningPullForce = float.IsFinite(pullForce) ? MathF.Max(0f, pullForce) : 300f;
        showNormalSpeedOnBreak = preferences.HudEntry(physics, "HudShowNormalSpeedOnBreak", false,
            "Draw an arrow along the contact normal on retained breaks. The sign of normal speed sets its direction.").Value;
        showVelocityOnBreak = preferences.HudEntry(physics, "HudShowVelocityOnBreak", true,
            "Show the frozen relative velocity arrow on retained breaks.").Value;
        contactHoldSeconds = preferences.HudEntry(physics, "HudContactHoldSeconds", 5f,
            "Seconds to hold lost contacts and break reports. Zero hides retained contacts.").Value;
        float ironBootsHold = preferences.HudEntry(ironBoots, "IronBootsLastContactHoldSeconds", 5f,
            "Seconds to show the Iron Boots diagram after contact ends. Zero hides the retained diagram.").Value;
        // A negative or non-finite hold becomes 5, so -1 yields 5 while 0 is kept and hides the
        // retained diagram.
        ironBootsLastContactHoldSeconds = float.IsFinite(ironBootsHold) && ironBootsHold >= 0f ? ironBootsHold : 5f;
        float ironBootsThreshold = preferences.HudEntry(ironBoots, "IronBootsVerticalVelocityThreshold", 1f,
            "Show Iron Boots feedback during foot contact while the VR body's vertical velocity in m/s is below this value. Negative means downward.").Value;
        // Negative thresholds are valid here, meaning downward speed; only non-finite values are
        // replaced.
        ironBootsVerticalVelocityThreshold = float.IsFinite(ironBootsThreshold) ? ironBootsThreshold : 1f;
        hudOffset = ReadOffset(physics, "HudOffset", "Physics HUD",
            Vector3.Zero);
        // Only before the one-time tab migration, and only when the legacy flag says old offsets
        // were not relative to the shared origin, are legacy values shifted by the new defaults.
        bool migrateIronBootsOrigin = !preferences.HudTabsMigrated.Value &&
            !TrainerPreferenceEntries.Entry(preferences.General, "IronBootsHudOffsetsUseMainOrigin", false,
                "Interpret legacy Iron Boots offsets from the shared HUD origin.", true).Value;
        ironBootsHudOffset = ReadOffset(ironBoots, "IronBootsHudOffset", "Iron Boots HUD",
            new(.31f, .035f, 0f), migrateIronBootsOrigin);
        physicsStyle = HudPanelStyle.Read(physics, LoggerInstance);
        ironBootsStyle = HudPanelStyle.Read(ironBoots, LoggerInstance, ironBootsDefaults: true);
        paletteColors = paletteSettings.Read();
        // The physics offset is passed only during the first read at initialization.
        instrumentSettings = HudInstrumentSettings.Read(preferences, LoggerInstance,
            initializing ? hudOffset : null);
        // Set last so every HudEntry call above still performs its migration on this pass; later
        // reads register plain entries.
        preferences.HudTabsMigrated.Value = preferences.HudTabsMigrated.EditedValue = true;
    }

    public override void OnUpdate() => paletteSettings.RefreshPlayerChoices();

    public override void OnApplicationQuit() => Stop("application_quit");

    public override void OnDeinitializeMelon()
    {
        unsubscribeMenu?.Invoke(); unsubscribeMenu = null;
        Stop("trainer_unloaded");
    }

    public override void OnFixedUpdate()
    {
        if (runtime == null) return;
        // The null-conditional call is needed because UpdateActiveMap may call Stop and null the
        // runtime.
        try { if (UpdateActiveMap().HasValue) runtime?.FixedUpdate(); }
        catch (Exception e) { DisableAfterError(e); }
    }

    public override void OnLateUpdate()
    {
        try
        {
            if (UpdateActiveMap() is not { } activeMap) return;
            // Turning the HUD on does not open anything directly; the runtime opens below once the
            // startup delay has passed.
            if (Keyboard.current?.f8Key.wasPressedThisFrame == true)
            {
                hudRequested = !hudRequested;
                if (!hudRequested) { Stop("operator_stopped"); return; }
            }
            if (!hudRequested) return;
            if (runtime == null && StartupDelayElapsed(activeMap)) TryEnable(activeMap);
            // Nothing is drawn while no runtime is open, while its frame is not ready, or while
            // there is no state.
            if (runtime is not { } currentRuntime || !currentRuntime.BeginFrame() || state is null) return;

            var telemetry = currentRuntime.Telemetry;
            // A hold of -1 is passed when held structures are not needed.
            var nearby = telemetry?.ReadNearbyHudStructures(showStructureVelocity, showNormalSpeed, showHitWarning,
                hitWarningPullForce,
                ShowHeldStructures, ShowHeldStructures ? instrumentSettings.Held.HoldSeconds : -1f);
            double elapsed = currentRuntime.Observations.ElapsedSeconds;
            FlightHudFrame frame = state.Read(elapsed, nearby?.Nearby);
            PlayerVR playerLook = currentRuntime.Controller.PlayerVR;
            Transform headset = currentRuntime.Origin == null
                || playerLook == null ? null : playerLook.Headset?.Transform;
            // When instrument inputs are needed and the state's headset check returns true, this
            // frame's motion is cleared before drawing.
            if (RequiredInputs != default && state.ObserveInstrumentHeadset(headset == null ? null : headset.GetInstanceID()) &&
                frame.Motion is { } motion) frame = frame with { Motion = null };
            // Without a headset the view is hidden but kept, so it reappears without a rebuild.
            if (headset == null) { view?.Hide(); return; }

            // Built with the settings current at this moment; ApplySavedSettings disposes it to
            // force a rebuild.
            view ??= new(showPerStructureImpulse, perStructureImpulseAtContact,
                showStructureVelocity, showNormalSpeed, showVelocityOnBreak, showNormalSpeedOnBreak,
                showPlayerVelocity, instrumentSettings, physicsHudEnabled,
                physicsStyle, ironBootsStyle, paletteColors);
            // The player reference is read only when the physics HUD, a structure, a break with
            // player placement, or a nonzero gravity impulse arrow will use it.
            bool impactInspectionRequired = physicsHudEnabled || frame.Structures.Length > 0 || frame.Breaks.Any(broken => broken.PlayerContact?.Placement != null)
                || (showPerStructureImpulse && frame.GravityImpulseWorld != Vector3.Zero);
            HudNearbyCollider playerReference = impactInspectionRequired ? telemetry?.ReadHudPlayerReference() : null;
            // The Iron Boots diagram is read only in the map named Gym.
            var ironBoots = activeMap.name == "Gym" && ironBootsHudEnabled ? telemetry?.ReadIronBoots(
                currentRuntime.Origin, elapsed, ironBootsLastContactHoldSeconds) : default;
            var playerCenter = telemetry?.ReadPlayerCenter();
            IPathWorld pathWorld = null;
            if ((instrumentSettings.FlightPath.ShowPredictedPath || ShowHeldStructures ||
                    instrumentSettings.FlightPath.ShowProjections || showHitWarning))
                pathWorld = telemetry?.PathWorld;
            if (ShowHeldStructures || showHitWarning)
                telemetry?.ReadHeldStructures(instrumentSettings.Held.HoldSeconds, heldStructures);
            else heldStructures.Clear();
            // Both callbacks stay null without telemetry, and the hit tester also stays null when
            // hit warnings are off.
            Action<IReadOnlyList<HudHeldStructure>, PathOutputs, float> predictionTester =
                showHitWarning && telemetry != null ? telemetry.TestPredictedHits : null;
            Func<HudHeldStructure, PathOutputs, int, float, float?> predictedImpactFinder =
                telemetry != null ? telemetry.FindPredictedImpact : null;
            view.Draw(headset, frame, playerReference, hudOffset, ironBootsHudOffset, ironBoots,
                nearby?.Velocities, nearby?.ActiveDamaging, heldStructures, playerCenter, telemetry?.ReadPlayerMotion(), pathWorld, predictionTester, predictedImpactFinder);
        }
        catch (Exception e) { DisableAfterError(e); }
    }

    /// <summary>
    /// Returns the active scene only when it is a valid, loaded trainer map and no scene load is in
    /// progress. Leaving it, or switching to a different scene, stops the runtime and clears the
    /// map and delay timer. The entry message is logged once for each map entered.
    /// </summary>
    private Scene? UpdateActiveMap()
    {
        bool loading = Singleton<SceneManager>.instance is var manager && manager != null && manager.IsLoadingScene;
        var scene = UnitySceneManager.GetActiveScene();
        bool currentlyActive = !loading && scene.IsValid() && scene.isLoaded && FlightRuntime.IsTrainerMap(scene.name);
        if (activeMap is { } previous && (!currentlyActive || previous != scene))
        {
            activeMap = null; mapReadySince = null; Stop(loading ? "map_loading" : "active_map_changed");
        }
        if (!currentlyActive) return null;
        if (!activeMap.HasValue)
        {
            activeMap = scene;
            LoggerInstance.Msg($"Flight trainer entered {scene.name}. F8 toggles the HUD.");
        }
        return scene;
    }

    /// <summary>
    /// Returns false and clears the timer until the player is ready. For example, if the player is
    /// ready at t=10 the method returns true from t=13; if the headset is recreated at t=12 the
    /// timer restarts and true comes at t=15.
    /// </summary>
    private bool StartupDelayElapsed(Scene map)
    {
        if (ReadReadyTarget() is not { } target) { mapReadySince = null; return false; }
        double now = Time.realtimeSinceStartupAsDouble;
        if (!mapReadySince.HasValue ||
            readyTarget != target)
        {
            mapReadySince = now; readyTarget = target;
            LoggerInstance.Msg($"{map.name} player and headset transform ready. Flight HUD starts in {StartupDelaySeconds:0} seconds.");
        }
        return now - mapReadySince!.Value >= StartupDelaySeconds;
    }

    /// <summary>
    /// Null unless the controller, its movement, its physics rigidbody, the VR origin and the
    /// headset transform are all present.
    /// </summary>
    private static (int, int, int, int)? ReadReadyTarget()
    {
        var controller = FlightRuntime.FindLocalController();
        var body = controller?.PlayerPhysics?.PhysicsRigidbody;
        if (controller == null || controller.PlayerMovement == null || body == null) return null;
        PlayerVR look = controller.PlayerVR;
        Transform origin = look == null ? null : look.Origin;
        Transform headset = look == null ? null : look.Headset?.Transform;
        return origin == null || headset == null ? null
            : (controller.GetInstanceID(), body.GetInstanceID(), origin.GetInstanceID(),
                headset.GetInstanceID());
    }

    private void TryEnable(Scene map)
    {
        // Opening may fail, in which case the next late update tries again.
        if (FlightRuntime.TryOpenTrainer(map, LoggerInstance, ironBootsVerticalVelocityThreshold, NeedsModifierSteps) is not { } opened) return;
        runtime = opened; state = new(opened.PhysicsBodyInstanceId, contactHoldSeconds, RequiredInputs);
        // The state receives runtime observations, and runtime-initiated stops come back through
        // HandleRuntimeStop.
        opened.AttachTrainer(state.Observe, HandleRuntimeStop);
        LoggerInstance.Msg($"Flight HUD enabled in {map.name}.");
    }

    private void HandleRuntimeStop(string reason)
    {
        mapReadySince = null;
        // Capture and observation errors also cancel the F8 request so the runtime is not
        // reopened; other reasons leave the request on, and the cleared timer restarts the full
        // startup delay.
        if (reason is "fixed_capture_error" or "observation_error") hudRequested = false;
        Stop(reason);
    }

    /// <summary>
    /// Any exception from an update callback lands here, cancelling the request and releasing
    /// everything.
    /// </summary>
    private void DisableAfterError(Exception error) { hudRequested = false;
        LoggerInstance.Warning($"Flight HUD disabled: {error}"); Stop("trainer_update_error"); }

    private void Stop(string reason)
    {
        // The fields are cleared before detaching and disposing, so a Stop re-entered from those
        // calls finds nothing left to release.
        var openRuntime = runtime; var openView = view;
        runtime = null; state = null; view = null; openRuntime?.DetachTrainer();
        // A failed dispose is logged instead of thrown, so stopping always completes.
        try { openView?.Dispose(); }
        catch (Exception e) { LoggerInstance.Warning($"Could not release flight HUD: {e.Message}"); }
        // The stop message appears only when a runtime was actually open.
        if (openRuntime != null) LoggerInstance.Msg($"Flight HUD stopped ({reason}).");
    }

    /// <summary>
    /// Builds the offset from three entries named prefix plus X, Y and Z, each in metres.
    /// </summary>
    private Vector3 ReadOffset(MelonPreferences_Category category, string prefix, string panel, Vector3 defaults,
        bool migrateFromPanelOrigin = false) =>
        new(Axis(category, prefix + "X", "Move the " + panel + " right by this many metres. Use a negative value to move left.", defaults.X, migrateFromPanelOrigin),
            Axis(category, prefix + "Y", "Move the " + panel + " up by this many metres. Use a negative value to move down.", defaults.Y, migrateFromPanelOrigin),
            Axis(category, prefix + "Z", "Move the " + panel + " farther away by this many metres. Use a negative value to move closer.", defaults.Z, migrateFromPanelOrigin));

    /// <summary>
    /// Non-finite stored values fall back to the axis default. During migration the legacy value
    /// defaults to 0 and the default is added to it, so a legacy X of 0.1 with default 0.31 becomes
    /// 0.41.
    /// </summary>
    private float Axis(MelonPreferences_Category category, string key, string description, float defaultValue,
        bool migrateFromPanelOrigin) =>
        preferences.HudEntry(category, key, defaultValue, description,
            legacyFormat: migrateFromPanelOrigin ? (0f, value => value + defaultValue) : null).Value is
                var value && float.IsFinite(value) ? value : defaultValue;
}

/// <summary>
/// Creates the General, Physics and Iron Boots categories plus one category per instrument
/// definition as soon as it is constructed.
/// </summary>
internal sealed class TrainerPreferences
{
    public readonly MelonPreferences_Category General = MelonPreferences.CreateCategory("RumbleFlightTrainer", "General");
    public readonly MelonPreferences_Category PhysicsHud = MelonPreferences.CreateCategory("RumbleFlightTrainer_PhysicsHud", "Physics");
    public readonly MelonPreferences_Category IronBootsHud = MelonPreferences.CreateCategory("RumbleFlightTrainer_IronBootsHud", "Iron Boots");
    public readonly Dictionary<HudInstrumentDefinition, MelonPreferences_Category> Instruments =
        HudInstrumentCatalog.Definitions.ToDictionary(instrument => instrument,
            instrument => MelonPreferences.CreateCategory(instrument.PreferenceSection, instrument.DisplayName));

    /// <summary>
    /// The menu lists the three fixed tabs first, then the instrument tabs in catalog order.
    /// </summary>
    public MelonPreferences_Category[] MenuCategories() =>
        new[] { General, PhysicsHud, IronBootsHud }
            .Concat(HudInstrumentCatalog.Definitions.Select(instrument => Instruments[instrument])).ToArray();

    /// <summary>
    /// Register a HUD setting and, until the one-time import has run, migrate
    /// its value out of the legacy flat General table.
    /// </summary>
    public MelonPreferences_Entry<T> HudEntry<T>(
        MelonPreferences_Category category, string key, T defaultValue,
        string description, string oldIdentifier = null, (T Value, Func<T, T> Format)? legacyFormat = default)
    {
        // After migration, entries are registered directly in their own tab.
        if (HudTabsMigrated.Value)
            return TrainerPreferenceEntries.Entry(category, key, defaultValue, description);
        // The legacy entry lives in General under the same key, hidden and not saved when default,
        // and may be found under its old identifier.
        MelonPreferences_Entry<T> legacy = General.CreateEntry(
            key, legacyFormat.HasValue ? legacyFormat.Value.Value : defaultValue, null, null, true, true, null, oldIdentifier);
        // The new entry is seeded from the legacy value, formatted when a converter is given; the
        // true default is restored afterwards so that a reset does not use the legacy-based value.
        var entry = TrainerPreferenceEntries.Entry(category, key,
            legacyFormat.HasValue ? legacyFormat.Value.Format(legacy.Value) : legacy.Value, description);
        entry.DefaultValue = defaultValue;
        return entry;
    }

    /// <summary>
    /// Looked up again on every access, so the flag is read fresh each time it is checked.
    /// </summary>
    public MelonPreferences_Entry<bool> HudTabsMigrated => TrainerPreferenceEntries.Entry(General,
        "HudTabsMigrated", false, "HUD settings copied to separate tabs.", hidden: true);
}
