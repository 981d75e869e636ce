/*
 * Turns per-tick velocity samples into smoothed accelerations: it takes the finite difference
 * between consecutive ticks, then applies an exponential low-pass filter. Observe expects one call
 * per tick with consecutive tick numbers for the same structure. Repeating a tick returns the
 * cached value. A gap, a structure change or an unusable step length drops the smoothed state and
 * returns null, so output resumes only on the next consecutive tick.
 */
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>Differentiates measured velocity and a low-passed result. Never measures its own host-frame clock.</summary>
internal sealed class SlipBallAccelerationFilter
{
    public const float TimeConstantSeconds = 0.08f;
    private long? lastTick;
    private StructureKey lastStructure;
    private Vector3 lastVelocity;
    private Vector3 lastAngular;
    private Vector3 lastPlayer;
    private SlipBallAccelerations? smoothed;

    public SlipBallAccelerations? Observe(
        long tick,
        StructureKey structure,
        float stepSeconds,
        Vector3 velocity,
        Vector3 angularVelocity,
        Vector3 playerVelocity)
    {
        if (lastTick == tick && lastStructure == structure)
        {
            return smoothed; // exact repeated observation; never re-smoothed
        }

        if (lastTick == tick - 1 && lastStructure == structure && float.IsFinite(stepSeconds) && stepSeconds > 0f)
        {
            var raw = new SlipBallAccelerations(
                (velocity - lastVelocity) / stepSeconds,
                (angularVelocity - lastAngular) / stepSeconds,
                (playerVelocity - lastPlayer) / stepSeconds);
            // The first difference after a restart is taken as it is, with no smoothing.
            if (smoothed is not { } previous)
            {
                smoothed = raw;
            }
            else
            {
                // Example: a 0.02 s step gives 0.02 / 0.10 = 0.2, so each tick moves 20% of the
                // way toward the raw value.
                var alpha = stepSeconds / (TimeConstantSeconds + stepSeconds);
                smoothed = new SlipBallAccelerations(
                    previous.Structure + ((raw.Structure - previous.Structure) * alpha),
                    previous.Angular + ((raw.Angular - previous.Angular) * alpha),
                    previous.Player + ((raw.Player - previous.Player) * alpha));
            }
        }
        else
        {
            smoothed = null; // restart after a gap or structure change
        }

        // The sample is stored even on the null path, so the next tick can difference from it.
        lastTick = tick;
        lastStructure = structure;
        lastVelocity = velocity;
        lastAngular = angularVelocity;
        lastPlayer = playerVelocity;
        return smoothed;
    }

    public void Reset()
    {
        lastTick = null;
        smoothed = null;
    }
}
