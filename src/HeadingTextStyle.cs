namespace RumbleFlightTrainer;

/// <summary>
/// Readonly record struct, so equal colour, size and outline compare equal.
/// </summary>
internal readonly record struct HeadingTextStyle(
    HudRgb Color,
    float ValueSize,
    float OutlineWidth);
