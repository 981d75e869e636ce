/*
 * Reads altitude-display preferences in two stages. ReadSwitches takes three visibility booleans,
 * and its result is passed into ReadStyle. ReadStyle combines those booleans with colours, stroke
 * widths, scale length and font sizes into an AltitudeTapeStyle. The local helpers match the
 * horizon reader: colours fall back to FlightInstrumentStyle.Color with a warning, and widths are
 * edited in millimetres but returned in metres.
 */
using MelonLoader;

namespace RumbleFlightTrainer;

/// <summary>Visibility of altitude components that does not affect prefab rebuilds.</summary>
internal readonly record struct AltitudeSwitches(
    bool ShowBox,
    bool ShowScale,
    bool ShowScaleLine);

/// <summary>Reads altitude settings shared by both flight-body modes.</summary>
internal static class AltitudeSettings
{
    public static AltitudeSwitches ReadSwitches(MelonPreferences_Category category)
    {
        // Each switch is given true as its default, and its value is used as stored with no range
        // check, so no logger is taken.
        bool showBox = TrainerPreferenceEntries.Entry(category,
            "ShowBox", true,
            "Draw the box around the current altitude and units.").Value;
        bool showScale = TrainerPreferenceEntries.Entry(category,
            "ShowScale", true,
            "Show the scrolling ticks and scale labels.").Value;
        bool showScaleLine = TrainerPreferenceEntries.Entry(category,
            "ShowScaleLine", true,
            "Show the vertical line when the scale is visible.").Value;

        return new AltitudeSwitches(showBox, showScale, showScaleLine);
    }

    public static AltitudeTapeStyle ReadStyle(
        MelonPreferences_Category category,
        AltitudeSwitches switches,
        MelonLogger.Instance logger)
    {
        HudRgb lineColor = ReadColor("LineColor", "Color of the tape lines as #RRGGBB.");
        float lineWidth = ReadMillimetres(
            "LineThicknessMm",
            FlightInstrumentStyle.LineThickness,
            "Colored stroke width in mm.");
        float lineOutlineWidth = ReadMillimetres(
            "LineOutlineThicknessMm",
            FlightInstrumentStyle.LineOutline,
            "Black outline on each side of a stroke in mm. Zero hides it.");
        // A stepper takes no decimal count, and its value stays in metres with no conversion.
        float scaleLengthMeters = TrainerPreferenceEntries.ReadStepper(category,
            "LengthMeters", FighterAltitudeTape.Length,
            "Physical height of the scrolling scale in metres.",
            logger);

        HudRgb textColor = ReadColor("TextColor", "Color of altitude, units and tick labels as #RRGGBB.");
        float valueFontSize = ReadSlider("ValueFontSize",
            FlightInstrumentStyle.ValueFont, "Font size of the current altitude.");
        float unitFontSize = ReadSlider("UnitFontSize",
            FlightInstrumentStyle.UnitFont, "Font size of the unit.");
        float tickFontSize = ReadSlider("TickFontSize",
            FlightInstrumentStyle.TickFont, "Font size of the numbers beside the scale ticks.");
        // The outline width uses two decimals, while the font sizes keep the helper's default of
        // one.
        float textOutlineWidth = ReadSlider("TextOutlineWidth",
            FlightInstrumentStyle.TextOutline, "Black outline for all altitude labels. Zero hides it.",
            sliderDecimals: 2);

        // Many of these arguments are floats, so swapping two of them would still compile. The
        // order must match AltitudeTapeStyle's constructor. The switches are copied in unchanged.
        return new AltitudeTapeStyle(lineWidth, lineOutlineWidth, lineColor, textColor, valueFontSize,
            unitFontSize, tickFontSize, textOutlineWidth, switches.ShowBox, switches.ShowScale,
            switches.ShowScaleLine, scaleLengthMeters);

        HudRgb ReadColor(string key, string description)
        {
            HudRgb fallback = FlightInstrumentStyle.Color;
            // Unlike the horizon reader, this helper does not reassign the entry's DefaultValue.
            MelonPreferences_Entry<string> entry = TrainerPreferenceEntries.Entry(category, key,
                fallback.ToString(), description);
            if (HudRgb.TryParse(entry.Value, out HudRgb color))
            {
                return color;
            }

            logger.Warning(
                $"[{category.Identifier}] {key} expects #RRGGBB. Using {fallback}.");
            return fallback;
        }

        // Passes category and logger through, so each call only needs a key, a range and a
        // description.
        float ReadSlider(string key, HudFloatSetting setting, string description,
            int sliderDecimals = 1)
        {
            return TrainerPreferenceEntries.ReadSlider(category, key, setting, sliderDecimals,
                description, logger);
        }

        // Uses the same mm conversion as the horizon reader: the range is multiplied by 1000 and
        // the result divided by 1000.
        float ReadMillimetres(string key, HudFloatSetting metres, string description)
        {
            HudFloatSetting millimetres = new(
                Default: metres.Default * 1000f,
                Minimum: metres.Minimum * 1000f,
                Maximum: metres.Maximum * 1000f);
            return TrainerPreferenceEntries.ReadSlider(
                category, key, millimetres, 2, description, logger) / 1000f;
        }
    }
}
