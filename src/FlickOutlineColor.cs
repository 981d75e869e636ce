/*
 * Chooses an outline colour for a structure colour: the inverted colour when its luminance differs
 * enough from the original, and otherwise black or white.
 */
using System;

namespace RumbleFlightTrainer
{
    internal static class FlickOutlineColor
    {
        public const float MinLuminanceDifference = 0.25f;

        public static float Luminance(float r, float g, float b)
        {
            // Rec. 709 weights that sum to 1, so the inverted colour's luminance is 1 − L. The
            // difference is |1 − 2L|, which falls under 0.25 only when L is between 0.375 and
            // 0.625.
            return (0.2126f * r) + (0.7152f * g) + (0.0722f * b);
        }

        public static ValueTuple<float, float, float> For(
            float r,
            float g,
            float b)
        {
            var inverted = (r: 1 - r, g: 1 - g, b: 1 - b);
            float structureLuminance = Luminance(r, g, b);
            if (MathF.Abs(
                Luminance(inverted.r, inverted.g, inverted.b) - structureLuminance)
                >= MinLuminanceDifference)
            {
                return inverted;
            }

            // For mid-grey (0.5, 0.5, 0.5), the difference is 0 and L is not above 0.5, so the
            // result is white.
            return structureLuminance > 0.5f
                ? (0f, 0f, 0f)
                : (1f, 1f, 1f);
        }

        /// <summary>
        /// Reports the same condition under which For falls back to black or white.
        /// </summary>
        public static bool UsesGuard(float r, float g, float b)
        {
            float structureLuminance = Luminance(r, g, b);
            return MathF.Abs(
                Luminance(1 - r, 1 - g, 1 - b) - structureLuminance)
                < MinLuminanceDifference;
        }
    }
}
