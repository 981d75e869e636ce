/*
 * Holds the tuning values and small formulas a HUD uses to decide whether to show a fighter's
 * flight path, which way it points and how to draw it. It also holds a per-tick motion snapshot
 * and a signed one-decimal text formatter. A HudMotionSample supplies speed to IsMoving and world
 * velocity to Direction. The unit vector from Direction is then tested against the gaze cone by
 * InView. SamplePath fills a caller-owned span with displacements from a HitWarningMotion.
 * Non-finite input becomes null or a dash instead of propagating.
 */
using System;
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>Local fighter flight path and apparent-scale formulas.</summary>
internal static class FighterFlightPath
{
    public const float ShowAboveMetersPerSecond = 0.25f;
    public const float HideBelowMetersPerSecond = 0.15f;
    public const float MaxGazeAngleDegrees = 45f;
    private const float ReferenceDistanceMeters = 1f;

    public static readonly HudFloatSetting DistanceMeters = new(5f, 1f, 20f);
    public static readonly HudFloatSetting HeldSeconds = new(1f, 0f, 5f);
    public static readonly HudFloatSetting HeldSizeMeters = new(.021f, .01f, .08f);
    public static readonly HudFloatSetting PathSeconds = new(1f, .2f, 3f);
    public static readonly HudFloatSetting ProjectionInterval = new(.5f, .1f, 1f);
    public static readonly HudFloatSetting ProjectionOpacity = new(.5f, .05f, 1f);
    public static readonly HudFloatSetting PredictionTicks = new(1f, 1f, 5f);
    public static readonly HudFloatSetting ProjectionLineScale = new(3f, 1f, 10f);
    public static readonly HudFloatSetting ProjectionOutlineScale = new(2f, 0f, 10f);
    public static readonly HudFloatSetting PathThickness = new(.002f, .0005f, .008f);
    public static readonly HudFloatSetting PathOutline = new(.0005f, 0f, .004f);
    public const int PathSamples = 24;
    public const float PhysicsHudRadiusMeters = .25f;
    public static readonly HudFloatSetting SizeMeters = new(.03f, .01f, .08f);
    /// <summary>
    /// With a 1 m reference this returns the distance unchanged, so 5 m gives a scale of 5.
    /// </summary>
    public static float ApparentScale(float distanceMeters) => distanceMeters / ReferenceDistanceMeters;
    public static Vector3? Direction(Vec3 velocity)
    {
        var (x, y, z) = velocity;
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) return null;
        // Squares are summed in double so large float components cannot overflow. A zero vector
        // has no direction and yields null. For example, (3, 0, 4) has magnitude 5 and gives (0.6,
        // 0, 0.8).
        double magnitude = Math.Sqrt((double)x * x + (double)y * y + (double)z * z); if (magnitude <= 0) return null;
        return new((float)(x / magnitude), (float)(y / magnitude), (float)(z / magnitude));
    }
    /// <summary>
    /// The gap between the two thresholds prevents flicker: at 0.2 m/s a hidden path stays hidden
    /// (not above 0.25) and a shown one stays shown (at least 0.15). A null speed is never moving.
    /// </summary>
    public static bool IsMoving(double? speedMetersPerSecond, bool wasShown) => speedMetersPerSecond is double value && (wasShown ? value >= HideBelowMetersPerSecond : value > ShowAboveMetersPerSecond);
    /// <summary>
    /// Times are evenly spaced from 0 to seconds inclusive, so 24 samples over 1 s use i/23 s. A
    /// one-slot span gets only t = 0, which avoids dividing by zero, and an empty span is left
    /// untouched.
    /// </summary>
    public static void SamplePath(HitWarningMotion motion, float seconds, Span<Vector3> offsets) { for (int index = 0; index < offsets.Length; index++) offsets[index] = motion.Displacement(offsets.Length > 1 ? seconds * index / (offsets.Length - 1) : 0); }
    /// <summary>
    /// A null last step, or one later than now, never counts as held.
    /// </summary>
    public static bool HeldRecently(double nowSeconds, double? lastStepSeconds, double retainSeconds) => lastStepSeconds is double last && nowSeconds >= last && nowSeconds - last <= retainSeconds;
    /// <summary>
    /// This is an angle test only for unit vectors: the dot product must reach cos 45°, about
    /// 0.707.
    /// </summary>
    public static bool InView(Vector3 direction, Vector3 gazeForward) => Vector3.Dot(direction, gazeForward) >= MathF.Cos(MaxGazeAngleDegrees * MathF.PI / 180);
}

internal readonly record struct HudMotionSample(long Tick, TraceStamp Stamp, Pose BodyWorldPose, Vec3 LinearVelocityWorld)
{
    public const double MaxAgeSeconds = .25;
    /// <summary>
    /// A stamp ahead of now counts as stale, as does one more than 0.25 s old.
    /// </summary>
    public bool IsFresh(double now) => now >= Stamp.TimeSeconds && now - Stamp.TimeSeconds <= MaxAgeSeconds;
    public float? ClimbMetersPerSecond =>
        float.IsFinite(LinearVelocityWorld.Y) ? LinearVelocityWorld.Y : null;
    public (float? X, float? Z) WorldLocationMeters
    {
        get
        {
            // Each axis is checked on its own, so one non-finite coordinate nulls only that axis.
            var (x, _, z) = BodyWorldPose.Position;
            float? worldX = float.IsFinite(x) ? x : null;
            float? worldZ = float.IsFinite(z) ? z : null;
            return (worldX, worldZ);
        }
    }
    public double? SpeedMetersPerSecond
    {
        get
        {
            var (x, y, z) = LinearVelocityWorld;
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) return null;
            return Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
        }
    }
}

/// <summary>Local climb-rate presentation formula.</summary>
internal static class FighterClimbRate
{
    public static string Format(float? metresPerSecond) => HudSignedDecimal.Format(metresPerSecond);
}

internal static class HudSignedDecimal
{
    public static string Format(float? value)
    {
        if (value is not float raw || !float.IsFinite(raw)) return "—";
        // Rounding happens before the sign and zero checks, so -0.04 prints "0.0" rather than
        // "-0.0".
        double rounded = Math.Round(raw, 1);
        if (rounded == 0) return "0.0";
        // For example, 12.34 gives "+12.3". From 1000 up the output is scientific, so 1234.5 gives
        // "+1.2E+3".
        string text = Math.Abs(rounded).ToString(Math.Abs(rounded) < 1000 ? "F1" : "0.0E+0", System.Globalization.CultureInfo.InvariantCulture);
        return (rounded > 0 ? "+" : "-") + text;
    }
}
