/*
 * Reads the horizon's appearance from one preference category into a HorizonStyle. Distance, arc
 * and centre gap go straight through ReadSlider with FighterHorizon defaults. The colour is parsed
 * from text and falls back to the instrument colour with a warning. The two stroke widths are
 * edited in millimetres but returned in metres. Both local helpers capture the category and
 * logger.
 */
using MelonLoader;

namespace RumbleFlightTrainer;

/// <summary>Appearance of the horizon line.</summary>
internal readonly record struct HorizonStyle(
    HudRgb LineColor,
    float LineWidth,
    float LineOutlineWidth,
    float DistanceMeters,
    float ArcDegrees,
    float CenterGapDegrees)
{
    public static HorizonStyle Read(MelonPreferences_Category category, MelonLogger.Instance logger)
    {
        // The number after the default is the slider's decimal count. Distance shows one decimal
        // place, while arc and gap show whole degrees.
        float distance = TrainerPreferenceEntries.ReadSlider(category,
            "DistanceMeters", FighterHorizon.DistanceMeters, 1,
            "Distance of the horizon line from the headset in metres. Its thickness scales with distance so it looks the same.",
            logger);
        float arcDegrees = TrainerPreferenceEntries.ReadSlider(category,
            "ArcDegrees", FighterHorizon.ArcDegrees, 0,
            "Width of the horizon arc in degrees, centered on where you face.",
            logger);
        float gapDegrees = TrainerPreferenceEntries.ReadSlider(category,
            "CenterGapDegrees", FighterHorizon.CenterGapDegrees, 0,
            "Gap in the line straight ahead, in degrees. Zero draws a solid line.",
            logger);
        HudRgb lineColor = ReadColor("LineColor", "Color of the horizon line as #RRGGBB.");
        float lineWidth = ReadMillimetres(
            "LineThicknessMm",
            FlightInstrumentStyle.LineThickness,
            "Colored stroke width in mm, as it would look at 0.84 m.");
        float lineOutlineWidth = ReadMillimetres(
            "LineOutlineThicknessMm",
            FlightInstrumentStyle.LineOutline,
            "Black outline on each side of the line in mm, as it would look at 0.84 m. Zero hides it.");

        // The arguments follow the record's parameter order, not the order in which they were
        // read.
        return new HorizonStyle(lineColor, lineWidth, lineOutlineWidth, distance, arcDegrees, gapDegrees);

        HudRgb ReadColor(string key, string description)
        {
            HudRgb fallback = FlightInstrumentStyle.Color;
            MelonPreferences_Entry<string> entry = TrainerPreferenceEntries.Entry(category,
                key, fallback.ToString(), description);
            // Overwrites the entry's default with the current fallback text, so the stored default
            // follows FlightInstrumentStyle.Color.
            entry.DefaultValue = fallback.ToString();
            if (HudRgb.TryParse(entry.Value, out HudRgb color))
            {
                return color;
            }

            // The invalid text stays in the entry, and only the returned value falls back.
            logger.Warning(
                $"[{category.Identifier}] {key} expects #RRGGBB. Using {fallback}.");
            return fallback;
        }

        float ReadMillimetres(string key, HudFloatSetting metres, string description)
        {
            // Scales the metre range to millimetres for display. A 0.0015 m default shows as 1.5
            // mm, and a slider result of 1.5 is divided back to 0.0015 m. Two decimals give steps
            // of 0.01 mm.
            HudFloatSetting millimetres = new(
                Default: metres.Default * 1000f,
                Minimum: metres.Minimum * 1000f,
                Maximum: metres.Maximum * 1000f);
            return TrainerPreferenceEntries.ReadSlider(
                category, key, millimetres, 2, description, logger) / 1000f;
        }
    }
}
