/*
 * Creates the mod's preference categories and keeps them in a separate config file under the user
 * data directory. Whether that file existed at construction sets the mode. If it did, each newly
 * created category is bound to the file as it is made. If not, categories start in the shared
 * preferences file until FinishLoading rebinds them, strips their sections from the shared file
 * through reflection and saves. HudEntry seeds HUD entries from hidden General entries until
 * HudTabsMigrated is true. Construct first, then call FinishLoading.
 */
using MelonLoader;
using MelonLoader.Utils;

namespace RumbleFlightTrainer;

internal sealed class TrainerPreferences
{
	private const string CategoryPrefix = "RumbleFlightTrainer";
	private bool configLoaded;
	/// <summary>
	/// Evaluated once per instance before the constructor body runs; true means there is no config
	/// file yet, so settings are migrated rather than loaded from it.
	/// </summary>
	private readonly bool moveFromMelonPreferences = !File.Exists(ConfigPath);

	public readonly MelonPreferences_Category General;
	public readonly MelonPreferences_Category PhysicsHud;
	public readonly MelonPreferences_Category IronBootsHud;
	public readonly MelonPreferences_Category SlipBallHud;
	public readonly MelonPreferences_Category FlickDisplay;
	public readonly Dictionary<HudInstrumentDefinition, MelonPreferences_Category> Instruments;
	public readonly MelonPreferences_Category LegacyPitchBank;

	public static readonly string ConfigPath = Path.Combine(MelonEnvironment.UserDataDirectory, "RumbleFlightTrainer", "config.cfg");

	public TrainerPreferences()
	{
		General = Category(CategoryPrefix, "General");
		PhysicsHud = Category($"{CategoryPrefix}_PhysicsHud", "Physics");
		IronBootsHud = Category($"{CategoryPrefix}_IronBootsHud", "Iron Boots");
		SlipBallHud = Category($"{CategoryPrefix}_SlipBallHud", "Slip Ball");
		FlickDisplay = Category($"{CategoryPrefix}_FlickDisplay", "Flick");
		Instruments = HudInstrumentCatalog.Definitions.ToDictionary(instrument => instrument, instrument => Category(instrument.PreferenceSection, instrument.DisplayName));
		LegacyPitchBank = Category($"{CategoryPrefix}_Instrument_pitchBank", "Pitch & Bank (old)", isHidden: true);
	}

	/// <summary>
	/// Only a category not already registered is bound to the config file, and only when not
	/// migrating. configLoaded makes the first such binding pass true as the second SetFilePath
	/// argument and every later one false.
	/// </summary>
	public MelonPreferences_Category Category(string identifier, string displayName, bool isHidden = false)
	{
		var existing = MelonPreferences.GetCategory(identifier) is not null;
		var category = MelonPreferences.CreateCategory(identifier, displayName, isHidden);
		if (!existing && !moveFromMelonPreferences)
		{
			category.SetFilePath(ConfigPath, !configLoaded, false);
			configLoaded = true;
		}
		return category;
	}

	/// <summary>
	/// Picks every registered category whose identifier starts with the prefix, not only those made
	/// by this class. Removal from the shared file runs in both modes; rebinding, saving and the
	/// log message happen only when migrating.
	/// </summary>
	public void FinishLoading(MelonLogger.Instance logger)
	{
		var categories = MelonPreferences.Categories
			.Where(category => category.Identifier.StartsWith(CategoryPrefix, StringComparison.Ordinal))
			.ToArray();
		if (moveFromMelonPreferences)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
			foreach (var category in categories)
				category.SetFilePath(ConfigPath, false, false);
		}
		var movedSections = RemoveFromMelonPreferences(categories.Select(category => category.Identifier), logger);
		if (moveFromMelonPreferences)
		{
			MelonPreferences.Save();
			TrainerLog.Info(movedSections > 0
				? $"Moved Flight Trainer settings from MelonPreferences.cfg to {ConfigPath}."
				: $"Flight Trainer settings are saved in {ConfigPath}.");
		}
	}

	/// <summary>
	/// Reaches the non-public static DefaultFile and its RemoveCategoryFromDocument method by
	/// reflection. It returns how many calls returned true, 0 if either member is missing, and 0
	/// with a warning if anything throws.
	/// </summary>
	private static int RemoveFromMelonPreferences(IEnumerable<string> identifiers, MelonLogger.Instance logger)
	{
		try
		{
			var file = typeof(MelonPreferences).GetField("DefaultFile", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null);
			var remove = file?.GetType().GetMethod("RemoveCategoryFromDocument", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			return file is null || remove is null
				? 0
				: identifiers.Count(identifier => remove.Invoke(file, [identifier]) is bool removed && removed);
		}
		catch (Exception ex)
		{
			logger.Warning($"Could not remove the old Flight Trainer sections from MelonPreferences.cfg: {ex.Message}");
			return 0;
		}
	}

	public MelonPreferences_Category[] MenuCategories()
	{
		// The fixed tabs come first, then one tab per instrument in catalog order.
		return new[] { General, PhysicsHud, IronBootsHud, SlipBallHud, FlickDisplay }
			.Concat(HudInstrumentCatalog.Definitions.Select(instrument => Instruments[instrument]))
			.ToArray();
	}

	public MelonPreferences_Entry<bool> ReadFlickDisplayEnabled() =>
		FlickDisplay.Entry("FlickDisplayEnabled", true, "Show Flick reference, controller target and structure orientation axes when the Flight HUD is active.");

	/// <summary>
	/// Once HudTabsMigrated is true this is a plain get-or-create. Before that, a hidden General
	/// entry with the same key is created, not saved while at its default, and its value, passed
	/// through legacyFormat.Convert when given, seeds the new entry. DefaultValue is then reset so
	/// that a reset uses the new default, not the seed.
	/// </summary>
	public MelonPreferences_Entry<T> HudEntry<T>(MelonPreferences_Category category, string key, T defaultValue, string description, string? oldIdentifier = null, (T Default, Func<T, T> Convert)? legacyFormat = null)
	{
		if (HudTabsMigrated.Value)
			return category.Entry(key, defaultValue, description);

		var legacy = General.CreateEntry(key, legacyFormat is { } format ? format.Default : defaultValue, is_hidden: true, dont_save_default: true, oldIdentifier: oldIdentifier);
		var entry = category.Entry(key, (legacyFormat?.Convert ?? (value => value))(legacy.Value), description);
		entry.DefaultValue = defaultValue;
		return entry;
	}

	/// <summary>
	/// Every read goes through Entry, so calls after the first return the same existing entry.
	/// </summary>
	public MelonPreferences_Entry<bool> HudTabsMigrated => General.Entry("HudTabsMigrated", false, "HUD settings copied to separate tabs.", is_hidden: true);
}
