/*
 * Runs the practice-map HUD as a MelonLoader mod. It reads preferences into fields and watches the
 * active scene. Once a trainer map has a stable local player, physics body, VR origin and headset
 * for a startup delay, it opens a FlightRuntime and a FlightHudState that observes it.
 * OnFixedUpdate steps the runtime, and OnLateUpdate handles the F8 toggle, builds the
 * FlightHudView lazily and feeds it telemetry each frame. Stop is the one teardown path and clears
 * runtime, state and view together. Exceptions count toward a sliding window: each one restarts
 * the HUD until three fall within sixty seconds, which switches it off until F8.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections;
using System.Linq;
using System.Numerics;
using System.Reflection;
using HarmonyLib;
using RumbleFlightTrainer;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Vector3 = System.Numerics.Vector3;

namespace RumbleFlightTrainer
{
    /// <summary>
    /// Most fields mirror preferences read by ReadSettings and are copied into the view when it is
    /// built. A changed field therefore reaches the screen only after the view is rebuilt, which
    /// ApplySavedSettings forces by disposing it.
    /// </summary>
    public sealed class TrainerMod : MelonMod
    {
        internal const string Version = "1.4.1";
        /// <summary>
        /// Counted from the moment ReadReadyTarget first returns a given set of instance ids. If
        /// any id changes, StartupDelayElapsed restarts the clock.
        /// </summary>
        private const double StartupDelaySeconds = 3.0;
        /// <summary>
        /// Errors at 0, 20 and 55 seconds reach three inside the window and switch the HUD off.
        /// Errors at 0, 30 and 70 only restart it, because the one at 0 is more than 60 seconds old
        /// by then and is dequeued first.
        /// </summary>
        private const int ErrorRecoveryLimit = 3;
        private const double ErrorRecoveryWindowSeconds = 60.0;

        /// <summary>
        /// Timestamps of recent update errors in realtimeSinceStartup seconds, oldest at the head,
        /// pruned by DisableAfterError.
        /// </summary>
        private readonly Queue<double> recentErrors = new();
        /// <summary>
        /// Real time of the next MaterialsLost probe. It starts at zero, so the first drawing frame
        /// probes at once; afterwards the probe runs at most once per second.
        /// </summary>
        private double nextMaterialCheck;
        /// <summary>
        /// Assigned first thing in OnInitializeMelon; every other member assumes it is set.
        /// </summary>
        private TrainerPreferences preferences = null!;
        private Action? unsubscribeMenu;
        /// <summary>
        /// The operator's wish for the HUD, separate from whether a runtime exists. F8 flips it,
        /// and fatal error paths clear it so the HUD stays off until F8.
        /// </summary>
        private bool hudRequested;
        private bool physicsHudEnabled = true;
        private bool ironBootsHudEnabled = true;
        private bool slipBallHudEnabled = true;
        private bool flickDisplayEnabled;
        private bool showCombinedImpulse;
        private bool showPerStructureImpulse;
        private bool perStructureImpulseAtContact;
        private bool showStructureVelocity;
        private bool showPlayerVelocity;
        private bool showNormalSpeed;
        private bool showHitWarning;
        private float slipBallLastContactHoldSeconds;
        /// <summary>
        /// Slider definitions handed to ReadSlider for the Slip Ball hold, full-scale and trend
        /// entries.
        /// </summary>
        private static readonly HudFloatSetting SlipBallHold =
            new(SlipBallDisplay.DefaultLastContactHoldSeconds, 0f, 5f);
        private static readonly HudFloatSetting SlipBallFullScale =
            new(1f, 0.2f, 5f);
        private static readonly HudFloatSetting SlipBallTrendSeconds =
            new(0.25f, 0f, 1f);
        private Vector3 slipBallHudOffset;
        private HudPanelStyle slipBallStyle = default;
        /// <summary>
        /// Placeholder until ReadSlipBallSettings replaces it during OnInitializeMelon.
        /// </summary>
        private SlipBallOptions slipBallOptions =
            new(false, true, true, 1f, 0.25f, SlipBallFaceOrientation.Travel);
        private float hitWarningPullForce;
        private bool showNormalSpeedOnBreak;
        private bool showVelocityOnBreak;
        private float contactHoldSeconds;
        private float ironBootsLastContactHoldSeconds;
        private float ironBootsVerticalVelocityThreshold;
        private Vector3 hudOffset;
        private Vector3 ironBootsHudOffset;
        private HudInstrumentSettings instrumentSettings = null!;
        private HudPanelStyle physicsStyle = default;
        private HudPanelStyle ironBootsStyle = default;
        private FlickDisplayStyle flickDisplayStyle = default;
        private HudPaletteSettings paletteSettings = null!;
        private HudPaletteColors paletteColors;
        /// <summary>
        /// The eligible scene currently tracked, or null outside a trainer map. UpdateActiveMap
        /// clears it and mapReadySince together when the scene changes.
        /// </summary>
        private Scene? activeMap;
        private double? mapReadySince;
        /// <summary>
        /// Reused every frame: either filled by ReadHeldStructures or cleared, so the view always
        /// receives this same list instance.
        /// </summary>
        private readonly List<HudHeldStructure> heldStructures = new();

        /// <summary>
        /// Instance ids captured when the startup delay began; comparing them detects a replaced
        /// controller, body, origin or headset.
        /// </summary>
        private (int Controller, int PhysicsBody, int Origin, int Headset) readyTarget;
        /// <summary>
        /// runtime and state are set together in TryEnable and cleared together in Stop. view is
        /// created on the first frame after that and can be dropped alone by ReleaseView or
        /// ApplySavedSettings.
        /// </summary>
        private FlightRuntime? runtime;
        private FlightHudState? state;
        private FlightHudView? view;

        public override void OnInitializeMelon()
        {
            preferences = new TrainerPreferences();
            // TrainerLog must be initialised before its Debug flag is set from the preference.
            TrainerLog.Init(LoggerInstance);
            TrainerLog.Debug = preferences.General.Entry(
                "DebugLogging", false,
                "Print informational messages to the console. Warnings and errors always print.", true).Value;
            hudRequested = preferences.General.Entry(
                "HudEnabledOnStartup", true,
                "Enable the flight HUD in Gym and Park on startup. F8 toggles it for the current session.").Value;
            // Built before ReadSettings, which calls paletteSettings.Read.
            paletteSettings = new HudPaletteSettings(preferences.General, LoggerInstance);
            ReadSettings(initializing: true);
            // Runs after ReadSettings has created this startup's entries.
            preferences.FinishLoading(LoggerInstance);
        }

        public override void OnLateInitializeMelon()
        {
            // The returned action is kept so OnDeinitializeMelon can unregister;
            // ApplySavedSettings is the callback the menu invokes.
            unsubscribeMenu = TrainerSettingsMenu.Register(
                this,
                preferences.MenuCategories(),
                ApplySavedSettings);
            try
            {
                // Prepare the HUD now instead of on its first start.
                FlightRuntime.Prepare(LoggerInstance);
            }
            catch (Exception error)
            {
                // A failure here is only logged, and startup continues.
                LoggerInstance.Warning("Could not prepare the flight HUD ahead of time, " +
                                       $"it will prepare on first start: {error.Message}");
            }
            // Runs as a coroutine so the preparation work is spread over frames instead of
            // stalling one.
            MelonCoroutines.Start(CompileAhead());
        }

        // Compile every method of this trainer ahead of time through PrepareMethod, a few
        // milliseconds per frame. Types and methods with open generic parameters, abstract
        // and body-less methods and methods patched through Harmony are skipped; a method
        // that fails to prepare compiles on demand as usual.
        private static IEnumerator CompileAhead()
        {
            // DeclaredOnly keeps inherited members from being visited again under each derived
            // type.
            const BindingFlags flags =
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                BindingFlags.Static | BindingFlags.DeclaredOnly;
            var watch = Stopwatch.StartNew();
            foreach (var type in typeof(TrainerMod).Assembly.GetTypes())
            {
                // A type with open generic parameters has no concrete methods to prepare.
                if (type.ContainsGenericParameters)
                {
                    continue;
                }
                var methods = type.GetMethods(flags).Cast<MethodBase>().Concat(type.GetConstructors(flags));
                foreach (var method in methods)
                {
                    // GetMethodBody is null for methods without IL. Patched methods are left alone
                    // so preparing them cannot get in the way of the patch.
                    if (method.IsAbstract || method.ContainsGenericParameters ||
                        method.GetMethodBody() == null || Harmony.GetPatchInfo(method) != null)
                    {
                        continue;
                    }
                    try
                    {
                        System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(method.MethodHandle);
                    }
                    catch
                    {
                        // Not preparable, leave it to compile on demand.
                    }
                    // The stopwatch is checked after each method. Once 4 ms have passed, the
                    // coroutine yields one frame and restarts the clock, so a frame spends about 4
                    // ms plus one method's preparation.
                    if (watch.ElapsedMilliseconds >= 4)
                    {
                        yield return null;
                        watch.Restart();
                    }
                }
            }
        }

        /// <summary>
        /// True when any of the three held-structure instruments is on.
        /// </summary>
        private bool ShowHeldStructures =>
            instrumentSettings.Held.ShowPredictedPath ||
            instrumentSettings.Velocity.HeldShowReticle ||
            instrumentSettings.FlightPath.ShowProjections;

        /// <summary>
        /// The physics HUD also needs held structures tracked, even with every held-structure
        /// instrument off.
        /// </summary>
        private bool TrackHeldStructures => ShowHeldStructures || physicsHudEnabled;

        /// <summary>
        /// Passed to TryOpenTrainer and fixed for the life of a runtime, so ApplySavedSettings
        /// restarts the HUD when it changes.
        /// </summary>
        private bool NeedsModifierSteps =>
            showHitWarning || TrackHeldStructures ||
            (slipBallHudEnabled && slipBallOptions.ShowHoldTarget);

        /// <summary>
        /// Either instrument needs foot-support telemetry, even with the Slip Ball panel hidden.
        /// </summary>
        private bool PitchBankEnabled =>
            instrumentSettings.Get(HudInstrumentCatalog.PitchLadder).Enabled ||
            instrumentSettings.Get(HudInstrumentCatalog.BankAngle).Enabled;

        /// <summary>
        /// The instruments' own inputs plus PlayerVelocity when the player velocity arrow is shown;
        /// FlightHudState receives this mask.
        /// </summary>
        private HudInstrumentInputs RequiredInputs =>
            instrumentSettings.RequiredInputs |
            (showPlayerVelocity ? HudInstrumentInputs.PlayerVelocity : HudInstrumentInputs.None);

        private void ApplySavedSettings()
        {
            // When one of the telemetry-level settings changed, restart the HUD so it comes
            // back up with the new settings. Otherwise the running HUD takes the new
            // settings and its view is rebuilt on the next frame.
            var before = (NeedsModifierSteps, ironBootsVerticalVelocityThreshold, flickDisplayEnabled);
            ReadSettings();
            // The tuple compares the three values given to TryOpenTrainer. The threshold is forced
            // finite in ReadSettings, so a NaN can never make it differ from itself. After this
            // Stop, hudRequested and mapReadySince stay set, so the next LateUpdate reopens at
            // once if the player's ids are unchanged.
            if (before != (NeedsModifierSteps, ironBootsVerticalVelocityThreshold, flickDisplayEnabled))
            {
                Stop("telemetry_settings_changed");
                return;
            }
            // The running state takes the new hold time and inputs. Disposing the view makes the
            // next LateUpdate build a fresh one from the new fields, and that frame returns
            // without drawing.
            state?.ApplySettings(contactHoldSeconds, RequiredInputs);
            view?.Dispose();
            view = null;
        }

        /// <summary>
        /// Called at startup and after each saved menu change. Only the startup call passes
        /// hudOffset to HudInstrumentSettings.Read.
        /// </summary>
        private void ReadSettings(bool initializing = false)
        {
            flickDisplayEnabled = preferences.ReadFlickDisplayEnabled().Value;
            flickDisplayStyle = FlickDisplayStyle.Read(preferences.FlickDisplay, LoggerInstance);
            var physics = preferences.PhysicsHud;
            var ironBoots = preferences.IronBootsHud;
            physicsHudEnabled = physics.Entry(
                "PhysicsHudEnabled", true,
                "Show the physics HUD: contact geometry, arrows, hit warnings and the status text. False hides all of it.").Value;
            ironBootsHudEnabled = ironBoots.Entry(
                "IronBootsHudEnabled", true,
                "Show the Iron Boots diagram. False hides it.").Value;
            showCombinedImpulse = physics.Entry("HudShowCombinedImpulse", true,
                "Show the combined impulse arrow in the player color. False hides it; the individual impulse arrows have their own switch.")
                .Value;
            showPerStructureImpulse = preferences.HudEntry(
                physics, "HudShowPerStructureImpulse", false,
                "Show airborne gravity and the strongest individual contact impulse arrows.",
                oldIdentifier: "HudShowImpulse").Value;
            perStructureImpulseAtContact = preferences.HudEntry(
                physics, "HudPerStructureImpulseAtContact", false,
                "Start individual impulse arrows at their contact points. False starts them at the HUD origin.").Value;
            // With the physics HUD off, && short-circuits, so these four entries are not read and
            // their fields stay false.
            showStructureVelocity = physicsHudEnabled && preferences.HudEntry(
                physics, "HudShowStructureVelocity", false,
                "Show relative velocity arrows for nearby structures.")
                .Value;
            showPlayerVelocity = physicsHudEnabled && preferences.HudEntry(
                physics, "HudShowPlayerVelocity", false,
                "Show an arrow for your own world velocity on the player collider.")
                .Value;
            showNormalSpeed = physicsHudEnabled && preferences.HudEntry(
                physics, "HudShowNormalSpeed", true,
                "Draw live normal-speed arrows toward the player when closing and away when separating. Before contact, estimate speed from the gap.")
                .Value;
            showHitWarning = physicsHudEnabled && preferences.HudEntry(
                physics, "HudShowHitWarning", true,
                "Enable collision prediction and the palette-colored outline warning. False disables both.")
                .Value;
            float rawPullForce = preferences.HudEntry(physics, "HudHitWarningPullForce", FlightHitWarningSweep.DefaultPullForce,
                "Sideways force toward the player for moving structures in the prediction, in newtons. Zero disables the extra bend.")
                .Value;
            // NaN or infinity falls back to 300 N; a negative value clamps to zero, so -50 becomes
            // 0.
            hitWarningPullForce = float.IsFinite(rawPullForce) ? MathF.Max(0.0f, rawPullForce) : FlightHitWarningSweep.DefaultPullForce;
            showNormalSpeedOnBreak = preferences.HudEntry(
                physics, "HudShowNormalSpeedOnBreak", false,
                "Draw an arrow along the contact normal on retained breaks. The sign of normal speed sets its direction.")
                .Value;
            showVelocityOnBreak = preferences.HudEntry(
                physics, "HudShowVelocityOnBreak", true,
                "Show the frozen relative velocity arrow on retained breaks.")
                .Value;
            // Passed through as read, with no range check here.
            contactHoldSeconds = preferences.HudEntry(physics, "HudContactHoldSeconds", 5.0f,
                "Seconds to hold lost contacts and break reports. Zero hides retained contacts.")
                .Value;
            float rawIronBootsHoldSeconds = preferences.HudEntry(
                ironBoots, "IronBootsLastContactHoldSeconds", IronBootsDisplay.DefaultLastContactHoldSeconds,
                "Seconds to show the Iron Boots diagram after contact ends. Zero hides the retained diagram.")
                .Value;
            // Unlike the pull force, a negative hold is not clamped. A value of -1 and a NaN both
            // fall back to 5 seconds.
            ironBootsLastContactHoldSeconds = float.IsFinite(rawIronBootsHoldSeconds) && rawIronBootsHoldSeconds >= 0.0f
                ? rawIronBootsHoldSeconds
                : IronBootsDisplay.DefaultLastContactHoldSeconds;
            float rawIronBootsThreshold = preferences.HudEntry(
                ironBoots, "IronBootsVerticalVelocityThreshold", IronBootsContactGate.DefaultVerticalVelocityThreshold,
                "Show Iron Boots feedback during foot contact while the VR body's vertical velocity in m/s is below this value. Negative means downward.")
                .Value;
            // Only non-finite values are replaced; any finite value, negative included, is kept.
            ironBootsVerticalVelocityThreshold =
                float.IsFinite(rawIronBootsThreshold) ? rawIronBootsThreshold : IronBootsContactGate.DefaultVerticalVelocityThreshold;

            var offsetsRebased = preferences.General.Entry(
                "HudOffsetsRebased", false,
                "Physics and Iron Boots offsets are relative to their base placement.", true);
            // True until the flag below has been saved once. ReadOffset then converts stored
            // offsets against the base placement.
            var rebase = !offsetsRebased.Value;

            // Each panel has its own placement. A panel keeps its configured size, but its
            // setting lives under its own section so nothing ties the two boxes together.
            // While the rebase is pending, offsets stored against recent defaults are applied
            // as before, then re-expressed against the base placement below.
            hudOffset = HudPanelPlacement.PhysicsBase + ReadOffset(
                physics, "HudOffset", "Physics HUD",
                HudPanelPlacement.PhysicsBase, HudPanelPlacement.OldPhysicsDefault, null, ref rebase);
            // Legacy Iron Boots offsets are read relative to OldIronBootsDefault only before the
            // tabs migration and only while the general flag is false.
            var usesSharedIronBootsOrigin = !preferences.HudTabsMigrated.Value &&
                                            !preferences.General.Entry(
                                                "IronBootsHudOffsetsUseMainOrigin", false,
                                                "Interpret legacy Iron Boots offsets from the shared HUD origin.",
                                                true).Value;
            ironBootsHudOffset = HudPanelPlacement.IronBootsBase + ReadOffset(
                ironBoots, "IronBootsHudOffset", "Iron Boots HUD",
                HudPanelPlacement.IronBootsBase, HudPanelPlacement.OldIronBootsDefault,
                usesSharedIronBootsOrigin ? HudPanelPlacement.OldIronBootsDefault : null,
                ref rebase);
            // Written at the end of the first read, so later reads skip the rebase. Both values
            // are set for the same reason as in SetOffset.
            offsetsRebased.Value = offsetsRebased.EditedValue = true;
            physicsStyle = HudPanelStyle.Read(physics, LoggerInstance, HudPanelKind.Physics);
            ironBootsStyle = HudPanelStyle.Read(ironBoots, LoggerInstance, HudPanelKind.IronBoots);
            ReadSlipBallSettings();
            paletteColors = paletteSettings.Read();
            // Must follow the offset reads, since startup passes the freshly computed hudOffset.
            instrumentSettings = HudInstrumentSettings.Read(
                preferences, LoggerInstance, initializing ? hudOffset : null);
            // Set last, after usesSharedIronBootsOrigin has read the unmigrated state it depends
            // on.
            preferences.HudTabsMigrated.Value = preferences.HudTabsMigrated.EditedValue = true;
        }

        private void ReadSlipBallSettings()
        {
            var category = preferences.SlipBallHud;
            slipBallHudEnabled = category.Entry(
                "SlipBallHudEnabled", true,
                "Show the Slip Ball panel: how your feet slide over the box face you stand on, " +
                "with the sideways and overrun slip balls. False hides it.").Value;
            // Unlike the other two panels, this offset has no legacy rebase: base placement plus
            // the three stored offsets.
            slipBallHudOffset = HudPanelPlacement.SlipBallBase + new Vector3(
                TrainerPreferenceEntries.ReadOffset(category, "SlipBallHudOffsetX", 0.0f,
                    "Move the Slip Ball panel right by this many metres. Use a negative value to move left."),
                TrainerPreferenceEntries.ReadOffset(category, "SlipBallHudOffsetY", 0.0f,
                    "Move the Slip Ball panel up by this many metres. Use a negative value to move down."),
                TrainerPreferenceEntries.ReadOffset(category, "SlipBallHudOffsetZ", 0.0f,
                    "Move the Slip Ball panel farther away by this many metres. Use a negative value to move closer."));
            slipBallStyle = HudPanelStyle.Read(category, LoggerInstance, HudPanelKind.SlipBall);
            slipBallLastContactHoldSeconds = category.ReadSlider(
                "SlipBallLastContactHoldSeconds", SlipBallHold, 1,
                "Seconds to keep the Slip Ball panel after contact ends. Zero hides it as soon as contact ends.",
                LoggerInstance);
            var showSideways = category.Entry(
                "SlipBallShowSidewaysBall", true,
                "Show the sideways slip ball under the face: how fast you slide across your travel over the face.").Value;
            var showOverrun = category.Entry(
                "SlipBallShowOverrunBall", true,
                "Show the overrun slip ball beside the face: how fast you slide along your travel over the face. Up is forward.").Value;
            var fullScale = category.ReadSlider(
                "SlipBallFullScaleMps", SlipBallFullScale, 1,
                "Slip speed in m/s that puts a slip ball at the end of its tube.", LoggerInstance);
            var trendSeconds = category.ReadSlider(
                "SlipBallTrendArrowSeconds", SlipBallTrendSeconds, 2,
                "Trend arrow on each ball: it points where the ball will be after this many seconds " +
                "at the current relative acceleration. Zero hides it.", LoggerInstance);
            var showHoldTarget = category.Entry(
                "SlipBallShowHoldTarget", false,
                "Show a dim outline of the face where your hold pulls the structure (the earlier display, kept for comparison).")
                .Value;
            // CreateDropdown may return null; the entry is then created without a validator.
            var dropdown = TrainerSettingsMenu.CreateDropdown(new[]
            {
                ("Travel", "Travel"),
                ("View", "View")
            }, LoggerInstance);
            // Reusing an existing entry lets later ReadSettings calls avoid creating it a second
            // time.
            var entry = category.GetEntry<string>("SlipBallFaceOrientation")
                        ?? category.CreateEntry(
                            "SlipBallFaceOrientation", "Travel",
                            "Face Orientation",
                            "Travel turns the face diagram so your direction of travel is up; View turns it with your head. " +
                            "The slip balls stay along and across your travel either way.",
                            validator: dropdown?.Item1);
            // Parsing ignores case, so "view" gives View; any unrecognised string falls back to
            // Travel.
            var orientation = Enum.TryParse<SlipBallFaceOrientation>(entry.Value, true, out var parsed)
                ? parsed
                : SlipBallFaceOrientation.Travel;

            slipBallOptions = new SlipBallOptions(
                showHoldTarget, showSideways, showOverrun, fullScale, trendSeconds, orientation);
        }

        public override void OnUpdate()
        {
            // Runs every frame, whether or not a trainer map or runtime is active.
            paletteSettings.RefreshPlayerChoices();
        }

        public override void OnApplicationQuit()
        {
            Stop("application_quit");
        }

        public override void OnDeinitializeMelon()
        {
            unsubscribeMenu?.Invoke();
            unsubscribeMenu = null;
            Stop("trainer_unloaded");
        }

        public override void OnFixedUpdate()
        {
            // Without a runtime there is nothing to step. Map tracking then happens only in
            // OnLateUpdate.
            if (runtime == null)
            {
                return;
            }

            try
            {
                if (UpdateActiveMap() != null)
                {
                    // UpdateActiveMap may have called Stop and nulled runtime, hence the
                    // null-conditional call.
                    runtime?.FixedUpdate();
                }
            }
            catch (Exception error)
            {
                DisableAfterError(error);
            }
        }

        public override void OnLateUpdate()
        {
            try
            {
                // Outside an eligible map, F8 is ignored and nothing below runs.
                if (UpdateActiveMap() is not { } map)
                {
                    return;
                }

                // Keyboard.current is null when no keyboard is present, which counts as not
                // pressed.
                if (Keyboard.current?.f8Key.wasPressedThisFrame ?? false)
                {
                    hudRequested = !hudRequested;
                    if (!hudRequested)
                    {
                        Stop("operator_stopped");
                        return;
                    }
                }

                if (!hudRequested)
                {
                    return;
                }

                if (runtime == null)
                {
                    // Once the delay elapses, TryEnable runs every frame until it yields a
                    // runtime. Either way this frame ends, so the first draw comes later.
                    if (StartupDelayElapsed(map))
                    {
                        TryEnable(map);
                    }

                    return;
                }

                // The pattern copies the field into a local so the rest of the frame works with
                // one state instance.
                if (runtime?.BeginFrame() != true || this.state is not { } state)
                {
                    return;
                }

                if (view == null)
                {
                    // Built from the current setting fields and not drawn this frame, so drawing
                    // starts on the next LateUpdate.
                    view = new FlightHudView(
                        showCombinedImpulse,
                        showPerStructureImpulse,
                        perStructureImpulseAtContact,
                        showStructureVelocity,
                        showNormalSpeed,
                        showVelocityOnBreak,
                        showNormalSpeedOnBreak,
                        showPlayerVelocity,
                        instrumentSettings,
                        physicsHudEnabled,
                        physicsStyle,
                        ironBootsStyle,
                        flickDisplayStyle,
                        paletteColors,
                        slipBallStyle,
                        slipBallOptions);
                    return;
                }

                // Another mod's scene and material cleanup can unload these assets
                // after the runtime has reacquired the game scene. Rebuild the whole
                // HUD instead of continuing with references Unity has released.
                var now = Time.realtimeSinceStartupAsDouble;
                if (now >= nextMaterialCheck)
                {
                    // The next check is scheduled before probing, so a probe that throws is not
                    // retried every frame.
                    nextMaterialCheck = now + 1.0;
                    if (view.MaterialsLost())
                    {
                        LoggerInstance.Warning(
                            "Flight HUD materials were unloaded by the game or another mod. Rebuilding the HUD.");
                        // Only the view is dropped; runtime and state keep running, and the next
                        // frame rebuilds the view.
                        ReleaseView();
                        return;
                    }
                }

                var telemetry = runtime.Telemetry;
                // A hold time of -1 is passed when held structures are not tracked.
                var nearbyStructures = telemetry?.ReadNearbyHudStructures(
                    showStructureVelocity,
                    showNormalSpeed,
                    showHitWarning,
                    hitWarningPullForce,
                    TrackHeldStructures,
                    TrackHeldStructures ? instrumentSettings.Held.HoldSeconds : -1.0f,
                    physicsHudEnabled);
                var observationSeconds = runtime.Observations.ElapsedSeconds;
                var frame = state.Read(
                    observationSeconds,
                    nearbyStructures?.Colliders);
                var playerVr = runtime.Controller.PlayerVR;
                var headset = runtime.Origin == null || playerVr == null
                    ? null
                    : playerVr.Headset?.Transform;
                // The call happens before the missing-headset exit, so state also sees a null id.
                // It is skipped entirely when no instrument needs inputs.
                if (RequiredInputs != HudInstrumentInputs.None &&
                    state.ObserveInstrumentHeadset(headset?.GetInstanceID()) &&
                    frame.Motion != null)
                {
                    frame = frame with { Motion = null };
                }
                // A missing headset hides the HUD for this frame but keeps the runtime.
                if (headset == null)
                {
                    telemetry?.ResetFlickDisplay();
                    view.Hide();
                    return;
                }

                // Player reference data is read only when something on screen can show an impact.
                var impactInspectionRequired = physicsHudEnabled ||
                                               frame.Structures.Length > 0 ||
                                               frame.Breaks.Any(broken => broken.PlayerContact?.Placement != null) ||
                                               (showPerStructureImpulse &&
                                                frame.GravityImpulseWorld != Vector3.Zero);
                var playerReference = impactInspectionRequired
                    ? telemetry?.ReadHudPlayerReference()
                    : null;
                var ironBootsDisplay = ironBootsHudEnabled
                    ? telemetry?.ReadIronBoots(
                        runtime.Origin,
                        observationSeconds,
                        ironBootsLastContactHoldSeconds)
                    : null;
                if (telemetry != null)
                {
                    // The foot supports drive both panels: a Pitch Ladder or Bank Angle
                    // instrument needs them even with the Slip Ball panel itself hidden.
                    telemetry.SlipBallEnabled = slipBallHudEnabled || PitchBankEnabled;
                    telemetry.SlipBallSupportEnabled = PitchBankEnabled;
                }
                var slipBallDisplay = slipBallHudEnabled || PitchBankEnabled
                    ? telemetry?.ReadSlipBall(runtime.Origin, observationSeconds, slipBallLastContactHoldSeconds)
                    : null;
                // The full display still feeds Pitch Ladder and Bank Angle below; only the visible
                // panel is suppressed.
                var visibleSlipBallDisplay = slipBallHudEnabled ? slipBallDisplay : null;
                var supportQuality = PitchBankEnabled
                    ? telemetry?.ReadSlipBallSupport(observationSeconds)
                    : null;
                var structuresForPath = instrumentSettings.FlightPath.ShowPredictedPath || ShowHeldStructures ||
                                        instrumentSettings.FlightPath.ShowProjections || showHitWarning
                    ? telemetry?.PathWorld
                    : null;
                var playerCenter = telemetry?.ReadPlayerCenter();
                var flickDisplays = telemetry?.ReadFlickDisplays();
                // With both off, the list is cleared so the view does not draw stale held
                // structures.
                if (ShowHeldStructures || showHitWarning)
                {
                    telemetry?.ReadHeldStructures(
                        instrumentSettings.Held.HoldSeconds, heldStructures);
                }
                else
                {
                    heldStructures.Clear();
                }
                // The method group binds to this frame's telemetry instance; null means no
                // prediction test is drawn.
                Action<IReadOnlyList<HudHeldStructure>, PathOutputs, float>? hitTester =
                    showHitWarning && telemetry != null
                        ? telemetry.TestPredictedHits
                        : null;
                Func<HudHeldStructure, PathOutputs, int, float, float?>? predictedImpactFinder =
                    telemetry != null ? telemetry.FindPredictedImpact : null;

                view.Draw(
                    headset,
                    frame,
                    playerReference,
                    hudOffset,
                    ironBootsHudOffset,
                    ironBootsDisplay,
                    nearbyStructures?.Velocities,
                    nearbyStructures?.HitWarnings,
                    heldStructures,
                    playerCenter,
                    telemetry?.ReadPlayerMotion(),
                    structuresForPath,
                    hitTester,
                    predictedImpactFinder,
                    ReadElevations(telemetry, frame.Motion, observationSeconds),
                    slipBallHudOffset,
                    visibleSlipBallDisplay,
                    flickDisplays,
                    supportQuality,
                    PitchBankEnabled ? slipBallDisplay : null);
                // Drawn after the main panels with the same headset and player centre.
                view.DrawFlickDisplay(headset, flickDisplays, playerCenter);
            }
            catch (Exception error)
            {
                DisableAfterError(error);
            }
        }

        /// <summary>
        /// Returns null when the elevation instrument is hidden. Otherwise it converts the motion
        /// sample's body position to a Unity vector and asks telemetry for ground, sea and
        /// structure heights.
        /// </summary>
        private ElevationHeights? ReadElevations(
            StructureTelemetry? telemetry,
            HudMotionSample? motion,
            double now)
        {
            var style = instrumentSettings.Elevation;
            if (!style.Show)
            {
                return null;
            }

            var playerWorld = motion?.BodyWorldPose.Position is { } position
                ? new UnityEngine.Vector3(position.X, position.Y, position.Z)
                : (UnityEngine.Vector3?)null;
            // When telemetry is null, ?? default gives default values for all three heights.
            var (ground, sea, structure) = telemetry?.ReadElevations(
                now,
                playerWorld,
                style.ShowGround,
                bounds: true) ?? default;
            // Player height is null when this frame has no motion sample.
            return new ElevationHeights(playerWorld?.y, ground, sea, structure);
        }

        /// <summary>
        /// Returns the active scene only while it is loaded, valid, not mid-load and a trainer map.
        /// Leaving that scene or switching to another one stops the HUD first, with a reason naming
        /// a load or a map change.
        /// </summary>
        private Scene? UpdateActiveMap()
        {
            var sceneManager = Il2CppRUMBLE.Managers.SceneManager.instance;
            var loading = sceneManager != null && sceneManager.IsLoadingScene;
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            var eligible = !loading && scene.IsValid() && scene.isLoaded && FlightRuntime.IsTrainerMap(scene.name);
            // Scene equality compares handles, so reloading the same map counts as a change.
            if (activeMap is { } loadedScene && (!eligible || loadedScene != scene))
            {
                activeMap = null;
                mapReadySince = null;
                Stop(loading ? "map_loading" : "active_map_changed");
            }

            if (!eligible)
            {
                return null;
            }

            if (activeMap == null)
            {
                activeMap = scene;
                TrainerLog.Info($"Flight trainer entered {scene.name}. F8 toggles the HUD.");
            }

            return scene;
        }

        /// <summary>
        /// Ready ids first seen at t=10 make this true from t=13. A headset id change at t=12
        /// restarts the clock, so it becomes true at 15. Losing the target entirely resets the
        /// start time.
        /// </summary>
        private bool StartupDelayElapsed(Scene map)
        {
            if (ReadReadyTarget() is not { } target)
            {
                mapReadySince = null;
                return false;
            }

            var now = Time.realtimeSinceStartupAsDouble;
            if (mapReadySince == null || readyTarget != target)
            {
                mapReadySince = now;
                readyTarget = target;
                TrainerLog.Info($"{map.name} player and headset transform ready. " +
                                $"Flight HUD starts in {StartupDelaySeconds:0} seconds.");
            }

            return now - mapReadySince.Value >= StartupDelaySeconds;
        }

        /// <summary>
        /// Returns null unless the controller, its movement, its physics rigidbody, the VR origin
        /// and the headset transform all exist. Otherwise it returns their four instance ids.
        /// </summary>
        private static (int Controller, int PhysicsBody, int Origin, int Headset)? ReadReadyTarget()
        {
            var controller = FlightRuntime.FindLocalController();
            var physicsBody = controller?.PlayerPhysics?.PhysicsRigidbody;
            if (controller == null ||
                controller.PlayerMovement == null ||
                physicsBody == null)
            {
                return null;
            }

            var vr = controller.PlayerVR;
            // Explicit == null tests are used here instead of ?. on these objects.
            var origin = vr == null ? null : vr.Origin;
            var headset = vr == null ? null : vr.Headset?.Transform;
            if (origin == null || headset == null)
            {
                return null;
            }

            return (
                controller.GetInstanceID(),
                physicsBody.GetInstanceID(),
                origin.GetInstanceID(),
                headset.GetInstanceID());
        }

        private void TryEnable(Scene map)
        {
            // A null candidate leaves runtime null, so the next LateUpdate tries again while the
            // delay stays elapsed.
            var candidate = FlightRuntime.TryOpenTrainer(
                map,
                LoggerInstance,
                ironBootsVerticalVelocityThreshold,
                NeedsModifierSteps,
                flickDisplayEnabled);
            if (candidate == null)
            {
                return;
            }

            runtime = candidate;
            state = new FlightHudState(
                candidate.PhysicsBodyInstanceId,
                contactHoldSeconds,
                RequiredInputs);
            // state.Observe receives the runtime's observations; HandleRuntimeStop is called back
            // when the runtime stops itself.
            candidate.AttachTrainer(state.Observe, HandleRuntimeStop);
            TrainerLog.Info($"Flight HUD enabled in {map.name}.");
        }

        private void HandleRuntimeStop(string reason)
        {
            // Clearing the start time makes any reopen wait the full delay again. The two capture
            // and observation errors also keep the HUD off until F8.
            mapReadySince = null;
            if (reason is "fixed_capture_error" or "observation_error")
            {
                hudRequested = false;
            }

            Stop(reason);
        }

        private void DisableAfterError(Exception error)
        {
            var now = Time.realtimeSinceStartupAsDouble;
            // Drops timestamps older than the window before counting the new one.
            while (recentErrors.Count > 0 &&
                   now - recentErrors.Peek() > ErrorRecoveryWindowSeconds)
            {
                recentErrors.Dequeue();
            }

            recentErrors.Enqueue(now);
            if (recentErrors.Count >= ErrorRecoveryLimit)
            {
                // The history is cleared, so after F8 the count starts from zero.
                recentErrors.Clear();
                hudRequested = false;
                LoggerInstance.Warning(
                    $"Flight HUD disabled after {ErrorRecoveryLimit} errors in " +
                    $"{ErrorRecoveryWindowSeconds:0} s. F8 turns it back on. Last error: {error}");
                Stop("trainer_update_error");
                return;
            }

            LoggerInstance.Warning($"Flight HUD error, restarting the HUD: {error}");
            // hudRequested stays true, so the next LateUpdate reopens the HUD.
            Stop("trainer_update_error_restarting");
        }

        private void Stop(string reason)
        {
            // Fields are cleared before teardown, so the HUD reads as stopped even if teardown
            // fails. A Dispose failure is only logged, but a DetachTrainer exception reaches the
            // caller.
            var stoppingRuntime = runtime;
            var stoppingView = view;
            runtime = null;
            state = null;
            view = null;
            stoppingRuntime?.DetachTrainer();
            try
            {
                stoppingView?.Dispose();
            }
            catch (Exception error)
            {
                LoggerInstance.Warning($"Could not release flight HUD: {error.Message}");
            }

            // Only a stop that had a running runtime is logged, so repeated Stop calls stay quiet.
            if (stoppingRuntime != null)
            {
                TrainerLog.Info($"Flight HUD stopped ({reason}).");
            }
        }

        private void ReleaseView()
        {
            var stopping = view;
            view = null;
            try
            {
                stopping?.Dispose();
            }
            catch (Exception error)
            {
                LoggerInstance.Warning($"Could not release flight HUD: {error.Message}");
            }
        }

        // A panel's placement lives under its own section. Offsets saved before the move
        // carried no placement of their own; those remain relative to the pair's origin and
        // keep their old meaning (legacyPanelOrigin) until the pending rebase converts them.
        private Vector3 ReadOffset(
            MelonPreferences_Category category,
            string prefix,
            string panel,
            Vector3 panelBase,
            Vector3 oldDefault,
            Vector3? legacyPanelOrigin,
            ref bool rebase)
        {
            // While the rebase is pending, a missing entry defaults to the old default so it
            // converts like a stored one; afterwards the default is zero.
            var oldValue = rebase ? oldDefault : Vector3.Zero;
            var x = ReadPanelOffset(
                category,
                $"{prefix}X",
                $"Move the {panel} right by this many metres. Use a negative value to move left.",
                oldValue.X,
                legacyPanelOrigin?.X);
            var y = ReadPanelOffset(
                category,
                $"{prefix}Y",
                $"Move the {panel} up by this many metres. Use a negative value to move down.",
                oldValue.Y,
                legacyPanelOrigin?.Y);
            var z = ReadPanelOffset(
                category,
                $"{prefix}Z",
                $"Move the {panel} farther away by this many metres. Use a negative value to move closer.",
                oldValue.Z,
                legacyPanelOrigin?.Z);

            if (rebase)
            {
                // Non-finite stored values are replaced by the old default before rebasing, and
                // the rebased values are written back without reading as manual edits.
                var rebased = HudPanelPlacement.Rebase(
                    new Vector3(Finite(x.Value, oldDefault.X), Finite(y.Value, oldDefault.Y), Finite(z.Value, oldDefault.Z)),
                    oldDefault,
                    panelBase);
                SetOffset(x, rebased.X);
                SetOffset(y, rebased.Y);
                SetOffset(z, rebased.Z);
            }

            // Resetting an offset returns the panel to its base placement.
            x.DefaultValue = y.DefaultValue = z.DefaultValue = 0.0f;
            // A non-finite value reads as no offset, so the panel sits at its base placement.
            return new Vector3(Finite(x.Value, 0.0f), Finite(y.Value, 0.0f), Finite(z.Value, 0.0f));
        }

        // Rewriting the settings file must not read as a manual edit.
        internal static void SetOffset(MelonPreferences_Entry<float> entry, float value)
        {
            entry.Value = entry.EditedValue = value;
        }

        private MelonPreferences_Entry<float> ReadPanelOffset(
            MelonPreferences_Category category,
            string key,
            string description,
            float defaultValue,
            float? legacyPanelOrigin)
        {
            // With a legacy origin, the legacyFormat lambda adds that origin's axis to a value: 0.1
            // with an origin of 0.2 gives 0.3.
            return preferences.HudEntry(
                category,
                key,
                defaultValue,
                description,
                legacyFormat: legacyPanelOrigin.HasValue
                    ? (0.0f, value => value + legacyPanelOrigin.Value)
                    : null);
        }

        /// <summary>
        /// Finite(NaN, 0) and Finite(infinity, 0) both give 0; finite values pass through
        /// unchanged.
        /// </summary>
        internal static float Finite(float value, float fallback)
        {
            return float.IsFinite(value) ? value : fallback;
        }
    }
}
