/*
 * Appearance of the XZ location readout: text color, value font size and outline width.
 */
namespace RumbleFlightTrainer;

internal readonly record struct XzLocationStyle(
    HudRgb TextColor,
    float ValueFontSize,
    float TextOutlineWidth
);
