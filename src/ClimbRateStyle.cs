namespace RumbleFlightTrainer;

/// <summary>
/// Exact non-default ClimbRateDisplay values accepted by the fighter hybrid.
/// </summary>
internal readonly record struct ClimbRateStyle(
    HudRgb TextColor,
    float ValueFontSize,
    float UnitFontSize,
    float TextOutlineWidth,
    bool ShowCaption,
    bool ShowUnits);
