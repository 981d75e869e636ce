using System;

namespace RumbleFlightTrainer;

/// <summary>
/// HUD text readability geometry: fixed TextMeshPro outline plus one invisible side-quad backing.
/// </summary>
internal static class HudTextOutline
{
    public const float ReferenceFontSize = 6.8f;
    public const float MaximumRequestedWidth = 2f;
    /// <summary>TMP's outline width reaches its 0.5 glyph-level clamp here.</summary>
    public const float MaxShaderWidth = .24f;

    /// <summary>Side dimension of the invisible backing, in metres.</summary>
    public static float BackingRadiusMeters(float requestedWidth, float smallestFontSize) =>
        MathF.Max(0f, requestedWidth - MaxShaderWidth * smallestFontSize / ReferenceFontSize) * .0008f;

    /// <summary>
    /// TMP input in UI units. Keeps glyph-level outline content below the API clamp, then caps
    /// the rendered bounding-box expansion for tiny readouts.
    /// </summary>
    public static float ShaderWidth(float referenceWidth, float fontSize, float weight, float smallestFontSize)
    {
        float contentCap = EffectiveExtent(referenceWidth, weight) * ReferenceFontSize;
        // Smaller fonts get a proportionally smaller cap, which limits box growth on tiny
        // readouts.
        float boundingCap = EffectiveExtent(MaxShaderWidth, weight) * MathF.Min(smallestFontSize, fontSize);
        float width = MathF.Min(contentCap, boundingCap) / fontSize;
        /* TMP divides by 1-2*width for values past this denominator pole. */
        return weight + 2 * width <= 1 ? width : MathF.Min(MaxShaderWidth, width * weight / (1 - 2 * width));
    }

    /// <summary>
    /// The divisor is at least 1, so the extent never exceeds the width.
    /// </summary>
    private static float EffectiveExtent(float width, float weight) =>
        width / MathF.Max(1, weight + 2 * width);
}
