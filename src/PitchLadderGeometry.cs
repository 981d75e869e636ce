/*
 * Lays out pitch ladder and attitude marker geometry in a frame where +Z is the ladder heading, +Y
 * is up and azimuth grows toward +X. Unit directions from elevation and azimuth are scaled by a
 * caller-given distance into points. Rungs are chosen by nearness to the current pitch, and the
 * marker's wings are rolled by bank around its centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace RumbleFlightTrainer
{
    internal static class PitchLadderGeometry
    {
        // A rung is one solid stroke per half above the horizon and three short
        // dashes per half below it, each half ending in a tip toward the horizon.
        public const float SpacingDegrees = 10.0f;
        public const float GapFraction = 0.35f;
        public const float TipDegrees = 1.2f;
        public const int DashesPerHalf = 3;
        public const float DashFill = 0.6f;
        public const int SegmentsPerStroke = 6;
        public static readonly HudFloatSetting WidthDegrees = new HudFloatSetting(15.0f, 4.0f, 90.0f);
        public static readonly HudFloatSetting MarkerSizeDegrees = new HudFloatSetting(3.0f, 1.0f, 10.0f);
        public static readonly HudFloatSetting VisibleRungs = new HudFloatSetting(3.0f, 0.0f, 17.0f);

        // Rung elevations at each multiple of the spacing above and below the horizon.
        public static float[] Elevations(float spacingDegrees)
        {
            // Non-finite spacing falls back to 10 degrees, and spacing is clamped to 1..90. The
            // loop stops short of ±90 and never adds the horizon. Example: spacing 10 gives the 16
            // values -80..-10 and 10..80 in ascending order; spacing 90 gives an empty array.
            float spacing = Math.Clamp(float.IsFinite(spacingDegrees) ? spacingDegrees : SpacingDegrees,
                1.0f, 90.0f);
            var values = new List<float>();
            for (int i = 1; i * spacing < 89.999f; i++)
            {
                values.Add(i * spacing);
                values.Add(-i * spacing);
            }
            values.Sort();
            return values.ToArray();
        }

        public static Vector3 Direction(float azimuthDegrees, float elevationDegrees)
        {
            float az = azimuthDegrees * MathF.PI / 180.0f;
            float el = elevationDegrees * MathF.PI / 180.0f;
            // Azimuth 0 and elevation 0 give (0,0,1); azimuth 90 gives (1,0,0).
            return new Vector3(
                MathF.Cos(el) * MathF.Sin(az),
                MathF.Sin(el),
                MathF.Cos(el) * MathF.Cos(az));
        }

        public static List<Vector3[]> Rung(float elevationDegrees, float widthDegrees, float distance)
        {
            // Each half runs from the gap out to half the width. Example: width 15 gives half 7.5
            // and gap 2.625; below the horizon the 4.875-degree span splits into three
            // 1.625-degree steps, each filled for 0.975 degrees. Each stroke is sampled at
            // constant elevation, so it follows the curve.
            float half = widthDegrees / 2.0f;
            float gap = half * GapFraction;
            bool below = elevationDegrees < 0f;
            var polylines = new List<Vector3[]>();
            foreach (float sign in new[] { -1f, 1f })
            {
                int dashes = below ? DashesPerHalf : 1;
                float step = (half - gap) / dashes;
                for (int j = 0; j < dashes; j++)
                {
                    float from = gap + step * j;
                    float to = from + step * (below ? DashFill : 1f);
                    var polyline = new Vector3[SegmentsPerStroke + 1];
                    for (int k = 0; k <= SegmentsPerStroke; k++)
                    {
                        polyline[k] = distance * Direction(
                            sign * (from + (to - from) * k / SegmentsPerStroke), elevationDegrees);
                    }
                    polylines.Add(polyline);
                }
                // The tip moves 1.2 degrees toward the horizon. At elevation 0, Sign is 0, so the
                // tip has zero length. Each half adds one or three strokes plus this tip.
                float tipElevation = elevationDegrees - MathF.Sign(elevationDegrees) * TipDegrees;
                polylines.Add(new[] {
                    distance * Direction(sign * half, elevationDegrees),
                    distance * Direction(sign * half, tipElevation) });
            }
            return polylines;
        }

        // Rungs nearest the pitch; the horizon slot counts toward the total but is not returned.
        public static float[] VisibleElevations(float pitchDegrees, float spacingDegrees, int count)
        {
            float[] slots = Elevations(spacingDegrees);
            if (count <= 0)
            {
                return slots;
            }
            // Non-finite pitch counts as 0. The horizon competes for a slot, ties go to the lower
            // slot, and the horizon is then dropped. Example: pitch 12 with count 3 takes 10, 20
            // and 0, giving [10, 20]; pitch 0 with count 3 takes 0, -10 and 10, giving [-10, 10].
            float pitch = float.IsFinite(pitchDegrees) ? Math.Clamp(pitchDegrees, -90f, 90f) : 0f;
            return slots.Append(0f)
                .OrderBy(slot => MathF.Abs(slot - pitch))
                .ThenBy(slot => slot)
                .Take(count)
                .Where(slot => slot != 0f)
                .OrderBy(slot => slot)
                .ToArray();
        }

        public static bool ShowLadder(bool hasReading)
        {
            return hasReading;
        }

        // Heading from the travel when facing travel, otherwise from the head; the
        // previous heading is kept when the direction is nearly vertical.
        public static float LadderYaw(SlipBallFaceOrientation orientation,
            Vector3? travel, Vector3 headForward, float previousYaw)
        {
            Vector3 direction = orientation == SlipBallFaceOrientation.Travel && travel.HasValue
                ? travel.Value
                : headForward;
            // Horizontal length squared must exceed 0.0025, a length of 0.05. The negated test
            // also keeps the previous yaw when the direction holds NaN. Yaw 0 lies along +Z and 90
            // along +X.
            if (!(direction.X * direction.X + direction.Z * direction.Z > 0.0025f))
            {
                return previousYaw;
            }
            return MathF.Atan2(direction.X, direction.Z) * 180f / MathF.PI;
        }

        // Azimuth from the ladder heading, within -180 to 180 degrees.
        // East (+X) is the increasing-azimuth side.
        public static float RelativeAzimuth(Vector3 worldDirection, float ladderYawDegrees)
        {
            float azimuth = MathF.Atan2(worldDirection.X, worldDirection.Z) * 180f / MathF.PI
                - ladderYawDegrees;
            // The double modulo folds negative angles into 0..360, and then the range becomes
            // -180..180. Example: an azimuth of -170 with yaw 20 gives -190, then 170.
            azimuth = (azimuth % 360f + 360f) % 360f;
            return azimuth > 180f ? azimuth - 360f : azimuth;
        }

        // Centre, left wing and right wing chevrons, in ladder coordinates.
        // The wings are rolled by the bank angle around the marker centre.
        public static (Vector3 Center, Vector3[] Left, Vector3[] Right, bool OffScale) Marker(
            float relativeAzimuthDegrees, SlipBallAttitude attitude,
            float widthDegrees, float sizeDegrees, float distance)
        {
            float half = widthDegrees / 2.0f;
            bool offScale = MathF.Abs(relativeAzimuthDegrees) > half;
            float azimuth = Math.Clamp(relativeAzimuthDegrees, -half, half);
            float pitch = Math.Clamp(attitude.PitchDegrees, -89.9f, 89.9f);
            float az = azimuth * MathF.PI / 180.0f;
            float el = pitch * MathF.PI / 180.0f;
            // The azimuth is clamped to the ladder width and flagged off scale past it; pitch is
            // held within ±89.9.
            var center = distance * Direction(azimuth, pitch);
            // Screen axes at the marker's direction.
            var screenRight = new Vector3(MathF.Cos(az), 0f, -MathF.Sin(az));
            // These axes are the derivatives of Direction along azimuth and elevation, the latter
            // scaled to unit length, so they lie in the view plane at the marker.
            var screenUp = new Vector3(-MathF.Sin(el) * MathF.Sin(az), MathF.Cos(el), -MathF.Sin(el) * MathF.Cos(az));
            var (sin, cos) = MathF.SinCos(attitude.BankDegrees * MathF.PI / 180.0f);
            // Rotates the right and up axes by the bank; drop stays perpendicular to the wing and
            // points downward in the rolled frame. At bank 0, wing is screenRight and drop is
            // -screenUp.
            var wing = screenRight * cos - screenUp * sin;
            var drop = -(screenUp * cos + screenRight * sin);
            // Converts the angular marker size into a length at the given distance. Each wing runs
            // from 0.35 size to the full size, then hooks down by 0.3 size.
            float size = distance * MathF.Tan(sizeDegrees * MathF.PI / 180.0f);
            Vector3[] Wing(float side) => new[] {
                center + wing * (side * size * GapFraction),
                center + wing * (side * size),
                center + wing * (side * size) + drop * (size * 0.3f) };
            return (center, Wing(-1f), Wing(1f), offScale);
        }
    }
}
