/*
 * Holds the flight-path display settings as one immutable value, plus a derived flag for whether
 * any projection kind is enabled.
 */
namespace RumbleFlightTrainer;

internal readonly record struct FlightPathStyle(
    HudRgb LineColor,
    float LineWidth,
    float LineOutlineWidth,
    float SizeMeters,
    float DistanceMeters,
    bool ShowReticle,
    bool ShowPredictedPath,
    float PredictedPathSeconds,
    float PathWidth,
    float PathOutlineWidth,
    bool ShowPlayerProjections,
    bool ShowStructureProjections,
    float ProjectionIntervalSeconds,
    float ProjectionLineScale,
    float ProjectionOutlineScale,
    float ProjectionOpacity)
{
    /// <summary>
    /// True if player or structure projections are on; false only when both flags are off.
    /// </summary>
    public bool ShowProjections =>
        ShowPlayerProjections || ShowStructureProjections;
}
