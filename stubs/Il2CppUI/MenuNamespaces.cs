// Stand-in for the game's UI: the menu namespaces that StructureTelemetry imports; the mod calls nothing in them.
namespace Il2CppUI.Builder
{
    /// <summary>Keeps the namespace present for its import; nothing in the mod uses a type from it.</summary>
    public static class BuilderNamespace { }
}

namespace Il2CppUI.CosmeticsMenu
{
    /// <summary>Keeps the namespace present for its import; nothing in the mod uses a type from it.</summary>
    public static class CosmeticsMenuNamespace { }
}

namespace Il2CppUI.UIElements.MenuPanels
{
    /// <summary>Keeps the namespace present for its import; nothing in the mod uses a type from it.</summary>
    public static class MenuPanelsNamespace { }
}
