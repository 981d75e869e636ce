/*
 * Holds a 24-bit colour and converts it to and from text. TryParse reads six hex digits, and
 * ToString writes the same #RRGGBB form back. FromLegacyPreset maps old colour names through a
 * private enum whose values are packed RGB integers, and both readers end in FromRgb.
 */
using System;
using System.Globalization;

namespace RumbleFlightTrainer;

/// <summary>
/// 24-bit RGB color shared by every HUD visual.
/// </summary>
internal readonly record struct HudRgb(byte R, byte G, byte B)
{
    /// <summary>
    /// Converts the older preset color names.
    /// </summary>
    public static HudRgb? FromLegacyPreset(string? value)
    {
        // Enum.TryParse also accepts numbers and comma-joined names, so IsDefined keeps only
        // results equal to a member. Null or unknown text gives null.
        if (!Enum.TryParse(value, ignoreCase: true, out LegacyColorPreset preset) || !Enum.IsDefined(preset))
        {
            return null;
        }

        return FromRgb((uint)preset);
    }

    /// <summary>
    /// Splits a packed integer by shifts. For example, 0x1A2B3C gives R 0x1A, G 0x2B and B 0x3C,
    /// and any bits above the low 24 are dropped by the byte casts.
    /// </summary>
    private static HudRgb FromRgb(uint rgb)
    {
        return new HudRgb(
            R: (byte)(rgb >> 16),
            G: (byte)(rgb >> 8),
            B: (byte)rgb);
    }

    public override string ToString()
    {
        return $"#{R:X2}{G:X2}{B:X2}";
    }

    /// <summary>
    /// Parses #RRGGBB or RRGGBB. Alpha and named colors are rejected.
    /// </summary>
    public static bool TryParse(string? text, out HudRgb color)
    {
        ReadOnlySpan<char> digits = (text ?? string.Empty).AsSpan().Trim();
        if (!digits.IsEmpty && digits[0] == '#')
        {
            digits = digits[1..];
        }

        color = default;
        // Exactly six hex digits in either case are accepted, so eight-digit alpha and three-digit
        // short forms fail.
        if (digits.Length != 6
            || !uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint rgb))
        {
            return false;
        }

        color = FromRgb(rgb);
        return true;
    }

    private enum LegacyColorPreset
    {
        Mint = 0x00B8FFE0,
        Green = 0x0000ff00,
        White = 0x00ffffff,
        Amber = 0x00ffbf00,
        Orange = 0x00ff8000,
        Red = 0x00ff0000,
        Yellow = 0x00ffff00,
        Cyan = 0x0000ffff,
        Blue = 0x000080ff,
        Pink = 0x00ff80c0,
        Black = 0x00000000
    }
}
