/*
 * Turns horizontal motion (x, z) into a bearing in [0, 360) measured from +z toward +x, shows it
 * as whole degrees or one of eight compass labels, and places angular offsets across a strip
 * through HalfSpan and MarkX.
 */
using System;
using System.Globalization;
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>Heading derived from horizontal motion.</summary>
internal static class FighterHeading
{
    /// <summary>
    /// This is 0.05 squared, so a horizontal length of 0.05 or less keeps the previous bearing.
    /// </summary>
    public const float MinimumHorizontalSquared = 0.0025f;
    public const int DirectionInterval = 45;

    public static readonly HudFloatSetting WidthMeters = new(1.0f, 0.35f, 1.5f);
    public static readonly HudFloatSetting AngularSpanDegrees = new(0f, 0f, 140f);
    public static readonly HudFloatSetting VerticalOffset = new(0f, -0.30f, 0.30f);
    public static readonly HudFloatSetting DepthOffset = new(0f, -0.40f, 0.60f);
    private static readonly string[] Directions = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

    /// <summary>
    /// A span of 0 falls back to the angle the half width subtends at the depth: half width 0.5 at
    /// depth 1 gives about 26.57 degrees.
    /// </summary>
    public static float HalfSpan(float halfWidth, float depth, float angularSpan) =>
        angularSpan > 0f
            ? angularSpan / 2f
            : MathF.Atan2(halfWidth, depth) * (180f / MathF.PI);

    /// <summary>
    /// An offset equal to the half span lands at the half width; with that 26.57-degree example, 10
    /// degrees lands near 0.176.
    /// </summary>
    public static float MarkX(float deltaDegrees, float halfSpan, float halfWidth) =>
        halfWidth * MathF.Tan(deltaDegrees * (MathF.PI / 180f)) /
        MathF.Tan(halfSpan * (MathF.PI / 180f));

    /// <summary>
    /// Keeps the prior value while the horizontal displacement is below the minimum.
    /// </summary>
    public static float? Bearing(float x, float z, float? previous) =>
        !float.IsFinite(x) || !float.IsFinite(z) ||
        (x * x) + (z * z) <= MinimumHorizontalSquared
            ? previous
            : Wrap(MathF.Atan2(x, z) * (180f / MathF.PI));

    /// <summary>Wraps integer degrees into the range 0 to 359.</summary>
    public static int WrapDegrees(int degrees) => ((degrees % 360) + 360) % 360;

    public static string Format(float bearing) =>
        WrapDegrees((int)MathF.Floor(bearing + 0.5f)).ToString(CultureInfo.InvariantCulture) + "°";

    public static string Direction(float bearing) =>
        Directions[(int)MathF.Floor((bearing + 22.5f) / DirectionInterval) % Directions.Length];

    private static float Wrap(float bearing)
    {
        var wrapped = bearing < 0f ? bearing + 360f : bearing;
        // A tiny negative angle plus 360 can round to exactly 360f, which becomes 0.
        return wrapped >= 360f ? 0f : wrapped;
    }
}
