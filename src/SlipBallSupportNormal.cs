/*
 * Keeps one smoothed unit direction of contact impulse, which Observe updates and Read returns.
 * Impulses below a threshold are ignored. A new direction is blended with the last one only if the
 * last counted impulse is within HoldSeconds; otherwise it replaces it.
 */
using System;
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>
/// One support normal per helmet, cleaned up for DISPLAY ONLY. It decides nothing and reads nothing back:
/// the renderer falls back per frame when nothing has counted.
/// </summary>
internal sealed class SlipBallSupportNormal
{
    public const float SmoothSeconds = 0.1f;
    public const double HoldSeconds = 0.25;
    public const float MinimumWeightFraction = 0.1f;

    private Vector3? smoothed;
    private double lastCounted;

    /// <summary>
    /// The threshold is 10% of the weight impulse over one step. Mass 70 with a 0.02 s step gives
    /// about 1.37. Invalid input gives 3.2.
    /// </summary>
    public static float MinimumImpulse(float mass, float stepSeconds)
        => !float.IsFinite(mass) || mass <= 0 || !float.IsFinite(stepSeconds) || stepSeconds <= 0
            ? 3.2f
            : MinimumWeightFraction * mass * 9.81f * stepSeconds;

    public void Observe(Vector3 impulseSum, float minimumImpulse, double time, float stepSeconds)
    {
        float magnitude = impulseSum.Length();
        if (!float.IsFinite(magnitude) || magnitude < minimumImpulse || magnitude <= 0) return;
        var direct = impulseSum / magnitude;
        if (smoothed is { } current && time - lastCounted <= HoldSeconds && stepSeconds > 0)
        {
            // The blend factor is step / (0.1 + step), so a 0.02 s step gives about 0.167.
            float f = stepSeconds / (SmoothSeconds + stepSeconds);
            var mixed = Vector3.Lerp(current, direct, f);
            smoothed = mixed.LengthSquared() > 1e-8f ? Vector3.Normalize(mixed) : direct;
        }
        else smoothed = direct;
        lastCounted = time;
    }

    /// <summary>
    /// Returns null once the last count is older than HoldSeconds, or if now is earlier than the
    /// last count.
    /// </summary>
    public Vector3? Read(double now)
        => smoothed is { } value && now - lastCounted >= 0 && now - lastCounted <= HoldSeconds ? value : null;

    public void Reset() => smoothed = null;
}
