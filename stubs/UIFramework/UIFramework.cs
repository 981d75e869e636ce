// Stand-in for the optional settings-menu mod UIFramework. It keeps what a mod registers and
// raises the saved event when the host saves the menu; the descriptors keep what they are given.
using MelonLoader;
using MelonLoader.Preferences;

[assembly: MelonInfo(typeof(UIFramework.MenuMod), "UIFramework", "1.0", "stand-in")]

namespace UIFramework
{
    public sealed class MenuMod : MelonMod { }

    public sealed class ModModel
    {
        public MelonPreferences_Category[] Categories = [];
        public event Action? OnModSaved;
        public void Save() => OnModSaved?.Invoke();
    }

    public static class UI
    {
        public static readonly List<ModModel> Registered = new();

        public static ModModel RegisterMelon(MelonBase melon, MelonPreferences_Category[] categories)
        {
            var model = new ModModel { Categories = categories };
            Registered.Add(model);
            return model;
        }
    }
}

namespace UIFramework.UiExtensions
{
    public sealed record DropdownItem(string Name, string Value);

    public sealed class DynamicDropdownDescriptor : ValueValidator
    {
        public List<DropdownItem> Items = new();
        public void SetDropdownItems(List<DropdownItem> items) => Items = items;
        public override bool IsValid(object value) => Items.Any(item => Equals(item.Value, value));
        public override object EnsureValid(object value) => IsValid(value) || Items.Count == 0 ? value : Items[0].Value;
    }

    public sealed class SliderDescriptor : ValueValidator
    {
        public float Min { get; set; }
        public float Max { get; set; }
        public int DecimalPlaces { get; set; }
        public override bool IsValid(object value) => value is float number && number >= Min && number <= Max;
        public override object EnsureValid(object value) => value is float number ? Math.Clamp(number, Min, Max) : value;
    }
}
