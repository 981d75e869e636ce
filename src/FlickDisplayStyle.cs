/*
 * Holds the options for Flick target lines and the HUD readout, and loads them from a MelonLoader
 * preference category. Read first deletes two obsolete keys. It then reads five toggles and three
 * millimetre sliders, turning the sliders into a width scale and thicknesses in metres. It saves
 * the file only when a delete reported a removal.
 */
using MelonLoader;

namespace RumbleFlightTrainer;

internal readonly record struct FlickDisplayStyle(
    bool ShowHandReferenceAxis,
    bool ShowControllerTargetAxes,
    bool ShowStructureOrientationAxes,
    bool ShowTargetConnectors,
    bool ShowHudReadout,
    float LineWidthScale,
    float LineOutlineThicknessMeters)
{
    /// <summary>
    /// Divisor that turns the thickness slider into LineWidthScale, so the default 10.5 mm gives
    /// 1.5 and the 3.5 to 21 mm range gives 0.5 to 3.
    /// </summary>
    const float ReferenceAxisWidthMm = 7f;
    static readonly HudFloatSetting TargetOutline = new(1.5f, 0f, 4f);

    /// <summary>Line thickness slider in mm, relative to a seven-millimeter reference axis.</summary>
    static readonly HudFloatSetting LineThickness = new(10.5f, 3.5f, ReferenceAxisWidthMm * 3f);
    static readonly HudFloatSetting LineOutline = new(1, 0, 4);
    /// <summary>
    /// Read overrides this through the object initializer. A style built any other way keeps the
    /// 1.5 mm default, stored as 0.0015 m.
    /// </summary>
    public float TargetOutlineThicknessMeters { get; init; } = TargetOutline.Default / 1000f;

    /// <summary>Reads stored styling while removing obsolete display preferences.</summary>
    public static FlickDisplayStyle Read(
        MelonPreferences_Category category,
        MelonLogger.Instance logger)
    {
        // The removed keys are registered as hidden entries just before the deletes below, which
        // then report whether each one was removed.
        TrainerPreferenceEntries.Entry(category, "InPhysicsHud", false,
            "Removed.", is_hidden: true);
        TrainerPreferenceEntries.Entry(category, "TargetAxesOutlineColor", string.Empty,
            "Removed.", is_hidden: true);
        // The flag collects the result of both deletes, and `|=` keeps a true from the first.
        bool stalePreferences = category.DeleteEntry("InPhysicsHud");
        stalePreferences |= category.DeleteEntry("TargetAxesOutlineColor");
        // LineWidthScale divides the slider by the seven-millimetre reference. The outline slider
        // is divided by 1000, so 1 mm becomes 0.001 m.
        var style = new FlickDisplayStyle(
            ShowHandReferenceAxis: TrainerPreferenceEntries.Entry(category, "ShowHandReferenceAxis", false,
                "Show the player-colored hand reference at Flick's geometric destination.").Value,
            ShowControllerTargetAxes: TrainerPreferenceEntries.Entry(category, "ShowControllerTargetAxes", true,
                "Show each structure's palette-colored Flick target with its position and orientation adjusted by the controller's accumulated error.").Value,
            ShowStructureOrientationAxes: TrainerPreferenceEntries.Entry(category, "ShowStructureOrientationAxes", true,
                "Show each Flicked structure's current orientation at its center of mass.").Value,
            ShowTargetConnectors: TrainerPreferenceEntries.Entry(category, "ShowTargetConnectors", false,
                "Show a dimmed structure-color line from each geometric target to its integral-shifted position.").Value,
            ShowHudReadout: TrainerPreferenceEntries.Entry(category, "ShowHudReadout", false,
                "Show cycle, target-axis drift and integral position shift for the most recently Flicked structure at the bottom of your view.").Value,
            LineWidthScale: TrainerPreferenceEntries.ReadSlider(category, "LineThicknessMm", LineThickness, 1,
                $"Target axis stroke width in mm. The hand, body, roll tick and shift connector widths scale with it.", logger) / ReferenceAxisWidthMm,
            LineOutlineThicknessMeters: TrainerPreferenceEntries.ReadSlider(category, "LineOutlineThicknessMm", LineOutline, 1,
                "Black border on each side of Flick display lines in mm. Zero hides it.", logger) / 1000f)
        {
            // Millimetres to metres: the 1.5 mm default becomes 0.0015.
            TargetOutlineThicknessMeters = TrainerPreferenceEntries.ReadSlider(category, "TargetAxesOutlineThicknessMm", TargetOutline, 1,
                "Border on each side of the controller target axes and their roll ticks in mm, in the inverse of the structure's color. Zero hides it.", logger) / 1000f
        };
        // Writing only when an entry was deleted avoids rewriting the preference file on every
        // read.
        if (stalePreferences)
            category.SaveToFile(false);
        return style;
    }
}
