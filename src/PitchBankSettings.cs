/*
 * Reads the pitch ladder and bank scale settings from MelonPreferences categories into
 * PitchLadderStyle and BankAngleStyle values, moving each matching old key out of a legacy
 * category along the way. For each setting, Legacy.Take first drains the old key, a helper then
 * uses that value to seed the new entry, and the stored value is read back with range or parse
 * fallbacks. Legacy records whether any old key was deleted and writes the legacy category once at
 * the end of each Read method, so every drain must happen before legacy.Save.
 */
using System;
using System.Numerics;
using MelonLoader;

namespace RumbleFlightTrainer;

// Legacy PitchBank keys are consumed once and deleted.
internal static class PitchBankSettings
{
    public const string LegacySection = "RumbleFlightTrainer_Instrument_pitchBank";

    /// <summary>
    /// Wraps the legacy category; with a null category every read returns its fallback and Changed
    /// stays false, so Save never calls into the null category.
    /// </summary>
    private sealed class Legacy
    {
        private readonly MelonPreferences_Category category;
        public bool Changed { get; private set; }

        public Legacy(MelonPreferences_Category category) => this.category = category;

        public T Take<T>(string oldKey, T fallback)
        {
            if (category == null) return fallback;
            // A missing key is created with the fallback so entry.Value yields it, and is then
            // deleted like any other, e.g. Take("X", 5f) on an absent key returns 5.
            var entry = category.GetEntry<T>(oldKey) ?? category.CreateEntry(oldKey, fallback, null, null, true, true);
            var saved = entry.Value;
            // Changed only records deletions that DeleteEntry reports; |= keeps it true once any
            // key in the same pass was removed.
            Changed |= category.DeleteEntry(oldKey);
            return saved;
        }

        /// <summary>
        /// Reads the key as a float only so that it gets deleted; the value is discarded.
        /// </summary>
        public void Drop(string oldKey) => Take(oldKey, 0f);
        public void Save() { if (Changed) category.SaveToFile(false); }
    }

