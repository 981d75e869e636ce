/*
 * Keeps a face-up direction in the structure plane. At low speed it tracks the projected view
 * direction; at higher speed it tracks the projected travel direction. Each Update re-projects the
 * previous up onto the current plane and rotates it toward the target by an exponential fraction
 * of the angle. If no usable target exists, the previous up is kept.
 */
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>Face up follows the view direction projected onto the structure plane until the player moves fast enough
/// along it; then the projected travel direction takes over. The change eases, so crossing a threshold never teleports the face.</summary>
internal sealed class SlipBallTravelFrame
{
    public const float FallbackBelowSpeed = 0.5f;
    public const float TravelAboveSpeed = 0.7f;
    public const float EaseSeconds = 0.15f;
    private const float MinLengthSquared = 1e-2f; // about 0.1 m/s
    public bool UsingTravel { get; private set; }
    public Vector3? Up => up;
    private Vector3? up;

    public Vector3? Update(Vector3 unitNormal, Vector3 playerVelocity, Vector3 viewForward, float deltaSeconds)
    {
        var travel = SlipBallMath.ProjectOntoPlane(playerVelocity, unitNormal);
        var speed = travel.Length();
        if (!float.IsFinite(speed))
        {
            speed = 0f;
        }
        // Hysteresis: travel mode turns on above 0.7 m/s and turns off only below 0.5 m/s, so
        // speeds in between keep the current mode.
        if (UsingTravel ? speed < FallbackBelowSpeed : speed > TravelAboveSpeed)
        {
            UsingTravel = !UsingTravel;
        }

        var travelUp = UsingTravel ? travel / speed : Unit(SlipBallMath.ProjectOntoPlane(viewForward, unitNormal));
        // The previous up is re-projected because the normal may change between calls.
        var previousUp = up is { } previous ? Unit(SlipBallMath.ProjectOntoPlane(previous, unitNormal)) : null;
        if (travelUp is not { } targetUp)
        {
            return up = previousUp ?? up;
        }
        if (previousUp is not { } startUp)
        {
            return up = targetUp;
        }
        // The negated test also catches a NaN delta; the previous direction is kept without
        // easing.
        if (!(deltaSeconds > 0f))
        {
            return up = startUp;
        }

        var angle = MathF.Atan2(Vector3.Dot(unitNormal, Vector3.Cross(startUp, targetUp)), Vector3.Dot(startUp, targetUp));
        // The fraction is 1 − exp(−dt/0.15); a 0.15 s step covers about 63% of the angle.
        var (sin, cos) = MathF.SinCos(angle * (1f - MathF.Exp(-deltaSeconds / EaseSeconds)));
        return up = Vector3.Normalize((startUp * cos) + (Vector3.Cross(unitNormal, startUp) * sin)); // Rodrigues about unitNormal
    }

    private static Vector3? Unit(Vector3 value)
    {
        // A squared length of 1e-2 means a length of 0.1; anything shorter counts as having no
        // direction.
        return value.LengthSquared() >= MinLengthSquared && float.IsFinite(value.LengthSquared())
            ? Vector3.Normalize(value)
            : null;
    }

    public void Reset()
    {
        up = null;
        UsingTravel = false;
    }
}
