/*
 * Maps a value onto a signed bar offset and measures how far a region reaches from a start point
 * along one axis. The reach search uses fixed first-step, reach and precision constants. Positions
 * are floored into whole cells so that positions in the same cell can share one probe result.
 */
using System;

namespace RumbleFlightTrainer
{
    internal static class ElevationMarkers
    {
        public const float Offset = 0.00f;
        public const float DepthOffset = 0.00f;
        public const double GroundIntervalSeconds = 0.1;
        public const float GroundMoveMeters = 0.25f;
        public const float ProbeFirstStepMeters = 1.0f;
        public const float ProbeReachMeters = 2048.0f;
        public const float ProbePrecisionMeters = 0.01f;
        public const float ProbeCellMeters = 1.0f;
        public static readonly HudFloatSetting BarLength = new HudFloatSetting(0.30f, 0.10f, 0.60f);

        // Places a value between lower and upper on a bar, where half length is either end.
        public static float? BarPosition(float? value, float lower, float upper, float halfLength)
        {
            // Returns null for a missing or non-finite value or bound, or for an empty or inverted
            // range. Example: lower 0, upper 10, value 2.5 and half length 0.15 give t 0.25 and an
            // offset of -0.075; values past either bound clamp to that end.
            if (!value.HasValue || !float.IsFinite(value.Value)
                || !float.IsFinite(lower) || !float.IsFinite(upper) || upper <= lower)
            {
                return null;
            }
            float t = Math.Clamp((value.Value - lower) / (upper - lower), 0.0f, 1.0f);
            return (2.0f * t - 1.0f) * halfLength;
        }

        // Doubles the step until the probe leaves the region, then bisects
        // to the last point that is still inside.
        public static float? FindLimit(float start, int direction, Func<float, bool> contains)
        {
            if (!float.IsFinite(start) || (direction != -1 && direction != 1) || !contains(start))
            {
                return null;
            }
            float lower = 0.0f;
            float upper = ProbeFirstStepMeters;
            // Probes at 1, 2, 4 and so on metres out; if the point 2048 m out is still inside,
            // upper becomes 4096 and the search returns null.
            while (contains(start + direction * upper))
            {
                lower = upper;
                upper *= 2.0f;
                if (upper > ProbeReachMeters)
                {
                    return null;
                }
            }
            // Lower stays inside and upper outside until they are within 0.01 m. Example: for a
            // region inside up to 3.3 m, probes at 1 and 2 pass and 4 fails, then midpoints narrow
            // 2..4 toward 3.3.
            while (upper - lower > ProbePrecisionMeters)
            {
                float midpoint = (lower + upper) / 2.0f;
                if (contains(start + direction * midpoint))
                {
                    lower = midpoint;
                }
                else
                {
                    upper = midpoint;
                }
            }
            return start + direction * lower;
        }

        // Two player positions whose floored cells match need the same query.
        public static (int X, int Z) ProbeCell(float x, float z)
            => ((int)MathF.Floor(x / ProbeCellMeters), (int)MathF.Floor(z / ProbeCellMeters));
    }
}
