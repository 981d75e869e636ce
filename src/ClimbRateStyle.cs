namespace RumbleFlightTrainer;

/// <summary>
/// Text style of the climb/sink readout.
/// </summary>
internal readonly record struct ClimbRateStyle(
    HudRgb TextColor,
    float ValueFontSize,
    float UnitFontSize,
    float TextOutlineWidth,
    bool ShowCaption,
    bool ShowUnits);
