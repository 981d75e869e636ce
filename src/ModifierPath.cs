/*
 * Predicts a pushed or held object's path by stepping gravity plus a spring-and-damper pull toward
 * a per-drive target in fixed Euler steps. Target extrapolates head and hand motion, SpringPerKg
 * and DampingPerKg choose recorded or constant gains, and BreaksAt decides when a hold lets go.
 * Simulate fills caller-supplied offset samples and reports the first hold break and the first
 * entry into the player capsule. The static calibration fields are shared settings read on every
 * step.
 */
using System;
using System.Numerics;

namespace RumbleFlightTrainer;

internal readonly record struct PlayerCapsule(
    Vector3 Center,
    float HalfLength = 0.6125f,
    float Radius = 0.225f);

internal readonly record struct ModifierPath(
    float? HoldBreakSeconds,
    float? PlayerContactSeconds);

internal static partial class ModifierPathModel
{
    public const float StepSeconds = 0.02f;
    public const float Gravity = 9.81f;
    public const float HoldSpringPerKg = 45f;
    public const float HoldDampingPerKg = 7.7f;
    public const float HoldReach = 3.46f;
    public const float FlickSpringPerKg = 20f;
    public const float FlickDampingPerKg = 2.4f;
    public const float FlickReach = 3.7f;
    public const float TargetLift = 0.36f;
    public const float HoldBreakSpeed = 8f;
    public const float HandMotionSeconds = 0.3f;
    public const float ContactExtentScale = 1.1f;

    internal static bool UseRecordedGains = true;
    internal static float HoldSpringCalibration = 1f;
    internal static float FlickSpringCalibration = 1.4f;
    internal static float HoldDampingCalibration = 1f;
    internal static float FlickDampingCalibration = 1f;

    /// <summary>
    /// Levels off at HandMotionSeconds, so for non-negative times velocities are projected less
    /// than 0.3 s ahead; 0.3 s of elapsed time gives about 0.19.
    /// </summary>
    public static float Travel(float seconds) =>
        HandMotionSeconds * (1f - MathF.Exp(-seconds / HandMotionSeconds));

#if REPEATED_COPY // built from ModifierPathModel.cs
    public static Vector3 Target(ModifierDrive drive, float seconds = 0f)
    {
        float travel = Travel(seconds);
        Vector3 head = drive.Head + drive.HeadVelocity * travel;
        Vector3 hand = drive.Hand + drive.HandVelocity * travel;
        if (drive.Reach > 0f)
            return ConstructPosition(head, hand, drive.HeadOffset, drive.Reach,
                drive.ReachOffset);
        float reach = (int)drive.Kind == (int)ModifierKind.Hold ? HoldReach : FlickReach;
        return head + reach * (hand - head) + new Vector3(0f, TargetLift, 0f);
    }
#endif

    /// <summary>
    /// Scales the whole head-to-hand difference by reach and adds half of reachOffset along its
    /// unit direction: hand (0,0,0.5) from a head at the origin with headOffset 0, reach 2 and
    /// reachOffset 1 gives (0,0,1) + (0,0,0.5) = (0,0,1.5).
    /// </summary>
    public static Vector3 ConstructPosition(Vector3 head, Vector3 hand, float headOffset,
        float reach, float reachOffset)
    {
        Vector3 origin = head + new Vector3(0f, headOffset, 0f);
        Vector3 difference = hand - origin;
        float distance = difference.Length();
        Vector3 direction = distance > 1e-5f ? difference / distance : Vector3.Zero;
        return origin + reach * difference + 0.5f * reachOffset * direction;
    }

    public static bool BreaksAt(ModifierKind kind, float speed)
    {
        return kind == ModifierKind.Hold && speed > HoldBreakSpeed;
    }

    public static bool BreaksAt(in ModifierDrive drive, float speed, bool grounded)
    {
        if (drive.Kind != ModifierKind.Hold) return false;
        // A positive grounded speed wins when grounded, then a positive drive speed, then the
        // default of 8; Simulate always passes false for grounded.
        float breakSpeed = grounded && drive.GroundedBreakSpeed > 0f ? drive.GroundedBreakSpeed :
            drive.BreakSpeed > 0f ? drive.BreakSpeed : HoldBreakSpeed;
        return speed >= breakSpeed;
    }

