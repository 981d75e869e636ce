using System.Numerics;

namespace RumbleFlightTrainer;

internal enum ModifierKind
{
    Hold,
    Flick
}

/// <summary>
/// Zero in Reach, Kp, Kd, BreakSpeed or GroundedBreakSpeed means the model's built-in constant is
/// used instead.
/// </summary>
#if REPEATED_COPY // built from ModifierDrive.cs
internal readonly record struct ModifierDrive(
    ModifierKind Kind,
    Vector3 Head,
    Vector3 Hand,
    float ForceScale,
    Vector3 HeadVelocity = default,
    Vector3 HandVelocity = default,
    float GroundScale = 0.6f,
    Quaternion? TargetRotation = null,
    float Reach = 0f,
    float ReachOffset = 0f,
    float HeadOffset = 0f,
    float Kp = 0f,
    float Ki = 0f,
    float Kd = 0f,
    float BreakSpeed = 0f,
    float GroundedBreakSpeed = 0f);
#endif

/// <summary>
/// Vertical segment of half length HalfLength swept by Radius; the defaults give a full height of 2
/// × (0.6125 + 0.225) = 1.675.
/// </summary>
#if REPEATED_COPY // built from ModifierPath.cs
internal readonly record struct PlayerCapsule(
    Vector3 Center,
    float HalfLength = 0.6125f,
    float Radius = 0.225f);
#endif

/// <summary>
/// A null field means that event did not happen within the simulated time.
/// </summary>
#if REPEATED_COPY // built from ModifierPath.cs
internal readonly record struct ModifierPath(
    float? HoldBreakSeconds,
    float? PlayerContactSeconds);
#endif

internal static partial class ModifierPathModel
{
#if REPEATED_COPY // built from ModifierPath.cs
    public const float StepSeconds = 0.02f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    public const float Gravity = 9.81f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    public const float HoldSpringPerKg = 45f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    public const float HoldDampingPerKg = 7.7f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    public const float HoldReach = 3.46f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    public const float FlickSpringPerKg = 20f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    public const float FlickDampingPerKg = 2.4f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    public const float FlickReach = 3.7f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    public const float TargetLift = 0.36f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    public const float HoldBreakSpeed = 8f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    internal static bool UseRecordedGains = true;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    internal static float HoldSpringCalibration = 1f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    internal static float FlickSpringCalibration = 1.4f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    internal static float HoldDampingCalibration = 1f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    internal static float FlickDampingCalibration = 1f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    public const float HandMotionSeconds = 0.3f;
#endif
#if REPEATED_COPY // built from ModifierPath.cs
    public const float ContactExtentScale = 1.1f;
#endif

