/*
 * Appearance of a climb-rate readout: color, font sizes, outline, caption and unit toggles.
 */
namespace RumbleFlightTrainer;

internal readonly record struct ClimbRateStyle(
    HudRgb TextColor,
    float ValueFontSize,
    float UnitFontSize,
    float TextOutlineWidth,
    bool ShowCaption,
    bool ShowUnits
);
