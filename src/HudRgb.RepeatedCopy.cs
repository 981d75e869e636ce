/*
 * Holds a 24-bit RGB color, read from hex text or a legacy preset name and printed as uppercase
 * #RRGGBB.
 */
using System;
using System.Globalization;

namespace RumbleFlightTrainer;

internal readonly record struct HudRgb(byte R, byte G, byte B)
{
    public static HudRgb? FromLegacyPreset(string value)
    {
        // Names match ignoring case; IsDefined rejects numeric text such as "5", which TryParse
        // accepts though no preset has that value.
        if (!Enum.TryParse<LegacyColorPreset>(value, true, out var preset)
            || !Enum.IsDefined(preset))
            return null;

        return FromRgb((uint)preset);
    }

    private static HudRgb FromRgb(uint rgb) =>
        new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    public override string ToString() =>
        $"#{R:X2}{G:X2}{B:X2}";

    public static bool TryParse(string? text, out HudRgb color)
    {
        var value = text.AsSpan().Trim();
        if (!value.IsEmpty && value[0] == '#') value = value[1..];
        color = default;
        // Needs exactly six hex digits after trimming and an optional '#'; null text or any
        // failure leaves color black.
        if (value.Length != 6
            || !uint.TryParse(value,
                NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture,
                out var rgb)) return false;

        color = FromRgb(rgb);
        return true;
    }

    /// <summary>
    /// Each value packs R, G and B, so Amber 0xFFBF00 gives 255, 191, 0.
    /// </summary>
    private enum LegacyColorPreset
    {
        Mint = 0xB8FFE0,
        Green = 0x00FF00,
        White = 0xFFFFFF,
        Amber = 0xFFBF00,
        Orange = 0xFF8000,
        Red = 0xFF0000,
        Yellow = 0xFFFF00,
        Cyan = 0x00FFFF,
        Blue = 0x0080FF,
        Pink = 0xFF80C0,
        Black = 0x000000,
    }
}
