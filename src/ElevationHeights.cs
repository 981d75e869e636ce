/*
 * Holds four optional heights: player, ground, and a lower and upper bound; HasRange needs both
 * bounds finite with upper above lower, and RelativeTo passes each height through the datum's
 * Height.
 */
namespace RumbleFlightTrainer;

internal readonly record struct ElevationHeights(float? Player, float? Ground, float? Lower, float? Upper)
{
    public bool HasRange =>
        Lower is { } lower && Upper is { } upper && float.IsFinite(lower) && float.IsFinite(upper) && upper > lower;

    public ElevationHeights RelativeTo(AltitudeDatum datum) =>
        new ElevationHeights(datum.Height(Player), datum.Height(Ground), datum.Height(Lower), datum.Height(Upper));
}
