// Stand-in for the game's assemblies: the game types that the mod reads, patches and calls.
// Their methods are NoInlining so that Harmony patches on them fire.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppRUMBLE.MoveSystem
{
    public class Structure : MonoBehaviour { public Structure(nint pointer) : base(pointer) { } }
    public class StackConfiguration : Il2CppSystem.Object { }
    public interface IProcessor { }
    public interface ICombatEvent { }
    public class CombatManager : MonoBehaviour { public CombatManager(nint pointer) : base(pointer) { } }
    public class StructureSnapshot : Il2CppSystem.Object { }
    public class StructureCollisionEvent : Il2CppSystem.Object, ICombatEvent { }
    public class JumpOnStructureEvent : Il2CppSystem.Object, ICombatEvent { }
    public class PlayerHitEvent : Il2CppSystem.Object, ICombatEvent { }
    public class PlayerHitFromBeneathEvent : Il2CppSystem.Object, ICombatEvent { }
    public class HoldModifier : Il2CppSystem.Object, IProcessor { }
    public class FlickModifier : Il2CppSystem.Object, IProcessor { }
}

namespace Il2CppRUMBLE.Players
{
    public class Player : Il2CppSystem.Object { }
    public class PlayerController : MonoBehaviour { public PlayerController(nint pointer) : base(pointer) { } }
}

namespace Il2CppRUMBLE.Players.Subsystems
{
    public class PlayerMovement : MonoBehaviour { public PlayerMovement(nint pointer) : base(pointer) { } }
    public class PlayerVR : MonoBehaviour { public PlayerVR(nint pointer) : base(pointer) { } }
}

namespace Il2CppRUMBLE.Utilities
{
    public class PIDController<T> : Il2CppSystem.Object
    {
        [System.Flags]
        public enum ControlModes { Proportional = 1, Integral = 2, Derivative = 4 }
    }
    public class PIDControllerVelocity : PIDController<Vector3> { }
    public class PIDControllerAngularVelocity : PIDController<Vector3> { }
    public class SceneSingleton<T> : MonoBehaviour { public SceneSingleton(nint pointer) : base(pointer) { } }
}

namespace Il2CppRUMBLE.Physics
{
    public class VelocitySnapshot : Il2CppSystem.Object { }
}

namespace Il2CppRUMBLE.Managers
{
    public class SceneManager : MonoBehaviour { public SceneManager(nint pointer) : base(pointer) { } }
}

namespace Il2CppBucketheadEntertainment.Behaviours.Movement.Physics
{
    public class Behaviour : MonoBehaviour { public Behaviour(nint pointer) : base(pointer) { } }
}
