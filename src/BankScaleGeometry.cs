/*
 * Builds a flat bank indicator whose arc circles (0, radius) with zero bank at the origin, its
 * lowest point. It provides the arc, ticks, and a triangular pointer held at ±60 degrees.
 */
using System;
using System.Numerics;

namespace RumbleFlightTrainer
{
    internal static class BankScaleGeometry
    {
        public const float MaxDegrees = 60.0f;
        public const float ArcDegrees = MaxDegrees + 5.0f;
        public const float LongTick = 0.012f;
        public const float ShortTick = 0.007f;
        public static readonly HudFloatSetting RadiusMeters = new HudFloatSetting(0.20f, 0.05f, 0.50f);
        public static readonly float[] TickDegrees = {-60, -45, -30, -20, -10, 0, 10, 20, 30, 45, 60};

        // Point on the arc around (0, radius); zero degrees lies at the origin.
        public static Vector2 Point(float degrees, float radius, float radialOffset = 0.0f)
        {
            float rad = degrees * MathF.PI / 180.0f;
            // Positive offsets move away from the centre. Example: 0 degrees gives (0,0), and 90
            // gives (radius, radius).
            return new Vector2(0, radius) + new Vector2(MathF.Sin(rad), -MathF.Cos(rad))
                * (radius + radialOffset);
        }

        public static Vector2[] Arc(float radius, int segments = 48)
        {
            var arc = new Vector2[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                // 48 segments give 49 points from -65 to 65, about 2.7 degrees apart.
                arc[i] = Point(-ArcDegrees + 2.0f * ArcDegrees * i / segments, radius, 0f);
            }
            return arc;
        }

        public static (Vector2 Outer, Vector2 Inner) Tick(float degrees, float radius)
        {
            // Multiples of 30 (0, ±30, ±60) get long ticks; 10, 20 and 45 get short ones. The
            // second point lies farther from the centre by the tick length.
            float length = Math.Abs(degrees) % 30f == 0f ? LongTick : ShortTick;
            return (Point(degrees, radius, 0f), Point(degrees, radius, length));
        }

        // The pointer is a closed triangle pointing at the arc. Beyond the
        // limit it holds at the limit and the reading is flagged off scale.
        public static (Vector2[] Segments, bool OffScale) Pointer(float bankDegrees, float radius)
        {
            // NaN is not flagged and draws at zero; infinities are flagged and also draw at zero.
            bool offScale = Math.Abs(bankDegrees) > MaxDegrees;
            float d = Math.Clamp(float.IsFinite(bankDegrees) ? bankDegrees : 0f,
                -MaxDegrees, MaxDegrees);
            // Tip and butt sit inside the arc. The tangent from a ±1 degree chord is scaled to a
            // 0.006 half-width, and the first point is repeated to close the triangle.
            var tip = Point(d, radius, -0.003f);
            var butt = Point(d, radius, -0.015f);
            var tangent = Point(d + 1f, radius, 0f) - Point(d - 1f, radius, 0f);
            tangent = Vector2.Normalize(tangent) * 0.006f;
            return (new[] { butt - tangent, tip, butt + tangent, butt - tangent }, offScale);
        }
    }
}
