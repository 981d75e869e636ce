// Stand-in for the mod loader: a preference entry, one TOML key with its value, default and validator.
using System.Globalization;
using MelonLoader.Preferences;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader;

public abstract class MelonPreferences_Entry
{
    public MelonPreferences_Category Category { get; }
    public string Identifier { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public bool IsHidden { get; }
    public bool DontSaveDefault { get; }
    public readonly ValueValidator Validator;
    internal readonly string OldIdentifier;

    protected MelonPreferences_Entry(MelonPreferences_Category category, string identifier, string displayName,
        string description, bool isHidden, bool dontSaveDefault, ValueValidator validator, string oldIdentifier)
    {
        Category = category;
        Identifier = identifier;
        DisplayName = displayName;
        Description = description;
        IsHidden = isHidden;
        DontSaveDefault = dontSaveDefault;
        Validator = validator;
        OldIdentifier = oldIdentifier;
    }

    internal abstract Type ValueType { get; }
    internal abstract bool AtDefault { get; }

    /// <summary>Takes the value the file holds for this entry, if any.</summary>
    internal void Load(PreferencesFile file)
    {
        if (!file.TryRead(Category.Identifier, Identifier, out TomlValue stored))
        {
            if (OldIdentifier == null || !file.TryRead(Category.Identifier, OldIdentifier, out stored))
                return;
            file.Remove(Category.Identifier, OldIdentifier);
        }
        object value;
        try
        {
            value = TomletMain.To(ValueType, stored);
        }
        catch (Exception error)
        {
            MelonLogger.Warning($"[{Category.Identifier}] {Identifier} in {file.FilePath} is not a {ValueType.Name}, keeping {BoxedValue}: {error.Message}");
            return;
        }
        Take(value);
    }

    internal TomlValue ToToml()
    {
        object value = BoxedValue;
        TomlValue toml = value switch
        {
            // Written through its shortest text so 0.1f is stored as 0.1, not 0.100000001490116.
            float single => new TomlDouble(double.Parse(single.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)),
            null => TomletMain.ValueFrom(typeof(string), string.Empty),
            _ => TomletMain.ValueFrom(ValueType, value),
        };
        if (!string.IsNullOrEmpty(Description))
            toml.Comments.PrecedingComment = Description;
        return toml;
    }

    internal abstract object BoxedValue { get; }
    protected abstract void Take(object stored);
}

public class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    private T value;

    internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, T defaultValue, string displayName,
        string description, bool isHidden, bool dontSaveDefault, ValueValidator validator, string oldIdentifier)
        : base(category, identifier, displayName, description, isHidden, dontSaveDefault, validator, oldIdentifier)
    {
        DefaultValue = defaultValue;
        value = EditedValue = Validated(defaultValue);
    }

    /// <summary>The value in force; a value the validator rejects is corrected by it.</summary>
    public T Value
    {
        get => value;
        set => this.value = Validated(value);
    }

    /// <summary>The value a settings menu shows and edits until it is saved.</summary>
    public T EditedValue { get; set; }

    /// <summary>The value a reset returns to; a dont_save_default entry is not written while at it.</summary>
    public T DefaultValue { get; set; }

    internal override Type ValueType => typeof(T);
    internal override bool AtDefault => EqualityComparer<T>.Default.Equals(value, DefaultValue);
    internal override object BoxedValue => value;

    protected override void Take(object stored) => value = EditedValue = Validated((T)stored);

    private T Validated(T candidate) =>
        Validator == null || Validator.IsValid(candidate) ? candidate : (T)Validator.EnsureValid(candidate);
}
