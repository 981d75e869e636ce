/*
 * Pairs a HUD normal-speed value with an optional squared estimate gap.
 */
namespace RumbleFlightTrainer;

internal readonly record struct HudNormalSpeed(
    float Value,
    float? EstimateGapSquared = null);
