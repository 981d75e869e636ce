/*
 * Get-or-create helpers for entries on a category. ReadSlider and ReadStepper replace stored
 * values that the setting does not accept with its default and log a warning. ReadOffset replaces
 * non-finite values with the default and does not warn. None of them overwrite the stored value.
 */
using MelonLoader;

namespace RumbleFlightTrainer;

internal static class TrainerPreferenceEntries
{
	public static float ReadSlider(this MelonPreferences_Category category, string key, HudFloatSetting setting, int decimalPlaces,
		string description, MelonLogger.Instance logger, string? legacyKey = null, float legacyUnitFactor = 1, float? initialValue = null)
	{
		var entry = category.GetEntry<float>(key);
		if (entry is null)
		{
			// On first creation the start value is initialValue if in range, else the default. A
			// legacy entry, read in its old unit and scaled by legacyUnitFactor, overrides it when
			// in range. With factor 100 and default 0.5, the legacy default is 0.005, and a stored
			// legacy 0.3 becomes 30.
			var value = initialValue is { } start && setting.Accepts(start) ? start : setting.Default;
			if (legacyKey is not null)
			{
				var legacy = category.CreateEntry(legacyKey, setting.Default / legacyUnitFactor, is_hidden: true, dont_save_default: true).Value * legacyUnitFactor;
				if (setting.Accepts(legacy))
					value = legacy;
			}
			// The validator is null when UIFramework is not loaded, and then the entry gets no
			// slider.
			entry = category.CreateEntry(key, value, description: description, validator: TrainerSettingsMenu.CreateSlider(setting, decimalPlaces, logger));
			// Keeps the setting default as the reset value even when the entry was seeded from
			// initialValue or a legacy entry.
			entry.DefaultValue = setting.Default;
		}
		if (setting.Accepts(entry.Value))
			return entry.Value;
		logger.Warning(FormattableString.Invariant($"[{category.Identifier}] {key} was {entry.Value:G}, outside {setting.Minimum:G} to {setting.Maximum:G}. Using {setting.Default:G}."));
		return setting.Default;
	}

	public static float ReadStepper(this MelonPreferences_Category category, string key, HudFloatSetting setting, string description, MelonLogger.Instance logger)
	{
		var entry = category.GetEntry<float>(key);
		if (entry is null)
		{
			entry = category.CreateEntry(key, setting.Default, description: description);
			entry.DefaultValue = setting.Default;
		}
		if (setting.Accepts(entry.Value))
			return entry.Value;
		logger.Warning(FormattableString.Invariant($"[{category.Identifier}] {key} was {entry.Value:G}, outside {setting.Minimum:G} to {setting.Maximum:G}. Using {setting.Default:G}."));
		return setting.Default;
	}

	public static float ReadOffset(this MelonPreferences_Category category, string key, float defaultValue, string description)
	{
		var entry = category.GetEntry<float>(key);
		if (entry is null)
		{
			entry = category.CreateEntry(key, defaultValue, description: description);
			entry.DefaultValue = defaultValue;
		}
		return float.IsFinite(entry.Value) ? entry.Value : defaultValue;
	}

	/// <summary>
	/// Returns the existing entry of that key and type, creating one only when none exists.
	/// </summary>
	public static MelonPreferences_Entry<T> Entry<T>(this MelonPreferences_Category category, string key, T defaultValue, string? description, bool is_hidden = false, string? oldIdentifier = null) =>
		category.GetEntry<T>(key) ?? category.CreateEntry(key, defaultValue, description: description, is_hidden: is_hidden, oldIdentifier: oldIdentifier);
}
