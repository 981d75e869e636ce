/*
 * Groups the HUD's colors: one player color, one warning color, and an array of structure colors.
 */
namespace RumbleFlightTrainer;

internal sealed record HudPaletteColors(HudRgb Player, HudRgb Warning, HudRgb[] Structures);
