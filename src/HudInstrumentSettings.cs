/*
 * Reads every HUD instrument's saved preferences into one immutable settings object and carries
 * values from older layouts into their new keys. Read walks the instrument catalog once, taking
 * each definition's own preference category. Local functions inside the loop capture that
 * category, so each entry is created and read in the category of the current instrument. The old
 * flight path values are read before the loop and seed the Velocity entries during it. Their keys
 * are deleted after the loop, and the flight path and velocity toggles are then worked out from
 * their sub-switches. The flight data the display needs builds up as a flags union, and
 * ReadPlacement converts the speed offset once when a legacy main offset is supplied.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace RumbleFlightTrainer
{
    /// <summary>
    /// Snapshot of all HUD instrument settings. The constructor is private, so Read is the only way
    /// to build one, and nothing changes after construction.
    /// </summary>
    internal sealed class HudInstrumentSettings
    {
        /// <summary>
        /// Enabled flag and offset per instrument definition. Read fills it with Dictionary.Add,
        /// which throws on a repeated key, so each definition must appear only once in the catalog
        /// and must not also be added after the loop.
        /// </summary>
        private readonly Dictionary<HudInstrumentDefinition, HudInstrumentOptions> options;

        /// <summary>
        /// Stores the already-read values as they are. No checks or defaults are applied here.
        /// </summary>
        private HudInstrumentSettings(Dictionary<HudInstrumentDefinition, HudInstrumentOptions> options,
            HudInstrumentInputs requiredInputs, SpeedTapeStyle speedTape, ClimbRateStyle climbRate,
            XzLocationStyle xzLocation, HeadingTapeStyle heading, FlightPathStyle flightPath, HeldStructureStyle held,
            VelocityReticleStyle velocity,
            AltitudeTapeStyle altitude,
            HorizonStyle horizon, ElevationMarkerStyle elevation, PitchLadderStyle pitchLadder, BankAngleStyle bankAngle)
        {
            this.options = options;
            this.RequiredInputs = requiredInputs;
            this.SpeedTape = speedTape;
            this.ClimbRate = climbRate;
            this.XzLocation = xzLocation;
            this.Heading = heading;
            this.FlightPath = flightPath;
            this.Held = held;
            this.Velocity = velocity;
            this.Altitude = altitude;
            this.Horizon = horizon;
            this.Elevation = elevation;
            this.PitchLadder = pitchLadder;
            this.BankAngle = bankAngle;
        }

        /// <summary>
        /// Union of the Inputs flags of every instrument that ended up shown, plus the altitude
        /// definition's flags when elevation markers are on.
        /// </summary>
        public HudInstrumentInputs RequiredInputs { get; }
        public SpeedTapeStyle SpeedTape { get; }
        public ClimbRateStyle ClimbRate { get; }
        public XzLocationStyle XzLocation { get; }
        public HeadingTapeStyle Heading { get; }
        public FlightPathStyle FlightPath { get; }
        public HeldStructureStyle Held { get; }
        public VelocityReticleStyle Velocity { get; }
        public HorizonStyle Horizon { get; }
        public AltitudeTapeStyle Altitude { get; }
        public ElevationMarkerStyle Elevation { get; }
        public PitchLadderStyle PitchLadder { get; }
        public BankAngleStyle BankAngle { get; }
        /// <summary>
        /// Uses the dictionary indexer, so a definition that Read did not add throws
        /// KeyNotFoundException instead of returning a default.
        /// </summary>
        public HudInstrumentOptions Get(HudInstrumentDefinition definition) => this.options[definition];

        /// <summary>
        /// Builds the settings and writes migrations back to the preference files as it goes. A
        /// non-null legacyMainOffset turns on the speed-only migrations: legacy colour presets in
        /// Rgb and the offset conversion in ReadPlacement. The logger only receives warnings for
        /// values that cannot be parsed or fall out of range.
        /// </summary>
        public static HudInstrumentSettings Read(TrainerPreferences preferences, MelonLogger.Instance logger,
            Vector3? legacyMainOffset)
        {
            Dictionary<HudInstrumentDefinition, HudInstrumentOptions> toggles = new();
            // Starts empty and only grows through bitwise OR, so an instrument that is off never
            // removes flags another instrument added.
            HudInstrumentInputs inputs = HudInstrumentInputs.None;
            // Starts from the record's defaults rather than default(SpeedTapeStyle), because the
            // speed block fills it in two separate with-expressions and the fields it leaves alone
            // must stay sensible.
            SpeedTapeStyle speedStyle = SpeedTapeStyle.Default;
            ClimbRateStyle climbStyle = default;
            XzLocationStyle locationStyle = default;
            HeadingTapeStyle headingStyle = default;
            FlightPathStyle flightPath = default;
            HeldStructureStyle held = default;
            HorizonStyle horizon = default;
            AltitudeTapeStyle altitudeStyle = default;
            ElevationMarkerStyle elevation = default;
            PitchLadderStyle pitchLadder = default;
            BankAngleStyle bankAngle = default;

            // Settings that moved from the flight path tab to the Velocity tab keep their saved values.
            MelonPreferences_Category oldPath = preferences.Instruments[HudInstrumentCatalog.FlightPath];
            // Every key read from the old flight path category is recorded here so it can be
            // deleted from that category after the loop.
            List<string> movedKeys = new();

            // Registers the key for deletion and returns its saved value, or the fallback when the
            // file has none.
            T MovedKey<T>(string key, T fallback)
            {
                movedKeys.Add(key);
                return TrainerPreferenceEntries.Entry<T>(oldPath, key, fallback, "Moved to the Velocity tab.",
                    true).Value;
            }

            // The old master switch for the flight path tab. When false, the flight path block
            // forces its new switches off and the velocity reticle switches are seeded off. Once
            // the key has been deleted, later loads read its fallback of true, so the forcing only
            // affects the first load after migration.
            bool flightPathEnabled = MovedKey("Enabled", true);
            bool showHeldStructures = MovedKey("ShowHeldStructures", true);
            string velocityColor = MovedKey("LineColor", FlightInstrumentStyle.Color.ToString());
            // The fallback is the metre default times 1000, because these legacy keys were stored
            // in millimetres; a 0.002 m default, for example, becomes 2.
            float velocityLine = MovedKey("LineThicknessMm", FlightInstrumentStyle.LineThickness.Default * 1000f);
            float velocityOutline = MovedKey("LineOutlineThicknessMm", FlightInstrumentStyle.LineOutline.Default * 1000f);
            float velocitySize = MovedKey("SizeMeters", FighterFlightPath.SizeMeters.Default);
            float velocityDistance = MovedKey("DistanceMeters", FighterFlightPath.DistanceMeters.Default);
            bool velocityReticle = MovedKey("ShowReticle", false);

            float heldLine = MovedKey("HeldLineThicknessMm", FlightInstrumentStyle.LineThickness.Default * 1000f);
            float heldOutline = MovedKey("HeldLineOutlineThicknessMm", FlightInstrumentStyle.LineOutline.Default * 1000f);
            float heldSize = MovedKey("HeldSizeMeters", FighterFlightPath.HeldSizeMeters.Default);
            float heldDistance = MovedKey("HeldDistanceMeters", FighterFlightPath.DistanceMeters.Default);
            bool heldReticle = MovedKey("HeldShowReticle", false);

            // The removed switch seeds both projection switches.
            movedKeys.Add("ShowProjections");
            bool oldProjections = TrainerPreferenceEntries.Entry<bool>(oldPath, "ShowProjections", false,
                "Replaced by ShowPlayerProjections and ShowStructureProjections.", true).Value;

            // These locals live outside the loop because the flight path and velocity blocks run
            // inside single iterations, while their style records are built only after the loop.
            // predictionIntervalTicks starts at 1, the lowest value the final clamp allows.
            bool pathPrediction = false, projections = false, structureProjections = false,
                heldPathPrediction = false, predictionInPhysicsHud = false;
            float predictionSeconds = 0, pathThickness = 0, pathOutline = 0, projectionInterval = 0,
                projectionScale = 0, projectionOutlineScale = 0, projectionOpacity = 0, predictionIntervalTicks = 1,
                heldPathSeconds = 0, heldPathThickness = 0, heldPathOutline = 0, heldSeconds = 0;
            HudRgb velColour = default;
            float velThk = 0, velOut = 0, velSize = 0, velDist = 0;
            bool velShow = false, heldShow = false;
            float heldThk = 0, heldOut = 0, heldSz = 0, heldDist = 0;

            // One iteration per definition. The local functions below are declared again on each
            // pass, so they always use this pass's category, definition, isSpeed flag and
            // removedLegacyEntry.
            foreach (HudInstrumentDefinition definition in HudInstrumentCatalog.Definitions)
            {
                MelonPreferences_Category category = preferences.Instruments[definition];
                // Pitch ladder and bank angle are read entirely by PitchBankSettings, which also
                // takes the legacy pitch-bank category. They skip the rest of the loop, including
                // ReadPlacement. The ladder's offset is stored as zero, while bank angle keeps the
                // offset its own settings carry.
                if (definition == HudInstrumentCatalog.PitchLadder)
                {
                    pitchLadder = PitchBankSettings.ReadLadder(category, preferences.LegacyPitchBank, logger);
                    toggles.Add(definition, new HudInstrumentOptions(pitchLadder.Enabled, Vector3.Zero));
                    continue;
                }

                if (definition == HudInstrumentCatalog.BankAngle)
                {
                    bankAngle = PitchBankSettings.ReadBank(category, preferences.LegacyPitchBank, logger);
                    toggles.Add(definition,
                        new HudInstrumentOptions(bankAngle.Enabled, bankAngle.OffsetMeters));
                    continue;
                }

                // Set when a legacy entry is deleted from this category, either a colour preset or
                // HeldInPhysicsHud, so the category is saved once at the end of this iteration.
                bool removedLegacyEntry = false;
                bool isSpeed = definition == HudInstrumentCatalog.Speed;

                // initial is the value a newly created entry starts with, which may be a migrated
                // seed. DefaultValue is then set to baked, so the entry's default is the built-in
                // one and not the migrated value.
                bool Switch(string key, bool initial, bool baked, string description)
                {
                    MelonPreferences_Entry<bool> entry = TrainerPreferenceEntries.Entry<bool>(category, key, initial,
                        description);
                    entry.DefaultValue = baked;
                    return entry.Value;
                }

                // Writes false to both Value and EditedValue so the stored value and the edit
                // buffer agree. GetEntry is only called right after Switch has created the same
                // key, which is why the entry is assumed to exist.
                bool SwitchOff(string key)
                {
                    MelonPreferences_Entry<bool> entry = category.GetEntry<bool>(key);
                    entry.Value = entry.EditedValue = false;
                    return false;
                }

                // Reads a #RRGGBB colour whose default is always FlightInstrumentStyle.Color. The
                // optional initial value only seeds a new entry, which lets the heading compass
                // and velocity colours inherit legacy values.
                HudRgb Rgb(string key, string description, string? initial = null)
                {
                    HudRgb fallback = FlightInstrumentStyle.Color;
                    MelonPreferences_Entry<string> entry = TrainerPreferenceEntries.Entry<string>(category, key,
                        initial ?? fallback.ToString(), description);
                    entry.DefaultValue = fallback.ToString();
                    // The speed-only preset migration runs when a legacy main offset is supplied.
                    // A stored preset that FromLegacyPreset converts overwrites the colour, and
                    // the preset key is deleted in every case.
                    if (isSpeed && legacyMainOffset.HasValue)
                    {
                        string presetKey = key + "Preset";
                        // Created only so that whatever the file holds under the preset key can be
                        // read before the key is deleted.
                        MelonPreferences_Entry<string> preset = category.CreateEntry(presetKey, string.Empty, null,
                            null, true, true);
                        if (HudRgb.FromLegacyPreset(preset.Value) is { } value)
                            entry.Value = entry.EditedValue = value.ToString();
                        // The delete result is ORed in, so a save happens only if at least one
                        // removal reported true.
                        removedLegacyEntry |= category.DeleteEntry(presetKey);
                    }

                    // A string that does not parse is left as stored. A warning is logged and the
                    // fallback colour is used for this session only.
                    if (HudRgb.TryParse(entry.Value, out HudRgb colour))
                        return colour;

                    logger.Warning($"[{definition.PreferenceSection}] {key} expects #RRGGBB. Using {fallback}.");
                    return fallback;
                }

                // Reads a slider value with one decimal unless told otherwise. The
                // LineMarkMeasurement helper below multiplies the metre setting's default, minimum
                // and maximum by 1000, reads key + "Mm" with two decimals, and divides the result
                // by 1000 so callers get metres. For example, a stored 2.5 comes back as 0.0025.
                // It passes the older key + "Meters" name to ReadSlider only when no initial value
                // is given, and always passes a factor of 1000.
                float Measurement(string key, HudFloatSetting setting, string description, int sliderDecimals = 1,
                    float? initial = null)
                    => TrainerPreferenceEntries.ReadSlider(category, key, setting, sliderDecimals, description,
                        logger, initialValue: initial);

                // A length stored in mm, shown and entered in mm like the other lines.
                float LineMarkMeasurement(string key, HudFloatSetting metres, string description,
                    float? initial = null)
                    => TrainerPreferenceEntries.ReadSlider(category, key + "Mm",
                        new HudFloatSetting(metres.Default * 1000, metres.Minimum * 1000, metres.Maximum * 1000),
                        2, description, logger, !initial.HasValue ? key + "Meters" : null, 1000,
                        initial) / 1000;

                // Merges the old HeldInPhysicsHud switch into InPhysicsHud. The old key is created
                // hidden so a saved value is loaded; that value seeds the new entry, and true is used
                // when there is none. The default is fixed at true, and the old key is deleted and
                // the category flagged for saving.
                bool ReadPredictionInPhysicsHud()
                {
                    MelonPreferences_Entry<bool>? heldEntry = category.CreateEntry("HeldInPhysicsHud", true, null, null, true, true);
                    MelonPreferences_Entry<bool> entry = TrainerPreferenceEntries.Entry<bool>(category,
                        "InPhysicsHud", heldEntry?.Value ?? true,
                        "Draw the predicted paths and projections in the scaled physics HUD around your capsule " +
                        "instead of in the world.");
                    entry.DefaultValue = true;
                    bool value = entry.Value;
                    if (heldEntry != null)
                        removedLegacyEntry |= category.DeleteEntry("HeldInPhysicsHud");
                    return value;
                }

                bool isFlightPath = definition == HudInstrumentCatalog.FlightPath;
                bool isVelocity = definition == HudInstrumentCatalog.Velocity;
                // After the pitch and bank branches, this means every instrument other than flight
                // path and velocity. Those two get no Enabled entry here; their enabled state is
                // worked out after the loop.
                bool isMainInstrument = !isFlightPath && !isVelocity;
                bool enabled = !isMainInstrument || Switch("Enabled", false, false,
                    "Show this instrument when the flight HUD is on.");

                bool isClimbRate = definition == HudInstrumentCatalog.ClimbRate;
                // The && short-circuit means the ShowCaption and ShowUnits entries are only
                // created in the climb rate category. Every other category gets false without
                // touching its file.
                bool climbCaption = isClimbRate && TrainerPreferenceEntries.Entry<bool>(category, "ShowCaption", true,
                    "Show the Climb/Sink caption above the value.").Value;
                bool climbUnits = isClimbRate && TrainerPreferenceEntries.Entry<bool>(category, "ShowUnits", true,
                    "Show m/s beside the value.").Value;

                bool isXzLocation = definition == HudInstrumentCatalog.XzLocation;
                bool isHeading = definition == HudInstrumentCatalog.Heading;
                if (isSpeed)
                {
                    // Only the three display switches are set here. Colours, line widths and fonts
                    // are added in the second with-expression after placement has been read.
                    speedStyle = speedStyle with
                    {
                        ShowBox = TrainerPreferenceEntries.Entry<bool>(category, "ShowBox", true,
                            "Draw the box around the current speed and units.").Value,
                        ShowScale = TrainerPreferenceEntries.Entry<bool>(category, "ShowScale", true,
                            "Show the scrolling ticks and scale labels.").Value,
                        ShowScaleLine = TrainerPreferenceEntries.Entry<bool>(category, "ShowScaleLine", true,
                            "Show the vertical line when the scale is visible.").Value
                    };
                }

                bool isAltitude = definition == HudInstrumentCatalog.Altitude;
                // Read before placement and then passed to AltitudeSettings.ReadStyle further
                // down. Other instruments get default switches that are never used.
                AltitudeSwitches altitudeSwitches = isAltitude
                    ? AltitudeSettings.ReadSwitches(category)
                    : default;
                // Only definitions with a panel anchor have stored offsets. Offsets are added to
                // the toggles only for the main instruments on the next line.
                Vector3 offset = definition.PanelAnchor.HasValue ? ReadPlacement(category, definition, legacyMainOffset) : Vector3.Zero;
                if (isMainInstrument)
                    toggles.Add(definition, new HudInstrumentOptions(enabled, offset));
                if (isSpeed)
                {
                    speedStyle = speedStyle with
                    {
                        LineColor = Rgb("LineColor", "Color of the tape lines as #RRGGBB."),
                        LineThicknessMeters = LineMarkMeasurement("LineThickness", FlightInstrumentStyle.LineThickness,
                            "Colored stroke width in mm."),
                        LineOutlineThicknessMeters = LineMarkMeasurement("LineOutlineThickness",
                            FlightInstrumentStyle.LineOutline,
                            "Black outline on each side of a stroke in mm. Zero hides it."),
                        LengthMeters = TrainerPreferenceEntries.ReadStepper(category, "LengthMeters",
                            FighterSpeedTape.Length, "Physical height of the scrolling scale in metres.", logger),
                        TextColor = Rgb("TextColor", "Color of speed, units and tick labels as #RRGGBB."),
                        ValueFontSize = Measurement("ValueFontSize", FlightInstrumentStyle.ValueFont,
                            "Font size of the current speed."),
                        UnitFontSize = Measurement("UnitFontSize", FlightInstrumentStyle.UnitFont, "Font size of m/s."),
                        TickFontSize = Measurement("TickFontSize", FlightInstrumentStyle.TickFont,
                            "Font size of the numbers beside the scale ticks."),
                        TextOutlineWidth = Measurement("TextOutlineWidth", FlightInstrumentStyle.TextOutline,
                            "Black outline for all speed labels. Zero hides it.", 2)
                    };
                }

                // Altitude colours and sizes come from AltitudeSettings, using the switches read
                // earlier in this iteration.
                if (isAltitude)
                    altitudeStyle =
                        AltitudeSettings.ReadStyle(category, altitudeSwitches, logger);

                // Caption and units come from the switches read before placement. Colour, font
                // sizes and outline width come from this category.
                if (isClimbRate)
                    climbStyle = new ClimbRateStyle(
                        Rgb("TextColor", "Color of the climb/sink readout as #RRGGBB."),
                        Measurement("ValueFontSize", FlightInstrumentStyle.ValueFont,
                            "Font size of the vertical speed."),
                        Measurement("UnitFontSize", FlightInstrumentStyle.UnitFont,
                            "Font size of the caption and units."),
                        Measurement("TextOutlineWidth", FlightInstrumentStyle.TextOutline,
                            "Black text outline. Zero hides it.", 2),
                        climbCaption, climbUnits);

                if (isXzLocation)
                    locationStyle = new XzLocationStyle(
                        Rgb("TextColor", "Color of the X/Z coordinates as #RRGGBB."),
                        Measurement("ValueFontSize", FlightInstrumentStyle.ValueFont,
                            "Font size of the X/Z coordinates."),
                        Measurement("TextOutlineWidth", FlightInstrumentStyle.TextOutline,
                            "Black text outline. Zero hides it.", 2));

                if (isHeading)
                {
                    // The category of the removed compass labels instrument. Its values only seed
                    // new heading entries through Legacy.
                    MelonPreferences_Category legacy =
                        preferences.Category("RumbleFlightTrainer_Instrument_compassLabels", "Compass labels", true);
                    T Legacy<T>(string key, T fallback) =>
                        TrainerPreferenceEntries.Entry<T>(legacy, key, fallback, "", true).Value;
                    // New ShowCompassLabels entries start with the old compass instrument's
                    // Enabled value, while the built-in default stays false.
                    bool showCompassLabels = Switch("ShowCompassLabels", Legacy("Enabled", false), false,
                        "Show compass directions with the tape or the nearest direction when the tape is off.");
                    // The heading tape keeps its vertical and forward offsets in its own style
                    // record, read through ReadOffset.
                    float verticalOffset = TrainerPreferenceEntries.ReadOffset(category, "OffsetY", 0,
                        "Move up or down in metres.");
                    float forwardOffset = TrainerPreferenceEntries.ReadOffset(category, "OffsetZ", 0,
                        "Move farther from or closer to the headset in metres.");
                    float scaleLength = TrainerPreferenceEntries.ReadStepper(category, "WidthMeters",
                        FighterHeading.WidthMeters, "Physical width of the scrolling scale in metres.", logger);
                    // The previous angular width carries over unless it was the old default of 60.
                    float legacyDegrees = TrainerPreferenceEntries.Entry<float>(category, "WidthDegrees", 60,
                        "Previous angular width.", true).Value;
                    // Example: a saved WidthDegrees of 90 seeds AngularSpanDegrees with 90. A
                    // saved 60, or no saved value at all (the fallback is 60), seeds 0. The slider
                    // uses zero decimals.
                    float widthDegrees = TrainerPreferenceEntries.ReadSlider(category, "AngularSpanDegrees",
                        FighterHeading.AngularSpanDegrees, 0,
                        "Total bearing span in degrees. Zero derives it from width and depth.", logger,
                        initialValue: legacyDegrees == 60 ? 0 : legacyDegrees);

                    // Tick colour and the two stroke widths use the same LineColor and millimetre
                    // keys as the speed tape.
                    HudRgb ticksColour = Rgb("LineColor", "Color of heading ticks and index as #RRGGBB.");
                    float tickThickness = LineMarkMeasurement("LineThickness", FlightInstrumentStyle.LineThickness,
                        "Colored stroke width in mm.");
                    float tickOutline = LineMarkMeasurement("LineOutlineThickness", FlightInstrumentStyle.LineOutline,
                        "Black outline on each side of a stroke in mm. Zero hides it.");
                    HeadingTextStyle degreeText = new(
                        Rgb("TextColor", "Color of the degree labels as #RRGGBB."),
                        Measurement("ValueFontSize", FlightInstrumentStyle.ValueFont,
                            "Font size of the current heading."),
                        Measurement("TextOutlineWidth", FlightInstrumentStyle.TextOutline,
                            "Black degree label outline. Zero hides it.", 2));
                    float tickLabelSize = Measurement("TickFontSize", FlightInstrumentStyle.TickFont,
                        "Font size of the degree scale labels.");
                    // Each compass text value starts from the matching old compass labels entry:
                    // colour from TextColor, size from ValueFontSize, and outline from
                    // TextOutlineWidth.
                    HeadingTextStyle compassText = new(
                        Rgb("CompassTextColor", "Color of the compass directions as #RRGGBB.",
                            Legacy("TextColor", FlightInstrumentStyle.Color.ToString())),
                        TrainerPreferenceEntries.ReadSlider(category, "CompassFontSize",
                            FlightInstrumentStyle.TickFont, 1, "Font size of the compass directions.", logger,
                            initialValue: Legacy("ValueFontSize", FlightInstrumentStyle.TickFont.Default)),
                        TrainerPreferenceEntries.ReadSlider(category, "CompassTextOutlineWidth",
                            FlightInstrumentStyle.TextOutline, 2,
                            "Black compass text outline. Zero hides it.", logger,
                            initialValue: Legacy("TextOutlineWidth", FlightInstrumentStyle.TextOutline.Default)));
                    headingStyle = new HeadingTapeStyle(degreeText, tickLabelSize, ticksColour, tickThickness,
                        tickOutline, showCompassLabels, compassText, verticalOffset, forwardOffset,
                        scaleLength, widthDegrees);
                }

                // The horizon reads its whole style from its own category.
                if (definition == HudInstrumentCatalog.Horizon)
                    horizon = HorizonStyle.Read(category, logger);

                if (isFlightPath)
                {
                    // Each flight path switch is read first and then overwritten with false when
                    // the old master switch was off. Because SwitchOff writes the stored entry,
                    // the off state stays in the file.
                    pathPrediction = Switch("ShowPredictedPath", false, false,
                        "Draw a line along your predicted path, assuming gravity and your current velocity.");
                    if (!flightPathEnabled)
                        pathPrediction = SwitchOff("ShowPredictedPath");

                    predictionSeconds = Measurement("PredictedPathSeconds", FighterFlightPath.PathSeconds,
                        "Seconds of motion the predicted path covers.");

                    pathThickness = LineMarkMeasurement("PathLineThickness", FighterFlightPath.PathThickness,
                        "Stroke width of the predicted path in mm.");
                    pathOutline = LineMarkMeasurement("PathLineOutlineThickness", FighterFlightPath.PathOutline,
                        "Black outline on each side of the predicted path in mm. Zero hides it.");

                    // Player projections are seeded only when the old projections switch and the
                    // path prediction were both on. Structure projections are seeded from the old
                    // switch alone.
                    projections = Switch("ShowPlayerProjections", oldProjections && pathPrediction, false,
                        "Draw wireframe copies of your capsule along your predicted path. They appear in the " +
                        "physics HUD only (in the world they would block the view).");
                    if (!flightPathEnabled)
                        projections = SwitchOff("ShowPlayerProjections");

                    structureProjections = Switch("ShowStructureProjections", oldProjections, false,
                        "Draw wireframe copies of each held, flicked or coasting structure along its " +
                        "predicted path. A small cross marks where a structure touches you.");
                    if (!flightPathEnabled)
                        structureProjections = SwitchOff("ShowStructureProjections");

                    projectionInterval = Measurement("ProjectionIntervalSeconds", FighterFlightPath.ProjectionInterval,
                        "Seconds between projected copies.", 2);
                    projectionScale = Measurement("ProjectionLineScale", FighterFlightPath.ProjectionLineScale,
                        "Multiplier on the predicted-path stroke width for projection lines drawn in the world. " +
                        "The physics HUD ignores it.");
                    projectionOutlineScale = Measurement("ProjectionOutlineScale", FighterFlightPath.ProjectionOutlineScale,
                        "Multiplier on the predicted-path outline width for projection lines drawn in the world.");
                    projectionOpacity = Measurement("ProjectionOpacity", FighterFlightPath.ProjectionOpacity,
                        "Opacity of the wireframe projections, outline included. 1 is solid.", 2);
                    // Read with zero decimals, then rounded and clamped to 1..5 when
                    // FlightPathStyle is built. For example, 2.6 gives 3, 7 gives 5, and 0 gives
                    // 1.
                    predictionIntervalTicks = Measurement("PredictionIntervalTicks", FighterFlightPath.PredictionTicks,
                        "Physics ticks between runs of the path and projection prediction (1 to 5). 1 runs it " +
                        "every tick. Higher values save time; the paths keep following you but change shape " +
                        "less often.", 0);

                    heldPathPrediction = Switch("HeldShowPredictedPath", false, false,
                        "Draw a line along each held structure's predicted path.");
                    // Held paths are also forced off when the old ShowHeldStructures switch was
                    // off.
                    if (!flightPathEnabled || !showHeldStructures) heldPathPrediction = SwitchOff("HeldShowPredictedPath");
                    heldPathSeconds = Measurement("HeldPredictedPathSeconds", FighterFlightPath.PathSeconds,
                        "Seconds of motion each held structure's predicted path covers.");
                    heldPathThickness = LineMarkMeasurement("HeldPathLineThickness", FighterFlightPath.PathThickness,
                        "Stroke width of held-structure predicted paths in mm.");
                    heldPathOutline = LineMarkMeasurement("HeldPathLineOutlineThickness", FighterFlightPath.PathOutline,
                        "Black outline on each side of a held-structure path in mm. Zero hides it.");
                    heldSeconds = Measurement("HeldStructureSeconds", FighterFlightPath.HeldSeconds,
                        "Seconds a structure stays after the hold or flick ends, for its path, its velocity " +
                        "circle and its outline in the physics HUD. Zero hides it at once.");
                    // InPhysicsHud is read only in the flight path category, and it applies to the
                    // held-structure style.
                    predictionInPhysicsHud = ReadPredictionInPhysicsHud();
                }

                if (isVelocity)
                {
                    // Every velocity entry is seeded from the value read out of the old flight
                    // path category, so the first load after the move keeps the user's settings.
                    // Later loads use the entries stored here.
                    velColour = Rgb("LineColor", "Color of the velocity reticle as #RRGGBB.", velocityColor);
                    velThk = LineMarkMeasurement("LineThickness", FlightInstrumentStyle.LineThickness,
                        "Colored stroke width in mm.", velocityLine);
                    velOut = LineMarkMeasurement("LineOutlineThickness", FlightInstrumentStyle.LineOutline,
                        "Black outline on each side of a stroke in mm. Zero hides it.", velocityOutline);
                    velSize = Measurement("SizeMeters", FighterFlightPath.SizeMeters,
                        "Radius of the reticle's circle in metres, measured at 1 m. The reticle keeps this " +
                        "apparent size at any distance.", 3, velocitySize);
                    velDist = Measurement("DistanceMeters", FighterFlightPath.DistanceMeters,
                        "Distance from your body to the reticle in metres.", 1, velocityDistance);
                    // The reticle starts on only if it was on before and the old master switch was
                    // on.
                    velShow = Switch("ShowReticle", velocityReticle && flightPathEnabled, false,
                        "Draw the circle-and-wings reticle on your velocity.");
                    heldThk = LineMarkMeasurement("HeldLineThickness", FlightInstrumentStyle.LineThickness,
                        "Stroke width of held-structure circles in mm.", heldLine);
                    heldOut = LineMarkMeasurement("HeldLineOutlineThickness", FlightInstrumentStyle.LineOutline,
                        "Black outline on each side of a held-structure circle in mm. Zero hides it.", heldOutline);
                    heldSz = Measurement("HeldSizeMeters", FighterFlightPath.HeldSizeMeters,
                        "Radius of held-structure circles in metres, measured at 1 m.", 3, heldSize);
                    heldDist = Measurement("HeldDistanceMeters", FighterFlightPath.DistanceMeters,
                        "Distance from a held structure to its circle in metres.", 1, heldDistance);
                    // The held reticle also needs the old ShowHeldStructures switch to have been
                    // on.
                    heldShow = Switch("HeldShowReticle", heldReticle && flightPathEnabled && showHeldStructures, false,
                        "Draw a circle on each held structure's velocity. It always draws in the world, " +
                        "never in the physics HUD.");
                }

                // Elevation markers are read from the altitude category. They add the altitude
                // definition's inputs even when the altitude tape itself is disabled.
                if (isAltitude)
                {
                    elevation = ElevationMarkerSettings.Read(category, logger);
                    if (elevation.Show)
                        inputs |= definition.Inputs;
                }

                // A main instrument adds its data needs only when its Enabled switch is on.
                if (isMainInstrument && enabled)
                    inputs |= definition.Inputs;

                // Saved per category, and only when a legacy entry was removed from it.
                if (removedLegacyEntry)
                    category.SaveToFile(false);
            }

            // Any key recorded in movedKeys is deleted from the old flight path category. The file
            // is written only if at least one delete reported a removal.
            bool movedKeyRemoved = false;
            foreach (string key in movedKeys)
                movedKeyRemoved |= oldPath.DeleteEntry(key);
            if (movedKeyRemoved)
                oldPath.SaveToFile(false);

            // Flight path counts as shown if any of its four drawing switches is on. For example,
            // only ShowStructureProjections on still gives true and requests the FlightPath
            // inputs. Velocity works the same way with its two reticle switches.
            bool flightPathOn = pathPrediction || heldPathPrediction || projections || structureProjections;
            bool velocityOn = velShow || heldShow;
            toggles.Add(HudInstrumentCatalog.FlightPath, new HudInstrumentOptions(flightPathOn, Vector3.Zero));
            toggles.Add(HudInstrumentCatalog.Velocity, new HudInstrumentOptions(velocityOn, Vector3.Zero));
            if (flightPathOn) inputs |= HudInstrumentCatalog.FlightPath.Inputs;
            if (velocityOn) inputs |= HudInstrumentCatalog.Velocity.Inputs;

            flightPath = new FlightPathStyle(pathPrediction, predictionSeconds, pathThickness, pathOutline,
                projections, structureProjections, projectionInterval, projectionScale,
                projectionOutlineScale, projectionOpacity, Math.Clamp((int)MathF.Round(predictionIntervalTicks), 1, 5));
            held = new HeldStructureStyle(heldPathPrediction, heldPathSeconds,
                heldPathThickness, heldPathOutline, heldSeconds, predictionInPhysicsHud);
            VelocityReticleStyle velocity = new(velColour, velThk, velOut,
                velSize, velDist, velShow, heldThk, heldOut, heldSz, heldDist, heldShow);
            return new HudInstrumentSettings(toggles, inputs, speedStyle, climbStyle, locationStyle, headingStyle, flightPath,
                held, velocity, altitudeStyle, horizon, elevation, pitchLadder, bankAngle);
        }

        /// <summary>
        /// Returns the instrument's right, up and forward offset in metres. Any non-finite stored
        /// value becomes 0.
        /// </summary>
        private static Vector3 ReadPlacement(MelonPreferences_Category category,
            HudInstrumentDefinition definition, Vector3? legacyMainOffset)
        {
            float FiniteOffset(float value)
            {
                return float.IsFinite(value) ? value : 0;
            }

            // The marker entry exists only for the speed tape when a legacy main offset is given.
            // The conversion runs only while the marker is false.
            MelonPreferences_Entry<bool>? migrationMarker = definition == HudInstrumentCatalog.Speed &&
                legacyMainOffset.HasValue
                ? TrainerPreferenceEntries.Entry<bool>(category, "UsesDefaultHudOrigin", false,
                    "Speed position converted to the default HUD origin.", true)
                : null;
            bool needsMigration = migrationMarker is { Value: false };

            // During migration, X and Y are created with a NaN default, so NaN means the file had
            // no saved value for that axis.
            float defaultOffset = needsMigration ? float.NaN : 0;
            MelonPreferences_Entry<float> xEntry = TrainerPreferenceEntries.Entry<float>(category, "OffsetX",
                defaultOffset, "Move right from this instrument's default position, in metres.");
            MelonPreferences_Entry<float> yEntry = TrainerPreferenceEntries.Entry<float>(category, "OffsetY",
                defaultOffset, "Move up from this instrument's default position, in metres.");
            MelonPreferences_Entry<float> zEntry = TrainerPreferenceEntries.Entry<float>(category, "OffsetZ", 0f,
                "Move farther from the headset, in metres.");

            if (needsMigration)
            {
                // With neither axis saved the offset is zero. Otherwise the saved pair is
                // converted relative to the legacy main offset. The converted X, Y and Z replace
                // the stored values, and the defaults return to 0.
                Vector3 converted = float.IsNaN(xEntry.Value) && float.IsNaN(yEntry.Value)
                    ? Vector3.Zero
                    : FighterSpeedTape.ConvertLegacyOffset(xEntry.Value, yEntry.Value, legacyMainOffset!.Value);
                xEntry.DefaultValue = yEntry.DefaultValue = 0;
                xEntry.Value = xEntry.EditedValue = converted.X;
                yEntry.Value = yEntry.EditedValue = converted.Y;
                zEntry.Value = zEntry.EditedValue = converted.Z;
                // Setting the marker true makes the conversion run once, so later loads read the
                // converted offsets unchanged.
                migrationMarker!.Value = migrationMarker.EditedValue = true;
            }

            return new Vector3(FiniteOffset(xEntry.Value), FiniteOffset(yEntry.Value), FiniteOffset(zEntry.Value));
        }

        /// <summary>
        /// Same pattern as the Switch helper inside Read, for any category. The first-time value
        /// comes from initial and the entry's default is set to baked.
        /// </summary>
        internal static bool ReadSwitch(MelonPreferences_Category owner, string key, bool initial, bool baked,
            string description)
        {
            MelonPreferences_Entry<bool> entry = TrainerPreferenceEntries.Entry<bool>(owner, key, initial,
                description, false);
            entry.DefaultValue = baked;
            return entry.Value;
        }
    }
}
