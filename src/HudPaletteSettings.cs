/*
 * Loads HUD color palettes from a JSON file in the user data folder, falling back to a copy
 * embedded in the assembly, and exposes two preference entries: a palette and a player color slot
 * within it. The constructor builds both dropdown entries and corrects any stored values that
 * don't match a loaded palette or slot. Read turns the current entries into one player color, the
 * warning color and the rest of the swatches. RefreshPlayerChoices is meant to be called while the
 * palette is being edited, so the player list follows the newly picked palette.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelonLoader;
using MelonLoader.Preferences;
using MelonLoader.Utils;

namespace RumbleFlightTrainer;

internal sealed class HudPaletteSettings
{
    private const string DefaultPaletteId = "neon";
    /// <summary>
    /// Zero-based index, so the neon palette defaults to slot 5 when it has at least five colors.
    /// </summary>
    private const int NeonPlayerIndex = 4;
    /// <summary>
    /// If the user file's normalized content hashes to this value, it is replaced by the embedded
    /// JSON.
    /// </summary>
    private const string OriginalPresetFileHash = "7AE6C80C7900DC60B26030FF20A7EAAED5E0F3CD63974F223D7F95A6ABCA5101";
    private readonly Palette[] palettes;
    private readonly Palette defaultPalette;
    private readonly MelonPreferences_Entry<string> paletteEntry;
    private readonly MelonPreferences_Entry<string> playerEntry;
    private readonly Action<IEnumerable<(string Name, string Value)>>? setPlayerItems;
    private readonly MelonLogger.Instance logger;
    /// <summary>
    /// The palette whose swatches the player dropdown currently lists, which can differ from the
    /// saved palette while editing.
    /// </summary>
    private Palette displayedPalette;

    public HudPaletteSettings(MelonPreferences_Category category, MelonLogger.Instance logger)
    {
        this.logger = logger;
        palettes = Load(Path.Combine(MelonEnvironment.UserDataDirectory, "RumbleFlightTrainer", "HudPalettes.json"), logger.Warning);
        // Falls back to the first palette when no palette has the default id; Parse guarantees at
        // least one.
        defaultPalette = Array.Find(palettes, palette => palette.Id == DefaultPaletteId) ?? palettes[0];
        var dropdown = TrainerSettingsMenu.CreateDropdown(palettes.Select(palette => (palette.Name, palette.Id)), logger);
        paletteEntry = category.CreateEntry("HudPalette", defaultPalette.Id, "HUD Palette",
            "Colors for Physics and Iron Boots. Choose a player color after selecting a palette.",
            validator: dropdown?.Validator);
        displayedPalette = FindPalette(paletteEntry.Value);
        // Writes the resolved id back, so an unknown saved id becomes the default palette's id.
        paletteEntry.Value = paletteEntry.EditedValue = displayedPalette.Id;
        var playerDropdown = TrainerSettingsMenu.CreateDropdown(PlayerItems(displayedPalette), logger);
        playerEntry = category.CreateEntry("HudPlayerColor", SlotValue(DefaultPlayerIndex(displayedPalette)),
            "Player Color", "Palette color for the player collider and combined impulse. Structures use the other colors.",
            validator: playerDropdown?.Validator);
        // The entry was created with the displayed palette's default slot; this resets to the
        // default palette's slot instead.
        playerEntry.DefaultValue = SlotValue(DefaultPlayerIndex(defaultPalette));
        // A stored slot outside the palette's range is replaced, e.g. "9" with six colors becomes
        // that palette's default slot.
        playerEntry.Value = playerEntry.EditedValue = SlotValue(PlayerIndex(displayedPalette, playerEntry.Value));
        setPlayerItems = playerDropdown?.SetItems;
    }

    public HudPaletteColors Read()
    {
        var palette = FindPalette(paletteEntry.Value);
        // Example: six colors and value "5" give player index 4, and the other array holds the
        // remaining five colors in order.
        var player = PlayerIndex(palette, playerEntry.Value);
        return new HudPaletteColors(palette.Colors[player].Color, palette.Warning,
            palette.Colors.Where((_, index) => index != player).Select(swatch => swatch.Color).ToArray());
    }

    public void RefreshPlayerChoices()
    {
        var edited = paletteEntry.EditedValue;
        // Skips when the dropdown couldn't be built or the edited palette is already shown.
        if (setPlayerItems == null || edited == displayedPalette.Id) return;
        var palette = FindPalette(edited);
        // An unknown edited id resolves to the default palette, which may already be displayed.
        if (ReferenceEquals(palette, displayedPalette)) return;
        displayedPalette = palette;
        // Keeps the slot number if the new palette has that many colors, otherwise moves to the
        // new palette's default slot.
        playerEntry.EditedValue = SlotValue(PlayerIndex(palette, playerEntry.EditedValue));
        try { setPlayerItems(PlayerItems(palette)); }
        catch (Exception exception) { logger.Warning("Could not refresh UIFramework player colors: " + exception.GetBaseException().Message); }
    }

    private Palette FindPalette(string? id) => Array.Find(palettes, palette => palette.Id == id) ?? defaultPalette;

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, so "+3" or " 3" fall back to the default;
    /// "3" with four colors gives index 2.
    /// </summary>
    private static int PlayerIndex(Palette palette, string? value) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var slot) && slot >= 1 && slot <= palette.Colors.Length
        ? slot - 1
        : DefaultPlayerIndex(palette);

    private static int DefaultPlayerIndex(Palette palette) =>
        palette.Id == DefaultPaletteId && palette.Colors.Length > NeonPlayerIndex ? NeonPlayerIndex : 0;

    private static string SlotValue(int index) => (index + 1).ToString(CultureInfo.InvariantCulture);

    private static IEnumerable<(string Name, string Value)> PlayerItems(Palette palette) =>
        palette.Colors.Select((swatch, index) => ($"{swatch.Name} ({swatch.Color})", SlotValue(index)));

    private static Palette[] Load(string path, Action<string> warn)
    {
        // Read before the try block so the built-in fallback is always available; a missing
        // resource is not caught.
        using var stream = typeof(HudPaletteSettings).Assembly.GetManifestResourceStream(
            "RumbleFlightTrainer.HudPalettes.json") ??
            throw new InvalidOperationException("The built-in HUD palettes are missing.");
        using var reader = new StreamReader(stream);
        var embedded = reader.ReadToEnd();
        try
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // CreateNew throws an IOException if the file appears after the existence check,
                // which the catch below handles.
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                using var writer = new StreamWriter(file);
                writer.Write(embedded);
                return Parse(embedded);
            }

            var existing = File.ReadAllText(path);
            // Line endings and surrounding whitespace are normalized so such edits don't change
            // the hash.
            var normalized = existing.Replace("\r\n", "\n").Trim();
            if (Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))) == OriginalPresetFileHash)
            {
                File.WriteAllText(path, embedded);
                return Parse(embedded);
            }

            return Parse(existing);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or FormatException)
        {
            warn("Could not load " + path + ". Using built-in HUD palettes. " + exception.Message);
            return Parse(embedded);
        }
    }

    /// <summary>
    /// Validates the whole file and throws FormatException on the first problem, so one bad palette
    /// rejects all of them.
    /// </summary>
    private static Palette[] Parse(string json)
    {
        var file = JsonSerializer.Deserialize<PaletteFile>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (file is not { Version: 1 } || file.Palettes is not { Length: > 0 })
            throw new FormatException("Expected version 1 and at least one palette.");

        // Ordinal comparison, so ids differing only in case count as distinct.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var palettes = new List<Palette>();
        foreach (var palette in file.Palettes)
        {
            if (palette is null || string.IsNullOrWhiteSpace(palette.Id) || string.IsNullOrWhiteSpace(palette.Name) ||
                !ids.Add(palette.Id))
                throw new FormatException("Every palette needs a unique id and a display name.");
            if (!HudRgb.TryParse(palette.Warning, out var warning) || palette.Colors is not { Length: >= 2 and <= 16 })
                throw new FormatException("Palette '" + palette.Id + "' needs a warning hex color and 2 to 16 swatches.");
            // Seeded with the warning color so no swatch can equal it or another swatch in the
            // same palette.
            var distinct = new HashSet<HudRgb> { warning };
            var colors = new List<Swatch>();
            foreach (var swatch in palette.Colors)
            {
                if (swatch is null || string.IsNullOrWhiteSpace(swatch.Name) || !HudRgb.TryParse(swatch.Hex, out var color) || !distinct.Add(color))
                    throw new FormatException("Palette '" + palette.Id + "' needs named, distinct hex swatches that differ from its warning color.");
                colors.Add(new Swatch(swatch.Name, color));
            }
            palettes.Add(new Palette(palette.Id, palette.Name, warning, colors.ToArray()));
        }
        return palettes.ToArray();
    }

    /// <summary>
    /// Definition records mirror the JSON layout; Palette and Swatch hold the validated, parsed
    /// colors.
    /// </summary>
    private sealed record PaletteFile(int Version, PaletteDefinition[] Palettes);
    private sealed record PaletteDefinition(string Id, string Name, string Warning, SwatchDefinition[] Colors);
    private sealed record SwatchDefinition(string Name, string Hex);
    private sealed record Palette(string Id, string Name, HudRgb Warning, Swatch[] Colors);
    private sealed record Swatch(string Name, HudRgb Color);
}
