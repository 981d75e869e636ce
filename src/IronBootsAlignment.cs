/*
 * Measures how a velocity lines up with the path from the feet to a structure origin. Evaluate
 * normalizes both vectors and derives the down and origin cosines, the angle between them and the
 * speed toward the origin, and keeps the thresholds so the cutoffs can be read later.
 */
using System.Numerics;
using RumbleFlightTrainer.Core;

namespace RumbleFlightTrainer;

internal readonly record struct IronBootsAlignment(float AngleDegrees, float SpeedTowardOrigin, float DownDot, float OriginDot,
    float DownThreshold, float OriginThreshold)
{
    public const float NormalizeEpsilon = .00001f;
    public bool MeetsDownCutoff => DownDot > DownThreshold;
    public bool MeetsOriginCutoff => OriginDot >= OriginThreshold;

    /// <summary>
    /// Returns null rather than dividing by a near-zero length or passing NaN on. Example: velocity
    /// (0,-2,0), feet (0,1,0) and origin at zero give DownDot 1, OriginDot 1, angle 0 and
    /// SpeedTowardOrigin 2.
    /// </summary>
    public static IronBootsAlignment? Evaluate(Vector3 vrVelocity, Vector3 feet, Vector3 structureOrigin, float downThreshold, float originThreshold)
    {
        Vector3 displacement = structureOrigin - feet;
        float speed = vrVelocity.Length();
        float distance = displacement.Length();

        if (!FlightContactPatches.IsFinite(feet) || !FlightContactPatches.IsFinite(structureOrigin)
            || !float.IsFinite(speed) || speed <= NormalizeEpsilon
            || !float.IsFinite(distance) || distance <= NormalizeEpsilon
            || !float.IsFinite(downThreshold) || !float.IsFinite(originThreshold))
            return null;

        Vector3 velocityDirection = vrVelocity / speed;
        Vector3 originDirection = displacement / distance;
        float downDot = -velocityDirection.Y;
        float originDot = Vector3.Dot(velocityDirection, originDirection);
        // Atan2 of the cross length and the dot yields 0 to 180 degrees.
        return new(MathF.Atan2(Vector3.Cross(velocityDirection, originDirection).Length(), originDot) * (180f / MathF.PI),
            speed * originDot, downDot, originDot, downThreshold, originThreshold);
    }
}
