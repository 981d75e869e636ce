// Stand-in for the mod loader: the preferences registry, its default file and saving.
using MelonLoader.Preferences;
using MelonLoader.Utils;

namespace MelonLoader;

public static class MelonPreferences
{
    /// <summary>Every category created so far, in creation order.</summary>
    public static readonly List<MelonPreferences_Category> Categories = new();

    private static readonly List<PreferencesFile> files = new();

    // The shared UserData/MelonPreferences.cfg, read when the first category is created. The mod
    // reaches it by reflection to strip its old sections.
    private static PreferencesFile DefaultFile;

    internal static PreferencesFile Default =>
        DefaultFile ??= FileAt(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"));

    /// <summary>The one file object for a path, read from disk when first asked for.</summary>
    internal static PreferencesFile FileAt(string path)
    {
        string full = Path.GetFullPath(path);
        PreferencesFile file = files.Find(known => string.Equals(known.FilePath, full, StringComparison.OrdinalIgnoreCase));
        if (file == null)
        {
            file = new PreferencesFile(full);
            files.Add(file);
        }
        return file;
    }

    /// <summary>Returns the category of that identifier, creating it in the default file when new.</summary>
    public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null, bool is_hidden = false, bool is_inlined = false)
    {
        MelonPreferences_Category category = GetCategory(identifier);
        if (category != null)
            return category;
        category = new MelonPreferences_Category(identifier, display_name ?? identifier, is_hidden, is_inlined, Default);
        Categories.Add(category);
        return category;
    }

    public static MelonPreferences_Category GetCategory(string identifier) =>
        Categories.Find(category => category.Identifier == identifier);

    /// <summary>Writes every file that holds a category, and the default file.</summary>
    public static void Save()
    {
        foreach (PreferencesFile file in Categories.Select(category => category.File).Append(Default).Distinct().ToArray())
            file.Save();
    }

    /// <summary>Host: forgets every category and file, as a restart of the game does; the next category reads the files again.</summary>
    public static void ResetForHost()
    {
        Categories.Clear();
        files.Clear();
        DefaultFile = null;
    }
}
