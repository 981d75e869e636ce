// Stand-in for the mod loader: a preferences category, one TOML table of entries in its file.
using MelonLoader.Preferences;

namespace MelonLoader;

public class MelonPreferences_Category
{
    public string Identifier { get; }
    public string DisplayName { get; }
    public bool IsHidden { get; }
    public bool IsInlined { get; }

    internal PreferencesFile File { get; private set; }
    internal readonly List<MelonPreferences_Entry> Entries = new();

    internal MelonPreferences_Category(string identifier, string displayName, bool isHidden, bool isInlined, PreferencesFile file)
    {
        Identifier = identifier;
        DisplayName = displayName;
        IsHidden = isHidden;
        IsInlined = isInlined;
        File = file;
    }

    /// <summary>
    /// Returns the entry of that identifier, creating it when new. A new entry takes the value its
    /// file holds under the identifier, or else under oldIdentifier, which it then replaces; a
    /// stored value the validator rejects is corrected by it.
    /// </summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
        string description = null, bool is_hidden = false, bool dont_save_default = false,
        ValueValidator validator = null, string oldIdentifier = null)
    {
        MelonPreferences_Entry existing = Entries.Find(entry => entry.Identifier == identifier);
        if (existing != null)
            return existing as MelonPreferences_Entry<T>
                ?? throw new InvalidOperationException($"[{Identifier}] {identifier} holds a {existing.ValueType.Name}, not a {typeof(T).Name}.");
        var created = new MelonPreferences_Entry<T>(this, identifier, default_value, display_name ?? identifier,
            description, is_hidden, dont_save_default, validator, oldIdentifier);
        Entries.Add(created);
        created.Load(File);
        return created;
    }

    /// <summary>The entry of that identifier and type, or null.</summary>
    public MelonPreferences_Entry<T> GetEntry<T>(string identifier) =>
        Entries.Find(entry => entry.Identifier == identifier) as MelonPreferences_Entry<T>;

    /// <summary>Drops the entry and its key from the file's table; true when the file held that key.</summary>
    public bool DeleteEntry(string identifier)
    {
        Entries.RemoveAll(entry => entry.Identifier == identifier);
        return File.Remove(Identifier, identifier);
    }

    /// <summary>Moves the category to another file; autoload reads that file again and takes its values.</summary>
    public void SetFilePath(string filepath, bool autoload = true, bool printmessage = true)
    {
        File = MelonPreferences.FileAt(filepath);
        if (autoload)
        {
            File.Load();
            foreach (MelonPreferences_Entry entry in Entries)
                entry.Load(File);
        }
        if (printmessage)
            MelonLogger.Msg($"[{Identifier}] now saves to {File.FilePath}.");
    }

    /// <summary>Writes the category's file with every category it holds.</summary>
    public void SaveToFile(bool printmessage = true)
    {
        File.Save();
        if (printmessage)
            MelonLogger.Msg($"Saved {File.FilePath}.");
    }
}
