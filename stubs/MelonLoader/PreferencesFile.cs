// Stand-in for the mod loader: a preferences file on disk in TOML, one table per category.
using Tomlet;
using Tomlet.Models;

namespace MelonLoader.Preferences;

/// <summary>Checks and corrects an entry's values.</summary>
public abstract class ValueValidator
{
    public abstract bool IsValid(object value);
    public abstract object EnsureValid(object value);
}

internal sealed class PreferencesFile
{
    internal readonly string FilePath;

    // The tables as last read or written. Keys no entry claims are kept until deleted, and the
    // tables of categories that moved elsewhere until removed.
    private readonly Dictionary<string, Dictionary<string, TomlValue>> tables = new();

    internal PreferencesFile(string path)
    {
        FilePath = path;
        Load();
    }

    /// <summary>Reads the file again; a missing file reads as empty, an unreadable one is reported and read as empty.</summary>
    internal void Load()
    {
        tables.Clear();
        if (!File.Exists(FilePath))
            return;
        try
        {
            TomlDocument document = new TomlParser().Parse(File.ReadAllText(FilePath));
            foreach (KeyValuePair<string, TomlValue> section in document.Entries)
                if (section.Value is TomlTable table)
                    tables[section.Key] = new Dictionary<string, TomlValue>(table.Entries);
        }
        catch (Exception error)
        {
            MelonLogger.Error($"Could not read preferences from {FilePath}: {error.Message}");
        }
    }

    internal bool TryRead(string table, string key, out TomlValue value)
    {
        value = null;
        return tables.TryGetValue(table, out Dictionary<string, TomlValue> keys) && keys.TryGetValue(key, out value);
    }

    internal bool Remove(string table, string key) => tables.TryGetValue(table, out Dictionary<string, TomlValue> keys) && keys.Remove(key);

    // Forgets a category's whole table; true when the file held one. The mod calls it by reflection.
    private bool RemoveCategoryFromDocument(string identifier) => tables.Remove(identifier);

    /// <summary>Writes the entries of every category in this file over the tables read, then the whole file.</summary>
    internal void Save()
    {
        foreach (MelonPreferences_Category category in MelonPreferences.Categories.Where(category => category.File == this))
        {
            if (!tables.TryGetValue(category.Identifier, out Dictionary<string, TomlValue> keys))
                tables[category.Identifier] = keys = new Dictionary<string, TomlValue>();
            foreach (MelonPreferences_Entry entry in category.Entries)
            {
                if (entry.DontSaveDefault && entry.AtDefault)
                    keys.Remove(entry.Identifier);
                else
                    keys[entry.Identifier] = entry.ToToml();
            }
        }
        if (tables.Count == 0 && !File.Exists(FilePath))
            return;
        TomlDocument document = TomlDocument.CreateEmpty();
        foreach (KeyValuePair<string, Dictionary<string, TomlValue>> section in tables)
        {
            var table = new TomlTable { ForceNoInline = true };
            foreach (KeyValuePair<string, TomlValue> key in section.Value)
                table.PutValue(key.Key, key.Value);
            document.PutValue(section.Key, table);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, document.SerializedValue);
    }
}
