/*
 * Builds the HUD instrument settings from MelonLoader preferences in one pass and moves older keys
 * to their new places along the way. Read visits every catalog instrument's category. Instruments
 * other than FlightPath and Velocity get an Enabled switch and a panel offset, and Speed,
 * ClimbRate, XzLocation and Heading also fill their style records. The FlightPath and Velocity
 * visits fill local variables, which become FlightPathStyle and HeldStructureStyle after the loop.
 * Values stored under keys that were moved out of the FlightPath category are read first, used to
 * seed the Velocity entries, and then deleted. The finished object cannot change: Get returns
 * per-instrument options, and RequiredInputs is the union of inputs of the enabled instruments.
 */
using System.Collections.Generic;
using MelonLoader;
using Vector3 = System.Numerics.Vector3;

namespace RumbleFlightTrainer;

/// <summary>
/// Holds a fixed set of instrument preferences and is created only by Read through the private
/// constructor.
/// </summary>
internal sealed class HudInstrumentSettings
{
    /// <summary>
    /// Read fills this with one entry per non-FlightPath, non-Velocity catalog instrument, plus
    /// FlightPath and Velocity. The constructor stores the reference as given.
    /// </summary>
    private readonly Dictionary<HudInstrumentDefinition, HudInstrumentOptions> options;

    private HudInstrumentSettings(
        Dictionary<HudInstrumentDefinition, HudInstrumentOptions> options,
        HudInstrumentInputs requiredInputs,
        SpeedTapeStyle speedTape,
        ClimbRateStyle climbRate,
        XzLocationStyle xzLocation,
        HeadingTapeStyle heading,
        FlightPathStyle flightPath,
        HeldStructureStyle held)
    {
        this.options = options;
        RequiredInputs = requiredInputs;
        SpeedTape = speedTape;
        ClimbRate = climbRate;
        XzLocation = xzLocation;
        Heading = heading;
        FlightPath = flightPath;
        Held = held;
    }

    /// <summary>
    /// Union of the Inputs flags of every enabled instrument, including FlightPath and Velocity
    /// when their sub-switches make them enabled.
    /// </summary>
    public HudInstrumentInputs RequiredInputs { get; }
    public SpeedTapeStyle SpeedTape { get; }
    public ClimbRateStyle ClimbRate { get; }
    public XzLocationStyle XzLocation { get; }
    public HeadingTapeStyle Heading { get; }
    public FlightPathStyle FlightPath { get; }
    public HeldStructureStyle Held { get; }

    /// <summary>
    /// Indexes the dictionary directly, so a definition that Read did not add throws
    /// KeyNotFoundException rather than yielding default options.
    /// </summary>
    public HudInstrumentOptions Get(HudInstrumentDefinition definition)
    {
        return options[definition];
    }