    public static PitchLadderStyle ReadLadder(
        MelonPreferences_Category category,
        MelonPreferences_Category legacyCategory,
        MelonLogger.Instance logger)
    {
        var legacy = new Legacy(legacyCategory);
        // Each legacy.Take runs as an argument, so the old key is gone before the new entry is
        // read; the last argument makes the ladder off by default.
        var enabled = Switch(category, "Enabled",
            legacy.Take("PitchLadderEnabled", false),
            "Show the pitch ladder while you touch a structure: the rungs nearest the pitch of the face you stand on and a marker at its pitch and bank, in your direction of travel.",
            false);
        // CreateDropdown may give null, in which case the Orientation entry is created without a
        // validator.
        var dropdown = TrainerSettingsMenu.CreateDropdown(
            new[] { (nameof(SlipBallFaceOrientation.Travel), "Travel"), (nameof(SlipBallFaceOrientation.View), "View") },
            logger);
        // Drained even when Orientation already exists, in which case the stored new value wins
        // and the legacy one is dropped.
        var orientation = legacy.Take("PitchLadderOrientation", nameof(SlipBallFaceOrientation.Travel));
        var orientationEntry = category.GetEntry<string>("Orientation")
            ?? category.CreateEntry("Orientation", orientation,
                "Orientation",
                "Travel centers the ladder on your direction of travel along the face; View centers it on where you face.",
                validator: dropdown?.Validator);
        // Set after creation so that a migrated legacy value seeds the entry while Travel stays
        // its default.
        orientationEntry.DefaultValue = nameof(SlipBallFaceOrientation.Travel);
        // Parsing ignores case and any unknown text falls back to Travel, e.g. "view" gives View
        // and "up" gives Travel.
        var faceOrientation = Enum.TryParse(orientationEntry.Value, true, out SlipBallFaceOrientation parsed)
            ? parsed
            : SlipBallFaceOrientation.Travel;
        // ReadSlider returns a float; MathF.Round rounds halves to even, so a stored 2.5 becomes 2
        // rungs.
        var visibleRungs = (int)MathF.Round(TrainerPreferenceEntries.ReadSlider(category, "VisibleRungs",
            PitchLadderGeometry.VisibleRungs, 0,
            "How many rungs to show: those nearest the face's pitch, counting the horizon as one. Zero shows the full ladder.",
            logger, initialValue: legacy.Take("PitchLadderVisibleRungs", PitchLadderGeometry.VisibleRungs.Default)));
        var distance = TrainerPreferenceEntries.ReadSlider(category, "DistanceMeters", FighterHorizon.DistanceMeters, 1,
            "Distance of the ladder from the headset in metres. Its strokes scale with distance so they look the same.",
            logger, initialValue: legacy.Take("PitchLadderDistanceMeters", FighterHorizon.DistanceMeters.Default));
        // Retired: one read drains the old key.
        legacy.Drop("PitchLadderRungSpacingDegrees");
        var ladderWidth = TrainerPreferenceEntries.ReadSlider(category, "RungWidthDegrees", PitchLadderGeometry.WidthDegrees, 0,
            "Width of each rung in degrees. In View mode the marker stays within this width.",
            logger, initialValue: legacy.Take("PitchLadderRungWidthDegrees", PitchLadderGeometry.WidthDegrees.Default));
        var markerSize = TrainerPreferenceEntries.ReadSlider(category, "MarkerSizeDegrees", PitchLadderGeometry.MarkerSizeDegrees, 1,
            "Half width of the face marker's wings in degrees.",
            logger, initialValue: legacy.Take("PitchLadderMarkerSizeDegrees", PitchLadderGeometry.MarkerSizeDegrees.Default));
        var showLabels = Switch(category, "ShowLabels", legacy.Take("PitchLadderShowLabels", true),
            "Show the rung angles beside the rungs.");
        var color = Color(category, "LineColor",
            legacy.Take("PitchLadderLineColor", FlightInstrumentStyle.Color.ToString()),
            "Color of the ladder rungs and labels as #RRGGBB.", logger);
        // Legacy stroke widths use NaN to mark an absent value, and Millimetres turns it into no
        // legacy value.
        var thickness = Millimetres(category, "LineThicknessMm", FlightInstrumentStyle.LineThickness,
            "Rung stroke width in mm, as it would look at 0.84 m.", logger,
            legacy.Take("PitchLadderLineThicknessMm", float.NaN));
        var outline = Millimetres(category, "LineOutlineThicknessMm", FlightInstrumentStyle.LineOutline,
            "Black outline on each side of the rungs in mm, as it would look at 0.84 m. Zero hides it.", logger,
            legacy.Take("PitchLadderLineOutlineThicknessMm", float.NaN));
        var fontSize = TrainerPreferenceEntries.ReadSlider(category, "LabelFontSize", FlightInstrumentStyle.TickFont, 1,
            "Font size of the rung labels, as it would look at 0.84 m.",
            logger, initialValue: legacy.Take("PitchLadderLabelFontSize", FlightInstrumentStyle.TickFont.Default));
        var textOutline = TrainerPreferenceEntries.ReadSlider(category, "TextOutlineWidth", FlightInstrumentStyle.TextOutline, 2,
            "Black outline of the rung labels. Zero hides it.",
            logger, initialValue: legacy.Take("PitchLadderTextOutlineWidth", FlightInstrumentStyle.TextOutline.Default));
        // A single save after all drains writes every deletion at once, and only when some key was
        // removed.
        legacy.Save();
        return new PitchLadderStyle(enabled, distance, ladderWidth, markerSize, showLabels,
            color, thickness, outline, fontSize, textOutline, faceOrientation, visibleRungs);
    }

