/*
 * Pairs an alignment with the player's speed relative to the first structure. It is measured only
 * when the frame has a VR body and all values are finite, so callers can test direction and low
 * relative speed together.
 */
using System.Numerics;
using RumbleFlightTrainer.Core;

namespace RumbleFlightTrainer;

internal readonly record struct IronBootsBreakEvidence(IronBootsAlignment Alignment, float RelativeLinearSpeed)
{
    private const float LowRelativeSpeedCutoff = 2f;

    /// <summary>
    /// DownDot above zero is required on its own, so a negative down threshold still rejects upward
    /// motion.
    /// </summary>
    public bool MatchesDirection => Alignment.DownDot > 0 && Alignment.MeetsDownCutoff && Alignment.MeetsOriginCutoff;
    public bool IsLowRelativeSpeed => RelativeLinearSpeed < LowRelativeSpeedCutoff;

    public static IronBootsBreakEvidence? Measure(CombatMeasurement motion, Vector3 feet, Vector3 origin, float downThreshold, float originThreshold)
    {
        if (motion.PlayerVrBody is not { } body)
            return null;
        Vector3 velocity = FlightContactPatches.Vector(body.Positional);
        if (IronBootsAlignment.Evaluate(velocity, feet, origin, downThreshold, originThreshold) is not IronBootsAlignment alignment
            || float.IsFinite(Vector3.Distance(velocity, FlightContactPatches.Vector(motion.FirstStructure.Positional))) is false)
            return null;
        return new(alignment, Vector3.Distance(velocity, FlightContactPatches.Vector(motion.FirstStructure.Positional)));
    }
}
