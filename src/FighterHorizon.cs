/*
 * Lays out the horizon line of the head-up display: it scales strokes against a 0.84 m reference
 * depth and gives the points of each half of a level horizon arc.
 */
using System;
using System.Numerics;

namespace RumbleFlightTrainer;

internal static class FighterHorizon
{
    public const float ReferenceDepthMeters = 0.84f;
    public const int HalfSegments = 48;

    public static readonly HudFloatSetting DistanceMeters = new HudFloatSetting(10f, 1f, 100f);
    public static readonly HudFloatSetting ArcDegrees = new HudFloatSetting(15f, 1f, 210f);
    public static readonly HudFloatSetting CenterGapDegrees = new HudFloatSetting(5f, 0f, 90f);

    /// <summary>
    /// At 10 m strokes scale by 10 / 0.84 ≈ 11.9, so they look as wide as at the reference depth.
    /// </summary>
    public static float StrokeScale(float distanceMeters) => distanceMeters / ReferenceDepthMeters;

    // One side of the horizon arc, from the center gap out to half the arc, at the given distance ahead.
    public static Vector3[] HalfArc(float distanceMeters, float arcDegrees, float gapDegrees, bool left)
    {
        var outer = Math.Clamp(arcDegrees, 0f, 360f) / 2f * MathF.PI / 180f;
        var inner = Math.Clamp(gapDegrees, 0f, 360f) / 2f * MathF.PI / 180f;
        // Returns null when the gap covers the arc, e.g. a 5° gap with a 5° arc; the defaults of
        // 15° and 5° span 2.5° to 7.5° on each side.
        if (inner >= outer) return null;
        var points = new Vector3[HalfSegments + 1];
        var side = left ? -1f : 1f;
        for (var i = 0; i <= HalfSegments; i++)
        {
            var angle = inner + (outer - inner) * i / HalfSegments;
            points[i] = new Vector3(side * distanceMeters * MathF.Sin(angle), 0f, distanceMeters * MathF.Cos(angle));
        }
        return points;
    }
}