    public static float SpringPerKg(in ModifierDrive drive, float scale)
    {
        bool hold = drive.Kind == ModifierKind.Hold;
        // Hold Kp 1 gives 1*2500*0.02 = 50 before scale and calibration; flick Kp 1 gives
        // 1000*0.02*1.4 = 28 at the default calibration.
        if (UseRecordedGains && drive.Kp > 0f)
            return drive.Kp * (hold ? 2500f : 1000f) * StepSeconds * scale *
                   (hold ? HoldSpringCalibration : FlickSpringCalibration);
        return (hold ? HoldSpringPerKg : FlickSpringPerKg) * scale;
    }

    public static float DampingPerKg(in ModifierDrive drive, float scale)
    {
        bool hold = drive.Kind == ModifierKind.Hold;
        // Multiplies by the step squared: hold Kd 1 gives 2500*0.0004 = 1, and flick Kd 1 gives
        // 0.4 before scale and calibration.
        if (UseRecordedGains && drive.Kd > 0f)
            return drive.Kd * (hold ? 2500f : 1000f) * StepSeconds * StepSeconds * scale *
                   (hold ? HoldDampingCalibration : FlickDampingCalibration);
        return (hold ? HoldDampingPerKg : FlickDampingPerKg) * scale;
    }

    public static unsafe float? Simulate(
        ModifierDrive drive,
        Vector3 center,
        Vector3 velocity,
        float mass,
        float seconds,
        Span<Vector3> offsets) =>
        Simulate(new ReadOnlySpan<ModifierDrive>(&drive, 1), center, velocity, mass, seconds, offsets,
            null, 0f).HoldBreakSeconds;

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
        Vector3 position = center;
        float time = 0f;
        float? holdBreak = null;
        float? contactTime = null;
        // An extent of 0.2 gives 0.225 + 0.22 = 0.445.
        float contactDistance = capsule is null
            ? 0f
            : capsule.Value.Radius + ContactExtentScale * contactExtent;
        // Contact counts only after the path has been outside that distance, so an object that
        // starts inside is reported only after it leaves and re-enters.
        bool inRange = capsule is { } initialCapsule && Distance(initialCapsule, position) >= contactDistance;
        for (int output = 0; output < offsets.Length; output++)
        {
            // Five offsets over 1 s sample 0, 0.25, 0.5, 0.75 and 1; a single offset samples time
            // 0.
            float sampleTime = offsets.Length > 1 ? seconds * output / (offsets.Length - 1) : 0f;
            // After contact, stepping stops and later samples repeat the contact position.
            while (contactTime is null && time + 1e-6f < sampleTime)
            {
                // Reaching 0.25 takes twelve 0.02 steps and a final 0.01 step; the 1e-6 slack
                // skips tiny rounding leftovers.
                float step = MathF.Min(StepSeconds, sampleTime - time);
                Vector3 acceleration = new(0f, -Gravity, 0f);
                foreach (var drive in drives)
                {
                    if (drive.Kind == ModifierKind.Hold && holdBreak.HasValue) continue;
                    float scale = drive.ForceScale;
                    float spring = SpringPerKg(in drive, scale);
                    float damping = DampingPerKg(in drive, scale);
                    // Each active drive adds Gravity back upward, so a single active drive cancels
                    // the downward starting value.
                    acceleration += spring * (Target(drive, time) - position) - damping * velocity +
                                    new Vector3(0f, Gravity, 0f);
                    // Uses the speed before this step's update and records the step's start time.
                    if (BreaksAt(in drive, velocity.Length(), false) && holdBreak is null)
                        holdBreak = time;
                }

                velocity += acceleration * step;
                position += velocity * step;
                time += step;
                if (capsule is { } movingCapsule && contactDistance > 0f)
                {
                    if (Distance(movingCapsule, position) >= contactDistance) inRange = true;
                    else if (inRange) contactTime = time;
                }
            }
            offsets[output] = position - center;
        }

        return new ModifierPath(holdBreak, contactTime);
    }

    /// <summary>
    /// Finds the nearest point on the vertical axis segment: center y 1 and point y 2 clamp to y
    /// 1.6125. The radius is part of the caller's threshold.
    /// </summary>
#if REPEATED_COPY // built from ModifierPathModel.cs
    private static float Distance(PlayerCapsule capsule, Vector3 point)
    {
        float y = Math.Clamp(point.Y - capsule.Center.Y, -capsule.HalfLength, capsule.HalfLength);
        return (point - new Vector3(capsule.Center.X, capsule.Center.Y + y, capsule.Center.Z)).Length();
    }
#endif
}
