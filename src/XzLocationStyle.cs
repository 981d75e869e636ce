namespace RumbleFlightTrainer;

/// <summary>
/// Text style of the X/Z location readout.
/// </summary>
internal readonly record struct XzLocationStyle(
    HudRgb TextColor,
    float ValueFontSize,
    float TextOutlineWidth);
