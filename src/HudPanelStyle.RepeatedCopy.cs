/*
 * Builds the HUD panel's stroke and text style from slider preferences in the given
 * MelonPreferences category. Millimetre strokes are turned into a width scale or into metres, and
 * the hit-warning outline is read only outside iron-boots mode.
 */
namespace RumbleFlightTrainer;

using MelonLoader;

internal readonly record struct HudPanelStyle(
    float LineWidthScale,
    float LineOutlineThicknessMeters,
    float TextFontSize,
    float TextOutlineWidth)
{
    private static readonly HudFloatSetting LineThickness = new(2.4f, 0.8f, 3.2f);
    private static readonly HudFloatSetting LineOutline = new(1.0f, 0.0f, 4.0f);
    private static readonly HudFloatSetting FontSize = new(8.0f, 4.0f, 12.0f);
    private static readonly HudFloatSetting TextOutline = new(1.0f, 0.0f, 2.0f);
    private static readonly HudFloatSetting HitWarningOutline = new(1.6f, 0.0f, 4.0f);
    /// <summary>
    /// Stroke width that maps to a scale of 1.0, so a slider value of 2.4 mm gives LineWidthScale
    /// 2.4 / 1.6 = 1.5.
    /// </summary>
    private const float ReferenceStrokeMm = 1.6f;

    /// <summary>
    /// Not a positional parameter, so it stays 0 unless it is set through a with expression, as
    /// Read does.
    /// </summary>
    public float HitWarningOutlineThicknessMeters { get; init; }

    public static HudPanelStyle Read(
        MelonPreferences_Category category,
        MelonLogger.Instance logger,
        bool ironBoots)
    {
        // The mm sliders are divided to get the stored units, so an outline of 1.0 mm becomes
        // 0.001 metres.
        var style = new HudPanelStyle(
            TrainerPreferenceEntries.ReadSlider(
                category,
                "LineThicknessMm",
                LineThickness,
                2,
                "Colored structure stroke in mm. Other strokes adjust proportionally.",
                logger,
                "LineWidthScale",
                ReferenceStrokeMm) / ReferenceStrokeMm,
            TrainerPreferenceEntries.ReadSlider(
                category,
                "LineOutlineThicknessMm",
                LineOutline,
                2,
                "Black border on each side of a stroke in mm. Zero hides it.",
                logger,
                "LineOutlineThicknessMeters",
                1000.0f) / 1000.0f,
            TrainerPreferenceEntries.ReadSlider(
                category,
                "TextFontSize",
                FontSize,
                1,
                ironBoots
                    ? "Font size of the angle and last contact labels."
                    : "Font size of the contact and break status text.",
                logger),
            TrainerPreferenceEntries.ReadSlider(
                category,
                "TextOutlineWidth",
                TextOutline,
                2,
                "Black text outline. Zero hides it.",
                logger));

        // In iron-boots mode no hit-warning slider is read, so the outline thickness stays 0.
        // Otherwise a copy of the struct is returned with it set.
        return ironBoots
            ? style
            : style with
            {
                HitWarningOutlineThicknessMeters = TrainerPreferenceEntries.ReadSlider(
                    category,
                    "HitWarningOutlineThicknessMm",
                    HitWarningOutline,
                    2,
                    "Warning border on each side of a predicted-hit stroke in mm. Zero hides it.",
                    logger,
                    "HitWarningOutlineThicknessMeters",
                    1000.0f) / 1000.0f,
            };
    }
}