    public static Vector3 Target(ModifierDrive drive, float seconds = 0f)
    {
        // Extrapolation saturates at 0.3 s of velocity; at seconds = 0.3 the mix is 0.3 × (1 −
        // e⁻¹) ≈ 0.19.
        var handMix = HandMotionSeconds * (1f - MathF.Exp(-seconds / HandMotionSeconds));
        var head = drive.Head + drive.HeadVelocity * handMix;
        var hand = drive.Hand + drive.HandVelocity * handMix;
        var displacement = hand - head;
        if (drive.Reach > 0f)
        {
            var baseCenter = head + new Vector3(0f, drive.HeadOffset, 0f);
            var vector = hand - baseCenter;
            var distance = vector.Length();
            var heading = distance > 1e-5f ? vector / distance : Vector3.Zero;
            return baseCenter + drive.Reach * vector + 0.5f * drive.ReachOffset * heading;
        }
        var reach = drive.Kind == ModifierKind.Hold ? HoldReach : FlickReach;
        // A hold with the hand 0.5 m ahead of the head targets 1.73 m ahead and 0.36 m up.
        return head + reach * displacement + new Vector3(0f, TargetLift, 0f);
    }

#if REPEATED_COPY // built from ModifierPath.cs
    public static bool BreaksAt(ModifierKind kind, float speed) =>
        kind == ModifierKind.Hold && speed > HoldBreakSpeed;
#endif

#if REPEATED_COPY // built from ModifierPath.cs
    public static bool BreaksAt(in ModifierDrive drive, float speed, bool grounded)
    {
        if (drive.Kind != ModifierKind.Hold) return false;
        // The grounded limit applies only when grounded and positive, then BreakSpeed, then 8 m/s.
        var limit = grounded && drive.GroundedBreakSpeed > 0f ? drive.GroundedBreakSpeed
            : drive.BreakSpeed > 0f ? drive.BreakSpeed : HoldBreakSpeed;
        return speed >= limit;
    }
#endif

#if REPEATED_COPY // built from ModifierPath.cs
    public static float SpringPerKg(in ModifierDrive drive, float scale)
    {
        var hold = drive.Kind == ModifierKind.Hold;
        if (UseRecordedGains && drive.Kp > 0f)
        {
            var meter = hold ? 2500f : 1000f;
            // Kp 1 on a hold gives 1 × 2500 × 0.02 = 50 before scale and calibration.
            return drive.Kp * meter * StepSeconds * scale *
                (hold ? HoldSpringCalibration : FlickSpringCalibration);
        }
        return (hold ? HoldSpringPerKg : FlickSpringPerKg) * scale;
    }
#endif

#if REPEATED_COPY // built from ModifierPath.cs
    public static float DampingPerKg(in ModifierDrive drive, float scale)
    {
        var hold = drive.Kind == ModifierKind.Hold;
        if (UseRecordedGains && drive.Kd > 0f)
        {
            var meter = hold ? 2500f : 1000f;
            // Kd 1 on a hold gives 1 × 2500 × 0.0004 = 1 before scale and calibration.
            return drive.Kd * meter * StepSeconds * StepSeconds * scale *
                (hold ? HoldDampingCalibration : FlickDampingCalibration);
        }
        return (hold ? HoldDampingPerKg : FlickDampingPerKg) * scale;
    }
#endif

#if REPEATED_COPY // built from ModifierPath.cs
    public static float? Simulate(
        ModifierDrive drive,
        Vector3 center,
        Vector3 velocity,
        float mass,
        float seconds,
        Span<Vector3> offsets) => Simulate([drive], center, velocity, mass, seconds,
            offsets, null, 0f).HoldBreakSeconds;
#endif

#if REPEATED_COPY // built from ModifierPath.cs
    public static ModifierPath Simulate(
        ReadOnlySpan<ModifierDrive> drives,
        Vector3 center,
        Vector3 velocity,
        float mass,
        float seconds,
        Span<Vector3> offsets,
        PlayerCapsule? capsule,
        float contactExtent)
    {
        var position = center;
        float time = 0f;
        float? breakTime = null;
        float? contactTime = null;
        // A limit of 0 turns contact detection off.
        float limit = capsule is { } bounds ? bounds.Radius + ContactExtentScale * contactExtent : 0f;
        bool overlapping = capsule is { } played && Distance(played, position) >= limit;
        Vector3 finalPosition = center;
        for (int shot = 0; shot < offsets.Length; shot++)
        {
            // Samples are evenly spaced from 0 to seconds; a single sample sits at time 0 and
            // gives a zero offset.
            var trajectoryTime = offsets.Length > 1 ? seconds * shot / (offsets.Length - 1) : 0f;
            // Stepping stops once contact is found, so later samples repeat the last position.
            while (contactTime is null && time + 1e-6f < trajectoryTime)
            {
                // The final step is shortened to land exactly on the sample time.
                var step = MathF.Min(StepSeconds, trajectoryTime - time);
                var force = new Vector3(0f, -Gravity, 0f);
                foreach (var drive in drives)
                {
                    // A broken hold stops pulling; flick drives keep acting.
                    if (drive.Kind == ModifierKind.Hold && breakTime is not null)
                        continue;
                    var spring = SpringPerKg(drive, drive.ForceScale);
                    var damping = DampingPerKg(drive, drive.ForceScale);
                    force += spring * (Target(drive, time) - position) - damping * velocity +
                        new Vector3(0f, Gravity, 0f);
                    // Speed is checked before this step's update, so the recorded time is the
                    // step's start.
                    if (BreaksAt(drive, velocity.Length(), false))
                        breakTime ??= time;
                }

                // Velocity is updated before position, which then uses the new velocity.
                velocity += force * step;
                position += velocity * step;
                time += step;
                if (capsule is { } current)
                {
                    if (limit > 0f)
                    {
                        if (Distance(current, position) >= limit)
                            overlapping = true;
                        else if (overlapping)
                            contactTime = time;
                    }
                }
            }

            finalPosition = position;
            offsets[shot] = finalPosition - center;
        }
        return new ModifierPath(breakTime, contactTime);
    }
#endif

    private static float Distance(PlayerCapsule capsule, Vector3 point)
    {
        // Measures to the nearest point on the capsule's vertical axis segment.
        var y = Math.Clamp(point.Y - capsule.Center.Y, -capsule.HalfLength, capsule.HalfLength);
        return (point - new Vector3(capsule.Center.X, capsule.Center.Y + y,
            capsule.Center.Z)).Length();
    }
}
