/*
 * Reads the elevation markers' settings from a MelonLoader preferences category into one immutable
 * style value. Read fetches each entry in turn (toggles, a three-axis offset, bar length, colour
 * and two stroke widths), passing each key, default and description to TrainerPreferenceEntries or
 * to the local helpers. A colour that fails to parse falls back to the instrument default with a
 * warning. Stroke widths are stored in millimetres but returned in metres.
 */
using MelonLoader;

namespace RumbleFlightTrainer;

internal readonly record struct ElevationMarkerStyle(
    bool Show,
    bool ShowGround,
    System.Numerics.Vector3 OffsetMeters,
    float BarLengthMeters,
    HudRgb LineColor,
    float LineThicknessMeters,
    float LineOutlineThicknessMeters)
{
    public float HalfLength => BarLengthMeters / 2f;

    public float OutlinedStrokeWidth =>
        LineThicknessMeters + 2f * LineOutlineThicknessMeters;
}

internal static class ElevationMarkerSettings
{
    public static readonly System.Numerics.Vector3 PanelAnchor = new(0.510f, 0.1f, 0f);

    public static ElevationMarkerStyle Read(
        MelonPreferences_Category category,
        MelonLogger.Instance logger)
    {
        var show = ReadToggle(category, "ShowElevationMarkers", false,
            "Show the elevation markers: a bar from the map's lower to upper bound, a tick for the ground under you and an arrow for you.");
        var showGround = ReadToggle(category, "ElevationShowGround", true,
            "Mark the ground under your feet.");
        // Each axis is a separate entry so it can be set on its own, and all three default to
        // zero, meaning no shift.
        var offset = new System.Numerics.Vector3(
            TrainerPreferenceEntries.ReadOffset(category, "ElevationOffsetX", 0f,
                "Move the markers right in metres."),
            TrainerPreferenceEntries.ReadOffset(category, "ElevationOffsetY", 0f,
                "Move the markers up in metres."),
            TrainerPreferenceEntries.ReadOffset(category, "ElevationOffsetZ", 0f,
                "Move the markers farther from the headset in metres."));
        var barLength = TrainerPreferenceEntries.ReadStepper(category, "ElevationBarLengthMeters",
            ElevationMarkers.BarLength, "Physical height of the elevation bar in metres.", logger);
        var lineColor = ReadColor(category, "ElevationLineColor", FlightInstrumentStyle.Color,
            "Color of the bar and markers as #RRGGBB.", logger);
        var lineThickness = ReadStrokeThicknessMeters(category, "ElevationLineThicknessMm",
            FlightInstrumentStyle.LineThickness, "Colored stroke width in mm.", logger);
        var lineOutline = ReadStrokeThicknessMeters(category, "ElevationLineOutlineThicknessMm",
            FlightInstrumentStyle.LineOutline,
            "Black outline on each side of a stroke in mm. Zero hides it.", logger);

        return new ElevationMarkerStyle(show, showGround, offset, barLength,
            lineColor, lineThickness, lineOutline);
    }

    // The installed value wins and the default is reapplied each time.
    private static bool ReadToggle(
        MelonPreferences_Category category,
        string key,
        bool baked,
        string description)
    {
        var entry = TrainerPreferenceEntries.Entry(category, key, baked, description);
        entry.DefaultValue = baked;
        return entry.Value;
    }

    private static HudRgb ReadColor(
        MelonPreferences_Category category,
        string key,
        HudRgb fallback,
        string description,
        MelonLogger.Instance logger)
    {
        // The fallback's text form is both the initial value and the reset default, so the entry
        // holds a string that is parsed on every read.
        var entry = TrainerPreferenceEntries.Entry(category, key, fallback.ToString(), description);
        entry.DefaultValue = fallback.ToString();
        if (HudRgb.TryParse(entry.Value, out var color))
        {
            return color;
        }

        // An invalid string stays in the entry and only the returned colour falls back, so this
        // warning is logged again on every call to Read.
        logger.Warning(
            $"[{category.Identifier}] {key} expects #RRGGBB. Using {fallback}.");
        return fallback;
    }

    private static float ReadStrokeThicknessMeters(
        MelonPreferences_Category category,
        string key,
        HudFloatSetting metres,
        string description,
        MelonLogger.Instance logger)
    {
        // The metre default and bounds are scaled by 1000 so the entry is kept in millimetres, and
        // the result is divided by 1000; e.g. a stored 1.5 returns 0.0015 metres.
        return TrainerPreferenceEntries.ReadSlider(category, key,
            new HudFloatSetting(
                metres.Default * 1000f,
                metres.Minimum * 1000f,
                metres.Maximum * 1000f),
            2, description, logger) / 1000f;
    }
}
