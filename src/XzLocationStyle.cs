namespace RumbleFlightTrainer;

/// <summary>
/// Exact non-default XzLocationDisplay values accepted by the fighter hybrid.
/// </summary>
internal readonly record struct XzLocationStyle(
    HudRgb TextColor,
    float ValueFontSize,
    float TextOutlineWidth);
