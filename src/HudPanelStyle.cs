/*
 * Builds one HUD panel's appearance from MelonLoader preferences. Read picks the size key and help
 * text by panel kind, then reads the shared stroke, outline and font sliders. It turns millimetre
 * readings into a stroke multiplier or metres, and adds the predicted-hit warning border only for
 * the physics panel.
 */
using MelonLoader;

namespace RumbleFlightTrainer;

// Appearance of one panel, resolved from its own size setting plus the settings
// its instruments share. Outline thicknesses are metres.
internal readonly record struct HudPanelStyle(
    float LineWidthScale,
    float LineOutlineThicknessMeters,
    float TextFontSize,
    float TextOutlineWidth)
{
    // Thicknesses below were tuned against this stroke in millimetres.
    private const float ReferenceStrokeMm = 1.6f;

    private static readonly HudFloatSetting LineThickness = new(2.4f, 0.8f, 3.2f);
    private static readonly HudFloatSetting LineOutline = new(1f, 0f, 4f);
    private static readonly HudFloatSetting FontSize = new(8f, 4f, 12f);
    private static readonly HudFloatSetting TextOutline = new(1f, 0f, 2f);
    private static readonly HudFloatSetting HitWarningOutline = new(1.6f, 0f, 4f);
    private static readonly HudFloatSetting PanelScale = new(1f, 0.5f, 2f);

    /// <summary>
    /// Stays 1 unless set by an initializer, since it is not a constructor parameter.
    /// </summary>
    public float Scale { get; init; } = 1f;

    /// <summary>
    /// Stays 0 except on the physics panel, where Read fills it in.
    /// </summary>
    public float HitWarningOutlineThicknessMeters { get; init; }

    public static HudPanelStyle Read(MelonPreferences_Category category, MelonLoader.MelonLogger.Instance logger, HudPanelKind panel)
    {
        // Iron Boots and Slip Ball each get their own size key, and any other kind, Physics
        // included, falls to "HudScale".
        var scale = TrainerPreferenceEntries.ReadSlider(category,
            panel switch
            {
                HudPanelKind.IronBoots => "IronBootsHudScale",
                HudPanelKind.SlipBall => "SlipBallHudScale",
                _ => "HudScale",
            },
            PanelScale,
            2,
            panel switch
            {
                HudPanelKind.IronBoots => "Size of the Iron Boots diagram. 1 is the original size.",
                HudPanelKind.SlipBall => "Size of the Slip Ball panel. 1 is the original size.",
                _ => "Size of the physics HUD. 1 is the original size.",
            },
            logger);
        // These slider keys are the same for every panel kind, and only the font-size help text
        // changes. A stroke reading of 2.4 mm becomes a width multiplier of 2.4 / 1.6 = 1.5. An
        // outline reading of 1 mm becomes 1 / 1000 = 0.001 m.
        var style = new HudPanelStyle(
            TrainerPreferenceEntries.ReadSlider(category, "LineThicknessMm", LineThickness, 2,
                    "Colored structure stroke in mm. Other strokes adjust proportionally.", logger,
                    "LineWidthScale", ReferenceStrokeMm) /
                ReferenceStrokeMm,
            TrainerPreferenceEntries.ReadSlider(category, "LineOutlineThicknessMm", LineOutline, 2,
                    "Black border on each side of a stroke in mm. Zero hides it.", logger,
                    "LineOutlineThicknessMeters", 1000f) /
                1000f,
            TrainerPreferenceEntries.ReadSlider(category, "TextFontSize", FontSize, 1,
                panel switch
                {
                    HudPanelKind.IronBoots => "Font size of the angle and last contact labels.",
                    HudPanelKind.SlipBall => "Font size of the last contact label.",
                    _ => "Font size of the contact and break status text.",
                },
                logger),
            TrainerPreferenceEntries.ReadSlider(category, "TextOutlineWidth", TextOutline, 2,
                "Black text outline. Zero hides it.", logger))
        {
            Scale = scale,
        };
        // Non-physics panels return here without reading the warning setting, so their warning
        // thickness stays 0.
        if (panel != HudPanelKind.Physics)
        {
            return style;
        }

        // The with expression copies the struct and sets only the warning thickness, converting
        // millimetres to metres as above.
        return style with
        {
            HitWarningOutlineThicknessMeters = TrainerPreferenceEntries.ReadSlider(category,
                    "HitWarningOutlineThicknessMm", HitWarningOutline, 2,
                    "Warning border on each side of a predicted-hit stroke in mm. Zero hides it.", logger,
                    "HitWarningOutlineThicknessMeters", 1000f) /
                1000f,
        };
    }
}