    public static BankAngleStyle ReadBank(
        MelonPreferences_Category category,
        MelonPreferences_Category legacyCategory,
        MelonLogger.Instance logger)
    {
        var legacy = new Legacy(legacyCategory);
        // Bank settings follow the same drain-then-seed order as the ladder, with the scale off by
        // default.
        var enabled = Switch(category, "Enabled", legacy.Take("BankAngleEnabled", false),
            "Show the bank scale below the HUD center while you touch a structure: an arc with a pointer at the bank of the face you stand on. Right side low points right.",
            false);
        // Arguments run left to right, so each old offset key is drained just before its new entry
        // is read; X is right, Y up and Z away.
        var offset = new Vector3(
            Offset(category, "OffsetX", legacy.Take("BankAngleOffsetX", 0f), "Move the bank scale right by this many metres. Use a negative value to move left."),
            Offset(category, "OffsetY", legacy.Take("BankAngleOffsetY", 0f), "Move the bank scale up by this many metres. Use a negative value to move down."),
            Offset(category, "OffsetZ", legacy.Take("BankAngleOffsetZ", 0f), "Move the bank scale farther away by this many metres. Use a negative value to move closer."));
        var radius = TrainerPreferenceEntries.ReadSlider(category, "RadiusMeters", BankScaleGeometry.RadiusMeters, 2,
            "Radius of the bank arc in metres.", logger,
            initialValue: legacy.Take("BankAngleRadiusMeters", BankScaleGeometry.RadiusMeters.Default));
        var color = Color(category, "LineColor", legacy.Take("BankAngleLineColor", FlightInstrumentStyle.Color.ToString()),
            "Color of the bank arc, ticks and pointer as #RRGGBB.", logger);
        var thickness = Millimetres(category, "LineThicknessMm", FlightInstrumentStyle.LineThickness,
            "Stroke width in mm.", logger, legacy.Take("BankAngleLineThicknessMm", float.NaN));
        var outline = Millimetres(category, "LineOutlineThicknessMm", FlightInstrumentStyle.LineOutline,
            "Black outline on each side of a stroke in mm. Zero hides it.", logger,
            legacy.Take("BankAngleLineOutlineThicknessMm", float.NaN));
        legacy.Save();
        return new BankAngleStyle(enabled, offset, radius, color, thickness, outline);
    }

    /// <summary>
    /// Passes the migrated value to TrainerPreferenceEntries.Entry as the initial value, then sets
    /// only DefaultValue, so the stored choice is kept while the default stays defaultValue.
    /// </summary>
    private static bool Switch(MelonPreferences_Category category, string key, bool initial, string description, bool defaultValue = true)
    {
        var entry = TrainerPreferenceEntries.Entry(category, key, initial, description);
        entry.DefaultValue = defaultValue;
        return entry.Value;
    }

    /// <summary>
    /// Non-finite numbers never leave this method: a NaN or infinite seed becomes 0 before the
    /// entry is made, and a non-finite stored value reads as 0 without rewriting the entry.
    /// </summary>
    private static float Offset(MelonPreferences_Category category, string key, float initial, string description)
    {
        var entry = TrainerPreferenceEntries.Entry(category, key,
            float.IsFinite(initial) ? initial : 0f, description);
        entry.DefaultValue = 0f;
        return float.IsFinite(entry.Value) ? entry.Value : 0f;
    }

    /// <summary>
    /// An unparsable stored color is left in the entry, a warning is logged on each read, and the
    /// shared instrument color is returned instead.
    /// </summary>
    private static HudRgb Color(MelonPreferences_Category category, string key, string initial, string description,
        MelonLogger.Instance logger)
    {
        var fallback = FlightInstrumentStyle.Color;
        var entry = TrainerPreferenceEntries.Entry(category, key, initial, description);
        entry.DefaultValue = fallback.ToString();
        if (HudRgb.TryParse(entry.Value, out var color)) return color;
        logger.Warning($"[{category.Identifier}] {key} expects #RRGGBB. Using {fallback}.");
        return fallback;
    }

    /// <summary>
    /// Scales the metre limits by 1000 so the slider works in millimetres with two decimals, then
    /// divides the result back, e.g. a default of 0.002 m shows as 2 mm and a stored 3 returns
    /// 0.003 m; a NaN legacy value passes as null.
    /// </summary>
    private static float Millimetres(MelonPreferences_Category category, string key, HudFloatSetting metres,
        string description, MelonLogger.Instance logger, float initialMm) =>
        TrainerPreferenceEntries.ReadSlider(category, key,
            new HudFloatSetting(metres.Default * 1000f, metres.Minimum * 1000f, metres.Maximum * 1000f), 2,
            description, logger, initialValue: float.IsFinite(initialMm) ? initialMm : null) / 1000f;
}