    /// <summary>
    /// A non-null legacyMainOffset turns on two one-time conversions, both for Speed only:
    /// ReadPlacement converts its OffsetX/OffsetY, and ReadColor maps its &lt;key&gt;Preset colors.
    /// Null skips both.
    /// </summary>
    public static HudInstrumentSettings Read(
        TrainerPreferences preferences,
        MelonLogger.Instance logger,
        Vector3? legacyMainOffset)
    {
        // Creates the entry with `initial` as its starting value, then sets DefaultValue to
        // `baked`, so a migrated starting value can differ from what resetting the entry restores.
        // For example, ShowPlayerProjections can start true from the older switches while its
        // default stays false.
        bool ReadSwitch(MelonPreferences_Category owner, string key, bool initial, bool baked, string description)
        {
            MelonPreferences_Entry<bool> switchEntry = TrainerPreferenceEntries.Entry(
                owner,
                key,
                initial,
                description);
            switchEntry.DefaultValue = baked;
            return switchEntry.Value;
        }

        // Non-FlightPath, non-Velocity instruments are added inside the loop, and FlightPath and
        // Velocity after it. Dictionary.Add would throw if the same definition were added twice.
        Dictionary<HudInstrumentDefinition, HudInstrumentOptions> read = [];
        HudInstrumentInputs requiredInputs = HudInstrumentInputs.None;
        SpeedTapeStyle speedTape = SpeedTapeStyle.Default;
        ClimbRateStyle climbRate = default;
        XzLocationStyle xzLocation = default;
        HeadingTapeStyle heading = default;
        FlightPathStyle flightPath = default;
        HeldStructureStyle held = default;
        // Source of the keys that now belong to the Velocity tab. It is looked up the same way the
        // loop looks up the FlightPath category.
        MelonPreferences_Category oldPath = preferences.Instruments[HudInstrumentCatalog.FlightPath];
        // Records every key read from oldPath through ReadLegacySwitch, plus ShowProjections, so
        // that each one is deleted from oldPath after the loop.
        List<string> movedKeys = [];
        // These reads must come before the loop. velocityRequested and held3DRequested gate
        // switches in the FlightPath visit, and the other values seed Velocity entries, whichever
        // of the two instruments the catalog visits first.
        bool velocityRequested = ReadLegacySwitch("Enabled", true);
        bool held3DRequested = ReadLegacySwitch("ShowHeldStructures", true);
        string velocityColor = ReadLegacySwitch(
            "LineColor",
            FlightInstrumentStyle.Color.ToString());
        // The legacy thickness keys are in millimetres, so the metre default is scaled by 1000; a
        // 0.002 m default reads as 2 mm.
        float velocityThicknessMm = ReadLegacySwitch(
            "LineThicknessMm",
            FlightInstrumentStyle.LineThickness.Default * 1000f);
        float velocityOutlineMm = ReadLegacySwitch(
            "LineOutlineThicknessMm",
            FlightInstrumentStyle.LineOutline.Default * 1000f);
        float velocitySize = ReadLegacySwitch(
            "SizeMeters",
            FighterFlightPath.SizeMeters.Default);
        float velocityDistance = ReadLegacySwitch(
            "DistanceMeters",
            FighterFlightPath.DistanceMeters.Default);
        bool velocityReticleRequested = ReadLegacySwitch(
            "ShowReticle",
            false);
        float heldThicknessMm = ReadLegacySwitch(
            "HeldLineThicknessMm",
            FlightInstrumentStyle.LineThickness.Default * 1000f);
        float heldOutlineMm = ReadLegacySwitch(
            "HeldLineOutlineThicknessMm",
            FlightInstrumentStyle.LineOutline.Default * 1000f);
        float heldSizeMeters = ReadLegacySwitch(
            "HeldSizeMeters",
            FighterFlightPath.HeldSizeMeters.Default);
        float heldDistanceMeters = ReadLegacySwitch(
            "HeldDistanceMeters",
            FighterFlightPath.DistanceMeters.Default);
        bool heldReticleRequested = ReadLegacySwitch(
            "HeldShowReticle",
            false);
        // Added by hand because this read bypasses ReadLegacySwitch to create a hidden entry with
        // its own description.
        movedKeys.Add("ShowProjections");
        bool legacyProjectionsWereEnabled = TrainerPreferenceEntries.Entry(
                oldPath,
                "ShowProjections",
                false,
                "Replaced by ShowPlayerProjections and ShowStructureProjections.",
                hidden: true)
            .Value;
        // Filled during the FlightPath and Velocity visits and used after the loop to build the
        // two style records and the enabled flags. They stay false or zero if the catalog has no
        // such instrument.
        bool velocityReticleWasEnabled = false;
        bool predictedPathWasEnabled = false;
        bool playerProjections = false;
        bool structureProjections = false;
        bool heldReticleWasEnabled = false;
        bool heldPredictedPathWasEnabled = false;
        float pathSeconds = 0f;
        float pathThickness = 0f;
        float pathOutlineThickness = 0f;
        float projectionInterval = 0f;
        float projectionLineScale = 0f;
        float projectionOutlineScale = 0f;
        float projectionOpacity = 0f;
        float heldPathSeconds = 0f;
        float heldPathThickness = 0f;
        float heldPathOutlineThickness = 0f;
        float heldStructureSeconds = 0f;
        bool heldInPhysicsHud = false;
        HudRgb velocityLineColor = default;
        float lineThickness = 0f;
        float lineOutline = 0f;
        float reticleSize = 0f;
        float reticleDistance = 0f;
        float heldLineThickness = 0f;
        float heldLineOutline = 0f;
        float heldReticleSize = 0f;
        float heldReticleDistance = 0f;
        // Each iteration has its own category and its own copies of the local functions below.
        // Those functions capture this iteration's category, instrument, isSpeed and
        // removedLegacyColor.
        foreach (HudInstrumentDefinition instrument in HudInstrumentCatalog.Definitions)
        {
            MelonPreferences_Category category = preferences.Instruments[instrument];
            // Set whenever a local function deletes an older entry from this category, so that the
            // category is saved at the end of this iteration.
            bool removedLegacyColor = false;
            bool isSpeed = instrument == HudInstrumentCatalog.Speed;
            bool positionAnywhere = instrument == HudInstrumentCatalog.XzLocation;
            bool viewFollowing = instrument == HudInstrumentCatalog.Heading;
            bool isFlightPath = instrument == HudInstrumentCatalog.FlightPath;
            bool isVelocity = instrument == HudInstrumentCatalog.Velocity;
            // FlightPath and Velocity have no Enabled key of their own. Their enabled state is
            // derived after the loop from their drawing switches.
            bool isMain = !isFlightPath && !isVelocity;
            // The short-circuit keeps an Enabled entry from being created in the FlightPath
            // category, where Enabled is a moved key that is deleted after the loop.
            bool enabled = !isMain
                || ReadSwitch(
                    category,
                    "Enabled",
                    false,
                    false,
                    "Show this instrument when the flight HUD is on.");
            // True only for the ClimbRate instrument. Because of the && short-circuit, the
            // ShowCaption and ShowUnits entries are created only in that category.
            bool speedShowCaption = instrument == HudInstrumentCatalog.ClimbRate
                && TrainerPreferenceEntries.Entry(
                        category,
                        "ShowCaption",
                        true,
                        "Show the Climb/Sink caption above the value.")
                    .Value;
            bool speedShowUnits = instrument == HudInstrumentCatalog.ClimbRate
                && TrainerPreferenceEntries.Entry(
                        category,
                        "ShowUnits",
                        true,
                        "Show m/s beside the value.")
                    .Value;

            // Starts from SpeedTapeStyle.Default and replaces only the three visibility flags
            // here. Color, length and font fields are set by the second Speed block further down.
            if (isSpeed)
            {
                speedTape = speedTape with
                {
                    ShowBox = TrainerPreferenceEntries.Entry(
                            category,
                            "ShowBox",
                            true,
                            "Draw the box around the current speed and units.")
                        .Value,
                    ShowScale = TrainerPreferenceEntries.Entry(
                            category,
                            "ShowScale",
                            true,
                            "Show the scrolling ticks and scale labels.")
                        .Value,
                    ShowScaleLine = TrainerPreferenceEntries.Entry(
                            category,
                            "ShowScaleLine",
                            true,
                            "Show the vertical line when the scale is visible.")
                        .Value,
                };
            }

            // Instruments without a panel anchor get no offset entries and a zero placement.
            Vector3 placement = instrument.PanelAnchor.HasValue
                ? ReadPlacement(category, instrument, legacyMainOffset)
                : Vector3.Zero;
            // Adds this iteration's Enabled value and offset. FlightPath and Velocity are skipped
            // here because their options are built after the loop.
            if (isMain)
            {
                read.Add(instrument, new HudInstrumentOptions(enabled, placement));
            }

            if (isSpeed)
            {
                // When a legacy main offset is given, ReadColor also maps any LineColorPreset
                // value into this entry and then deletes the preset key.
                HudRgb legacyLineColor = ReadColor(
                    "LineColor",
                    "Color of the tape lines as #RRGGBB.");
                speedTape = speedTape with
                {
                    LineColor = legacyLineColor,
                    LineThicknessMeters = ReadMillimetres(
                        "LineThickness",
                        FlightInstrumentStyle.LineThickness,
                        "Colored stroke width in mm."),
                    LineOutlineThicknessMeters = ReadMillimetres(
                        "LineOutlineThickness",
                        FlightInstrumentStyle.LineOutline,
                        "Black outline on each side of a stroke in mm. Zero hides it."),
                    LengthMeters = TrainerPreferenceEntries.ReadStepper(
                        category,
                        "LengthMeters",
                        FighterSpeedTape.Length,
                        "Physical height of the scrolling scale in metres.",
                        logger),
                    TextColor = ReadColor(
                        "TextColor",
                        "Color of speed, units and tick labels as #RRGGBB."),
                    ValueFontSize = ReadSlider(
                        "ValueFontSize",
                        FlightInstrumentStyle.ValueFont,
                        1,
                        "Font size of the current speed."),
                    UnitFontSize = ReadSlider(
                        "UnitFontSize",
                        FlightInstrumentStyle.UnitFont,
                        1,
                        "Font size of m/s."),
                    TickFontSize = ReadSlider(
                        "TickFontSize",
                        FlightInstrumentStyle.TickFont,
                        1,
                        "Font size of the numbers beside the scale ticks."),
                    TextOutlineWidth = ReadSlider(
                        "TextOutlineWidth",
                        FlightInstrumentStyle.TextOutline,
                        2,
                        "Black outline for all speed labels. Zero hides it."),
                };
            }

            if (instrument == HudInstrumentCatalog.ClimbRate)
            {
                // Reuses the caption and units flags read at the top of the iteration. Color and
                // fonts go through the same helpers as Speed, using the same key names within the
                // ClimbRate category.
                climbRate = new ClimbRateStyle(
                    ReadColor("TextColor", "Color of the climb/sink readout as #RRGGBB."),
                    ReadSlider(
                        "ValueFontSize",
                        FlightInstrumentStyle.ValueFont,
                        1,
                        "Font size of the vertical speed."),
                    ReadSlider(
                        "UnitFontSize",
                        FlightInstrumentStyle.UnitFont,
                        1,
                        "Font size of the caption and units."),
                    ReadSlider(
                        "TextOutlineWidth",
                        FlightInstrumentStyle.TextOutline,
                        2,
                        "Black text outline. Zero hides it."),
                    speedShowCaption,
                    speedShowUnits);
            }

            if (positionAnywhere)
            {
                xzLocation = new XzLocationStyle(
                    ReadColor("TextColor", "Color of the X/Z coordinates as #RRGGBB."),
                    ReadSlider(
                        "ValueFontSize",
                        FlightInstrumentStyle.ValueFont,
                        1,
                        "Font size of the X/Z coordinates."),
                    ReadSlider(
                        "TextOutlineWidth",
                        FlightInstrumentStyle.TextOutline,
                        2,
                        "Black text outline. Zero hides it."));
            }

            if (viewFollowing)
            {
                // A separate category supplies starting values for the compass entries through
                // LegacyValue. Its entries are created hidden and are not deleted here.
                MelonPreferences_Category legacy = MelonPreferences.CreateCategory(
                    "RumbleFlightTrainer_Instrument_compassLabels",
                    null,
                    true,
                    true);
                // Enabled from the separate category seeds ShowCompassLabels, while resetting the
                // entry restores false.
                bool showCompassLabels = ReadSwitch(
                    category,
                    "ShowCompassLabels",
                    LegacyValue("Enabled", false, legacy),
                    false,
                    "Show compass directions with the tape or the nearest direction when the tape is off.");
                float compassOffsetY = TrainerPreferenceEntries.ReadStepper(
                    category,
                    "OffsetY",
                    FighterHeading.VerticalOffset,
                    "Move up or down in metres.",
                    logger);
                float compassOffsetZ = TrainerPreferenceEntries.ReadStepper(
                    category,
                    "OffsetZ",
                    FighterHeading.DepthOffset,
                    "Move farther from or closer to the headset in metres.",
                    logger);
                float compassWidth = TrainerPreferenceEntries.ReadStepper(
                    category,
                    "WidthMeters",
                    FighterHeading.WidthMeters,
                    "Physical width of the scrolling scale in metres.",
                    logger);
                // Hidden entry, read only to seed AngularSpanDegrees below.
                float legacyWidthDegrees = TrainerPreferenceEntries.Entry(
                    category,
                    "WidthDegrees",
                    60f,
                    "Previous angular width.",
                    hidden: true).Value;
                // An old width equal to its 60° default starts the span at 0, which by its
                // description derives the span from width and depth. Any other value, such as 90,
                // carries over unchanged.
                float compassSpan = TrainerPreferenceEntries.ReadSlider(
                    category,
                    "AngularSpanDegrees",
                    FighterHeading.AngularSpanDegrees,
                    0,
                    "Total bearing span in degrees. Zero derives it from width and depth.",
                    logger,
                    initial: legacyWidthDegrees == 60f ? 0f : legacyWidthDegrees);
                HudRgb headingLineColor = ReadColor(
                    "LineColor",
                    "Color of heading ticks and index as #RRGGBB.");
                float headingLineThickness = ReadMillimetres(
                    "LineThickness",
                    FlightInstrumentStyle.LineThickness,
                    "Colored stroke width in mm.");
                float headingLineOutline = ReadMillimetres(
                    "LineOutlineThickness",
                    FlightInstrumentStyle.LineOutline,
                    "Black outline on each side of a stroke in mm. Zero hides it.");
                // CompassTextColor, CompassFontSize and CompassTextOutlineWidth start from
                // TextColor, ValueFontSize and TextOutlineWidth in the separate category, falling
                // back to the shared style defaults.
                heading = new HeadingTapeStyle(
                    new HeadingTextStyle(
                        ReadColor("TextColor", "Color of the degree labels as #RRGGBB."),
                        ReadSlider(
                            "ValueFontSize",
                            FlightInstrumentStyle.ValueFont,
                            1,
                            "Font size of the current heading."),
                        ReadSlider(
                            "TextOutlineWidth",
                            FlightInstrumentStyle.TextOutline,
                            2,
                            "Black degree label outline. Zero hides it.")),
                    ReadSlider(
                        "TickFontSize",
                        FlightInstrumentStyle.TickFont,
                        1,
                        "Font size of the degree scale labels."),
                    headingLineColor,
                    headingLineThickness,
                    headingLineOutline,
                    showCompassLabels,
                    new HeadingTextStyle(
                        ReadColor(
                            "CompassTextColor",
                            "Color of the compass directions as #RRGGBB.",
                            LegacyValue(
                                "TextColor",
                                FlightInstrumentStyle.Color.ToString(),
                                legacy)),
                        TrainerPreferenceEntries.ReadSlider(
                            category,
                            "CompassFontSize",
                            FlightInstrumentStyle.TickFont,
                            1,
                            "Font size of the compass directions.",
                            logger,
                            initial: LegacyValue(
                                "ValueFontSize",
                                FlightInstrumentStyle.TickFont.Default,
                                legacy)),
                        TrainerPreferenceEntries.ReadSlider(
                            category,
                            "CompassTextOutlineWidth",
                            FlightInstrumentStyle.TextOutline,
                            2,
                            "Black compass text outline. Zero hides it.",
                            logger,
                            initial: LegacyValue(
                                "TextOutlineWidth",
                                FlightInstrumentStyle.TextOutline.Default,
                                legacy))),
                    compassOffsetY,
                    compassOffsetZ,
                    compassWidth,
                    compassSpan);
            }

            // Path and projection settings live in the FlightPath category. When the Enabled value
            // read from oldPath was off, each path or projection switch is forced off and stored
            // off.
            if (isFlightPath)
            {
                predictedPathWasEnabled = ReadSwitch(
                    category,
                    "ShowPredictedPath",
                    false,
                    false,
                    "Draw a line along your predicted path, assuming gravity and your current velocity.");
                // ReceiveFalse finds the key with GetEntry, so it depends on the entry created by
                // the ReadSwitch call just above.
                if (!velocityRequested)
                {
                    predictedPathWasEnabled = ReceiveFalse("ShowPredictedPath");
                }

                pathSeconds = ReadSlider(
                    "PredictedPathSeconds",
                    FighterFlightPath.PathSeconds,
                    1,
                    "Seconds of motion the predicted path covers.");
                pathThickness = ReadMillimetres(
                    "PathLineThickness",
                    FighterFlightPath.PathThickness,
                    "Stroke width of the predicted path in mm.");
                pathOutlineThickness = ReadMillimetres(
                    "PathLineOutlineThickness",
                    FighterFlightPath.PathOutline,
                    "Black outline on each side of the predicted path in mm. Zero hides it.");
                // Splits the older ShowProjections switch. Player copies start on only if the
                // predicted path is also on, after the velocityRequested check above has been
                // applied.
                playerProjections = ReadSwitch(
                    category,
                    "ShowPlayerProjections",
                    legacyProjectionsWereEnabled && predictedPathWasEnabled,
                    false,
                    "Draw wireframe copies of your capsule along your predicted path. They appear in the physics HUD only (in the world they would block the view).");
                if (!velocityRequested)
                {
                    playerProjections = ReceiveFalse("ShowPlayerProjections");
                }

                // Structure copies start on from the older ShowProjections switch alone, whether
                // or not the predicted path is on.
                structureProjections = ReadSwitch(
                    category,
                    "ShowStructureProjections",
                    legacyProjectionsWereEnabled,
                    false,
                    "Draw wireframe copies of each held, flicked or coasting structure along its predicted path. A small cross marks where a structure touches you.");
                if (!velocityRequested)
                {
                    structureProjections = ReceiveFalse("ShowStructureProjections");
                }

                projectionInterval = ReadSlider(
                    "ProjectionIntervalSeconds",
                    FighterFlightPath.ProjectionInterval,
                    2,
                    "Seconds between projected copies.");
                projectionLineScale = ReadSlider(
                    "ProjectionLineScale",
                    FighterFlightPath.ProjectionLineScale,
                    1,
                    "Multiplier on the predicted-path stroke width for projection lines drawn in the world. The physics HUD ignores it.");
                projectionOutlineScale = ReadSlider(
                    "ProjectionOutlineScale",
                    FighterFlightPath.ProjectionOutlineScale,
                    1,
                    "Multiplier on the predicted-path outline width for projection lines drawn in the world.");
                projectionOpacity = ReadSlider(
                    "ProjectionOpacity",
                    FighterFlightPath.ProjectionOpacity,
                    2,
                    "Opacity of the wireframe projections, outline included. 1 is solid.");
                heldPredictedPathWasEnabled = ReadSwitch(
                    category,
                    "HeldShowPredictedPath",
                    false,
                    false,
                    "Draw a line along each held structure's predicted path.");
                // Held-structure paths also need ShowHeldStructures from oldPath to be on. If
                // either switch is off, the path is forced off and stored off.
                if (!velocityRequested || !held3DRequested)
                {
                    heldPredictedPathWasEnabled = ReceiveFalse("HeldShowPredictedPath");
                }

                heldPathSeconds = ReadSlider(
                    "HeldPredictedPathSeconds",
                    FighterFlightPath.PathSeconds,
                    1,
                    "Seconds of motion each held structure's predicted path covers.");
                heldPathThickness = ReadMillimetres(
                    "HeldPathLineThickness",
                    FighterFlightPath.PathThickness,
                    "Stroke width of held-structure predicted paths in mm.");
                heldPathOutlineThickness = ReadMillimetres(
                    "HeldPathLineOutlineThickness",
                    FighterFlightPath.PathOutline,
                    "Black outline on each side of a held-structure path in mm. Zero hides it.");
                heldStructureSeconds = ReadSlider(
                    "HeldStructureSeconds",
                    FighterFlightPath.HeldSeconds,
                    1,
                    "Seconds a structure stays after the hold or flick ends. Zero hides it at once.");
                // Reads InPhysicsHud and removes the older HeldInPhysicsHud key from this
                // category.
                heldInPhysicsHud = ReadHeldInPhysicsHud();
            }

            // Values captured from oldPath before the loop are passed as starting values, so the
            // new Velocity-category entries start from what the moved keys held.
            if (isVelocity)
            {
                velocityLineColor = ReadColor(
                    "LineColor",
                    "Color of the velocity reticle as #RRGGBB.",
                    velocityColor);
                lineThickness = ReadMillimetres(
                    "LineThickness",
                    FlightInstrumentStyle.LineThickness,
                    "Colored stroke width in mm.",
                    velocityThicknessMm);
                lineOutline = ReadMillimetres(
                    "LineOutlineThickness",
                    FlightInstrumentStyle.LineOutline,
                    "Black outline on each side of a stroke in mm. Zero hides it.",
                    velocityOutlineMm);
                reticleSize = ReadSlider(
                    "SizeMeters",
                    FighterFlightPath.SizeMeters,
                    3,
                    "Radius of the reticle's circle in metres, measured at 1 m. The reticle keeps this apparent size at any distance.",
                    velocitySize);
                reticleDistance = ReadSlider(
                    "DistanceMeters",
                    FighterFlightPath.DistanceMeters,
                    1,
                    "Distance from your body to the reticle in metres.",
                    velocityDistance);
                // The reticle starts on only if both the older ShowReticle and Enabled were on.
                // For example, ShowReticle true with Enabled false starts it off.
                velocityReticleWasEnabled = ReadSwitch(
                    category,
                    "ShowReticle",
                    velocityReticleRequested && velocityRequested,
                    false,
                    "Draw the circle-and-wings reticle on your velocity.");
                heldLineThickness = ReadMillimetres(
                    "HeldLineThickness",
                    FlightInstrumentStyle.LineThickness,
                    "Stroke width of held-structure circles in mm.",
                    heldThicknessMm);
                heldLineOutline = ReadMillimetres(
                    "HeldLineOutlineThickness",
                    FlightInstrumentStyle.LineOutline,
                    "Black outline on each side of a held-structure circle in mm. Zero hides it.",
                    heldOutlineMm);
                heldReticleSize = ReadSlider(
                    "HeldSizeMeters",
                    FighterFlightPath.HeldSizeMeters,
                    3,
                    "Radius of held-structure circles in metres, measured at 1 m.",
                    heldSizeMeters);
                heldReticleDistance = ReadSlider(
                    "HeldDistanceMeters",
                    FighterFlightPath.DistanceMeters,
                    1,
                    "Distance from a held structure to its circle in metres.",
                    heldDistanceMeters);
                // Starts on only when the older HeldShowReticle, Enabled and ShowHeldStructures
                // were all on.
                heldReticleWasEnabled = ReadSwitch(
                    category,
                    "HeldShowReticle",
                    heldReticleRequested && velocityRequested && held3DRequested,
                    false,
                    "Draw a circle on each held structure's velocity.");
            }

            // Collects input flags from enabled instruments other than FlightPath and Velocity.
            // Those two add theirs after the loop.
            if (isMain && enabled)
            {
                requiredInputs |= instrument.Inputs;
            }

            // Saves this category once per iteration, only if ReadColor or ReadHeldInPhysicsHud
            // actually deleted a key, so the deletions are written out.
            if (removedLegacyColor)
            {
                category.SaveToFile(false);
            }

            bool ReadHeldInPhysicsHud()
            {
                // Created hidden so a stored value is loaded, and deleted below so the old key
                // leaves no trace.
                MelonPreferences_Entry<bool>? legacy = category.CreateEntry("HeldInPhysicsHud", true, null, null, true, true);

                // The older value, or true when there is none, seeds InPhysicsHud. DefaultValue is
                // then fixed at true, so resetting ignores the migrated value.
                MelonPreferences_Entry<bool> configured = TrainerPreferenceEntries.Entry(
                    category,
                    "InPhysicsHud",
                    legacy?.Value ?? true,
                    "Draw the predicted paths and projections in the scaled physics HUD around your capsule instead of in the world.");
                configured.DefaultValue = true;
                bool configuredValue = configured.Value;
                // The DeleteEntry result is OR'd into the flag, so a successful removal triggers
                // the category save at the end of the iteration.
                if (legacy is not null)
                {
                    removedLegacyColor |= category.DeleteEntry("HeldInPhysicsHud");
                }
                return configuredValue;
            }

            // Returns the parsed #RRGGBB color, or FlightInstrumentStyle.Color with a warning when
            // the text does not parse; in that case the stored text is left as it is. A new entry
            // is seeded with `initial` if given, or with the fallback's text otherwise.
            HudRgb ReadColor(
                string key,
                string description,
                string? initial = null)
            {
                HudRgb fallback = FlightInstrumentStyle.Color;
                MelonPreferences_Entry<string> entry = TrainerPreferenceEntries.Entry(
                    category,
                    key,
                    initial ?? fallback.ToString(),
                    description);
                entry.DefaultValue = fallback.ToString();
                // Runs only for Speed when a legacy offset is given. For key LineColor it reads a
                // hidden LineColorPreset entry, writes any mapped color into both Value and
                // EditedValue, and deletes the preset entry.
                if (isSpeed && legacyMainOffset.HasValue)
                {
                    string legacyKey = $"{key}Preset";
                    MelonPreferences_Entry<string> legacyPreset = category.CreateEntry(
                        legacyKey,
                        string.Empty,
                        null,
                        null,
                        true,
                        true);
                    // When FromLegacyPreset yields no color, the current color is kept. The preset
                    // entry is deleted either way.
                    if (HudRgb.FromLegacyPreset(legacyPreset.Value) is HudRgb mapped)
                    {
                        entry.Value = entry.EditedValue = mapped.ToString();
                    }
                    removedLegacyColor |= category.DeleteEntry(legacyKey);
                }

                if (HudRgb.TryParse(entry.Value, out HudRgb color))
                {
                    return color;
                }

                logger.Warning(
                    $"[{instrument.PreferenceSection}] {key} expects #RRGGBB. Using {fallback}.");
                return fallback;
            }

            // Binds this iteration's category and the logger, so callers pass only the key,
            // setting, decimal count, description and optional starting value.
            float ReadSlider(
                string key,
                HudFloatSetting setting,
                int sliderDecimals,
                string description,
                float? initial = null)
            {
                return TrainerPreferenceEntries.ReadSlider(
                    category,
                    key,
                    setting,
                    sliderDecimals,
                    description,
                    logger,
                    initial: initial);
            }

            // Stores a metre setting under key+"Mm" with its default and bounds scaled to
            // millimetres, and returns metres again: a stored 2.5 mm comes back as 0.0025 m. The
            // key+"Meters" argument is passed as null when a starting value is supplied.
            float ReadMillimetres(
                string key,
                HudFloatSetting metres,
                string description,
                float? initial = null)
            {
                // Scaling all three values keeps the range the same in millimetres; for example,
                // 0.001–0.01 m becomes 1–10 mm.
                HudFloatSetting millimetres = new(
                    metres.Default * 1000f,
                    metres.Minimum * 1000f,
                    metres.Maximum * 1000f);
                return TrainerPreferenceEntries.ReadSlider(
                    category,
                    key + "Mm",
                    millimetres,
                    2,
                    description,
                    logger,
                    initial.HasValue ? null : key + "Meters",
                    thousand: 1000f,
                    initial: initial) / 1000f;
            }

            // Old Velocity-only switches are consumed while building settings. Clear only values that did not fit with
            // their parent, so the next explicit save cannot later resurrect a stale relationship.
            bool ReceiveFalse(string key)
            {
                // GetEntry finds only entries that were created earlier. Every caller runs right
                // after the ReadSwitch call that creates this key.
                MelonPreferences_Entry<bool> disabled = category.GetEntry<bool>(key);
                disabled.Value = disabled.EditedValue = false;
                return false;
            }
        }

        bool velocityReadabilityDeleted = false;
        // The moved keys are deleted only after the loop, once the FlightPath and Velocity visits
        // have used their values.
        foreach (string key in movedKeys)
        {
            velocityReadabilityDeleted |= oldPath.DeleteEntry(key);
        }

        // Writes oldPath only when at least one moved key was actually removed.
        if (velocityReadabilityDeleted)
        {
            oldPath.SaveToFile(false);
        }

        // FlightPath counts as enabled when any of its four drawing switches is on, and Velocity
        // when either of its reticles is on.
        bool flightPathEnabled = predictedPathWasEnabled
            || heldPredictedPathWasEnabled
            || playerProjections
            || structureProjections;
        bool velocityEnabled = velocityReticleWasEnabled || heldReticleWasEnabled;
        // These two options use zero placement, whatever offsets the loop may have read for them.
        read.Add(HudInstrumentCatalog.FlightPath, new HudInstrumentOptions(flightPathEnabled, Vector3.Zero));
        read.Add(HudInstrumentCatalog.Velocity, new HudInstrumentOptions(velocityEnabled, Vector3.Zero));
        if (flightPathEnabled)
        {
            requiredInputs |= HudInstrumentCatalog.FlightPath.Inputs;
        }
        if (velocityEnabled)
        {
            requiredInputs |= HudInstrumentCatalog.Velocity.Inputs;
        }

        // Combines the Velocity reticle values with the FlightPath path and projection values into
        // one record.
        flightPath = new FlightPathStyle(
            velocityLineColor,
            lineThickness,
            lineOutline,
            reticleSize,
            reticleDistance,
            velocityReticleWasEnabled,
            predictedPathWasEnabled,
            pathSeconds,
            pathThickness,
            pathOutlineThickness,
            playerProjections,
            structureProjections,
            projectionInterval,
            projectionLineScale,
            projectionOutlineScale,
            projectionOpacity);
        // The first argument is on when either the held reticle or the held path is on, in the
        // same way flightPathEnabled is derived.
        held = new HeldStructureStyle(
            heldReticleWasEnabled || heldPredictedPathWasEnabled,
            heldLineThickness,
            heldLineOutline,
            heldReticleSize,
            heldReticleDistance,
            heldReticleWasEnabled,
            heldPredictedPathWasEnabled,
            heldPathSeconds,
            heldPathThickness,
            heldPathOutlineThickness,
            heldStructureSeconds,
            heldInPhysicsHud);
        return new HudInstrumentSettings(
            read,
            requiredInputs,
            speedTape,
            climbRate,
            xzLocation,
            heading,
            flightPath,
            held);

        // Reads a hidden key from oldPath, with `fallback` as its starting value, and records the
        // key for deletion after the loop.
        T ReadLegacySwitch<T>(string key, T fallback)
        {
            movedKeys.Add(key);
            return TrainerPreferenceEntries.Entry(
                oldPath,
                key,
                fallback,
                "Moved to the Velocity tab.",
                hidden: true).Value;
        }

        // Reads a hidden key from the given category. Unlike ReadLegacySwitch, it does not record
        // the key for deletion.
        T LegacyValue<T>(string key, T fallback, MelonPreferences_Category legacy)
        {
            return TrainerPreferenceEntries.Entry(
                    legacy,
                    key,
                    fallback,
                    "",
                    hidden: true)
                .Value;
        }
    }

