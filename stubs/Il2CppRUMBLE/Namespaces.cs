// Stand-in for the game's assemblies: namespaces that the mod imports without using a type from them.
namespace Il2CppRUMBLE.MoveSystem
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class MoveSystemNamespace { }
}

namespace Il2CppRUMBLE.Players
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class PlayersNamespace { }
}

namespace Il2CppRUMBLE.Utilities
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class UtilitiesNamespace { }
}

namespace Il2CppRUMBLE.Managers
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class ManagersNamespace { }
}

namespace Il2CppRUMBLE.Players.Subsystems
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class SubsystemsNamespace { }
}

namespace Il2CppRUMBLE.Pools
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class PoolsNamespace { }
}

namespace Il2CppRUMBLE.Physics
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class PhysicsNamespace { }
}

namespace Il2CppRUMBLE.Environment
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class EnvironmentNamespace { }
}

namespace Il2CppRUMBLE.Players.Scaling
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class ScalingNamespace { }
}

namespace Il2CppRUMBLE.Interactions
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class InteractionsNamespace { }
}

namespace Il2CppRUMBLE.SDK
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class SDKNamespace { }
}

namespace Il2CppRUMBLE.Poses
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class PosesNamespace { }
}

namespace Il2CppRUMBLE.Players.Visual
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class VisualNamespace { }
}

namespace Il2CppRUMBLE.Players.Utilities
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class UtilitiesNamespace { }
}

namespace Il2CppRUMBLE.Player.Muscle
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class MuscleNamespace { }
}

namespace Il2CppRUMBLE.Pauses
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class PausesNamespace { }
}

namespace Il2CppRUMBLE.MoveSystem.UserSettings
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class UserSettingsNamespace { }
}

namespace Il2CppRUMBLE.MoveSystem.UI
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class UINamespace { }
}

namespace Il2CppRUMBLE.Economy
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class EconomyNamespace { }
}

namespace Il2CppRUMBLE.Combat.ShiftStones
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class ShiftStonesNamespace { }
}

namespace Il2CppRUMBLE.Combat.DamageSystem
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class DamageSystemNamespace { }
}

namespace Il2CppBucketheadEntertainment.Plugins
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class PluginsNamespace { }
}

namespace Il2CppBucketheadEntertainment.Behaviours.Movement.Physics
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class PhysicsNamespace { }
}

namespace Il2CppBucketheadEntertainment.Plugins.LightAnimationMarker
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class LightAnimationMarkerNamespace { }
}

namespace Il2CppRUMBLE.Interactions.InteractionBase
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class InteractionBaseNamespace { }
}

namespace Il2CppRUMBLE.Players.Subsystems.Hitboxes
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class HitboxesNamespace { }
}