    /// <summary>
    /// Returns the instrument's right, up and farther offsets in metres. For Speed with a legacy
    /// main offset, it converts the stored offsets once.
    /// </summary>
    private static Vector3 ReadPlacement(
        MelonPreferences_Category category,
        HudInstrumentDefinition definition,
        Vector3? legacyMainOffset)
    {
        // Turns NaN or infinity into 0, so every returned component is finite.
        static float FiniteOffset(float value)
        {
            return float.IsFinite(value) ? value : 0f;
        }

        // The hidden marker exists only for Speed with a legacy offset, and records whether the
        // conversion has already run.
        MelonPreferences_Entry<bool>? convertedMarker = definition == HudInstrumentCatalog.Speed
            && legacyMainOffset.HasValue
                ? TrainerPreferenceEntries.Entry(
                    category,
                    "UsesDefaultHudOrigin",
                    false,
                    "Speed position converted to the default HUD origin.",
                    hidden: true)
                : null;
        bool convertMain = convertedMarker is not null && !convertedMarker.Value;

        // NaN starting values let the conversion tell an X or Y that was never stored apart from a
        // stored 0.
        float defaultX = convertMain ? float.NaN : 0f;
        float defaultY = convertMain ? float.NaN : 0f;
        MelonPreferences_Entry<float> xEntry = TrainerPreferenceEntries.Entry(
            category,
            "OffsetX",
            defaultX,
            "Move right from this instrument's default position, in metres.");
        MelonPreferences_Entry<float> yEntry = TrainerPreferenceEntries.Entry(
            category,
            "OffsetY",
            defaultY,
            "Move up from this instrument's default position, in metres.");
        MelonPreferences_Entry<float> zEntry = TrainerPreferenceEntries.Entry(
            category,
            "OffsetZ",
            0f,
            "Move farther from the headset, in metres.");
        if (convertMain)
        {
            // If neither X nor Y was stored, nothing is converted and the offset is zero.
            // Otherwise ConvertLegacyOffset turns the stored X/Y and the legacy offset into a full
            // vector, Z included.
            Vector3 converted = float.IsNaN(xEntry.Value) && float.IsNaN(yEntry.Value)
                ? Vector3.Zero
                : FighterSpeedTape.ConvertLegacyOffset(xEntry.Value, yEntry.Value, legacyMainOffset!.Value);
            // Resets the defaults to 0 so the NaN starting values do not stay as the entries'
            // defaults.
            xEntry.DefaultValue = yEntry.DefaultValue = 0f;
            xEntry.Value = xEntry.EditedValue = converted.X;
            yEntry.Value = yEntry.EditedValue = converted.Y;
            zEntry.Value = zEntry.EditedValue = converted.Z;
            // Marks the conversion as done, so later reads skip it and the offsets are not
            // converted a second time.
            convertedMarker!.Value = convertedMarker.EditedValue = true;
        }

        return new Vector3(
            FiniteOffset(xEntry.Value),
            FiniteOffset(yEntry.Value),
            FiniteOffset(zEntry.Value));
    }

    /// <summary>
    /// Same steps as the local ReadSwitch in Read: the entry starts from `initial`, and its
    /// DefaultValue becomes `baked`.
    /// </summary>
    internal static bool ReadSwitch(
        MelonPreferences_Category owner,
        string key,
        bool initial,
        bool baked,
        string description)
    {
        MelonPreferences_Entry<bool> switchEntry = TrainerPreferenceEntries.Entry(
            owner,
            key,
            initial,
            description);
        switchEntry.DefaultValue = baked;
        return switchEntry.Value;
    }
}
