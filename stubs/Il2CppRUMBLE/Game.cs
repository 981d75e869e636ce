// Stand-in for the game's assemblies: the game types that the mod reads, patches and calls.
// They keep what the host sets on them; their methods are NoInlining so that Harmony patches on
// them fire, and each does the plain work its name says.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppRUMBLE.MoveSystem
{
    public class Structure : MonoBehaviour
    {
        public Structure(nint pointer) : base(pointer) { }
        public Structure() { }

        [Serializable]
        public struct SpeedTier
        {
            public Vector2 VelocityRange;
            public int Tier;
        }

        public string resourceName;
        public bool PhysicsFrozen;
        public bool Indistructable;
        public bool IsInPool = true;
        public int BaseStructureTier;
        public int StateTier;
        public Il2CppStructArray<SpeedTier> speedTiers;
        public bool IsGrounded;
        public UnityEvent onStructureDestroyed = new();
        public JointControl ActiveJointControl;
        public Rigidbody Rigidbody => GetComponent<Rigidbody>();
        public Collider Collider => GetComponent<Collider>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetStateTier() => StateTier;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetTotalTier() => BaseStructureTier + StateTier;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFetchFromPool() { IsInPool = false; gameObject.SetActive(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnReturnToPool() { IsInPool = true; gameObject.SetActive(false); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill() { onStructureDestroyed.Invoke(); OnReturnToPool(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision) => CombatManager.instance?.OnStructureCollision(this, collision);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionStay(Collision collision) { }
    }

    /// <summary>The modifier that holds a structure's joint to a body.</summary>
    public class JointControl : Il2CppSystem.Object
    {
        public Rigidbody AttachedBody;
    }

    public class ProcessableComponent : MonoBehaviour
    {
        public ProcessableComponent(nint pointer) : base(pointer) { }
        public ProcessableComponent() { }
    }

    public class IProcessor : Il2CppSystem.Object { }
    public class PlayerStackProcessor : IProcessor { }

    public class StackConfiguration : Il2CppSystem.Object
    {
        public IProcessor Processor;
        public Il2CppSystem.Object TargetProcessable;
    }

    public class ICombatEvent : Il2CppSystem.Object
    {
        public int Timestamp;
    }

    public class StructureSnapshot : Il2CppSystem.Object
    {
        public Structure Structure;
        public string StructureName;
        public Il2CppRUMBLE.Physics.VelocitySnapshot Velocity;
    }

    public class StructureCollisionEvent : ICombatEvent
    {
        public StructureSnapshot FirstStructureSnapshot;
        public StructureSnapshot SecondStructureSnapshot;
        public Vector3 CollisionPoint;
    }

    public class PlayerHitEvent : ICombatEvent
    {
        public Il2CppRUMBLE.Players.Player Player;
        public StructureSnapshot StructureSnapshot;
    }

    public class PlayerHitFromBeneathEvent : ICombatEvent
    {
        public Il2CppRUMBLE.Players.Player Player;
        public StructureSnapshot StructureSnapshot;
    }

    public class JumpOnStructureEvent : ICombatEvent
    {
        public Il2CppRUMBLE.Players.Player Player;
        public StructureSnapshot StructureSnapshot;
        public Il2CppRUMBLE.Physics.VelocitySnapshot PlayerPhysicsBodyVelocitySnapshot;
        public Il2CppRUMBLE.Physics.VelocitySnapshot PlayerVRBodyVelocitySnapshot;
    }

    public class HoldModifier : IProcessor
    {
        public float ForcePercentage = 1f;
        public float GroundedForcePercentage = 1f;
        public float VelocityTreshold = 1f;
        public float GroundedVelocityTreshold = 1f;
        public float headOffset;
        public float holdForceScalar = 1f;

        /// <summary>Runs one step of the hold's coroutine; the game steps it once a fixed step while the hold lasts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute(IProcessor processor, StackConfiguration configuration)
        {
            ModifierRoutine.Continue(configuration, () =>
            {
                var (head, _, hand) = ModifierRoutine.Devices(processor);
                return new _Execute_d__0
                {
                    __4__this = this, processor = processor, config = configuration,
                    __8__1 = ModifierRoutine.Closure<__c__DisplayClass0_0>(configuration),
                    _headTransform_5__1 = head, _handTransform_5__2 = hand,
                    _velocityPIDController_5__3 = new Il2CppRUMBLE.Utilities.PIDControllerVelocity(),
                };
            }).MoveNext();
        }

        /// <summary>The values the hold's coroutine keeps, named as the interop layer shows them.</summary>
        public sealed class __c__DisplayClass0_0 : ModifierRoutine.Captured { }

        /// <summary>The hold's coroutine: each step pulls the structure toward the hand.</summary>
        public sealed class _Execute_d__0 : Il2CppSystem.Object
        {
            public HoldModifier __4__this { get; set; }
            public IProcessor processor { get; set; }
            public StackConfiguration config { get; set; }
            public __c__DisplayClass0_0 __8__1 { get; set; }
            public Transform _headTransform_5__1 { get; set; }
            public Transform _handTransform_5__2 { get; set; }
            public Il2CppRUMBLE.Utilities.PIDControllerVelocity _velocityPIDController_5__3 { get; set; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext() => ModifierRoutine.Pull(__8__1, _handTransform_5__2, __4__this.holdForceScalar);
        }
    }

    public class FlickModifier : IProcessor
    {
        public float TorqueMultiplier = 1f;
        public float headOffset;
        public float holdForceScalar = 1f;

        /// <summary>Runs one step of the flick's coroutine; the game steps it once a fixed step while the flick lasts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute(IProcessor processor, StackConfiguration configuration)
        {
            ModifierRoutine.Continue(configuration, () =>
            {
                var (head, left, right) = ModifierRoutine.Devices(processor);
                var routine = new _Execute_d__0
                {
                    __4__this = this, processor = processor, config = configuration,
                    __8__1 = ModifierRoutine.Closure<__c__DisplayClass0_0>(configuration), _head_5__1 = head,
                    _velocityPIDController_5__3 = new Il2CppRUMBLE.Utilities.PIDControllerVelocity(),
                    _angularVelocityPIDController_5__4 = new Il2CppRUMBLE.Utilities.PIDControllerAngularVelocity(),
                };
                routine.__8__1.leftHand = left;
                routine.__8__1.rightHand = right;
                routine.__8__1.chest = head;
                return routine;
            }).MoveNext();
        }

        /// <summary>The values the flick's coroutine keeps, named as the interop layer shows them.</summary>
        public sealed class __c__DisplayClass0_0 : ModifierRoutine.Captured
        {
            public Transform leftHand { get; set; }
            public Transform rightHand { get; set; }
            public Transform chest { get; set; }
        }

        /// <summary>The flick's coroutine: each step pulls the structure toward the hands.</summary>
        public sealed class _Execute_d__0 : Il2CppSystem.Object
        {
            public FlickModifier __4__this { get; set; }
            public IProcessor processor { get; set; }
            public StackConfiguration config { get; set; }
            public __c__DisplayClass0_0 __8__1 { get; set; }
            public Transform _head_5__1 { get; set; }
            public Quaternion _targetFlickRotation_5__2 { get; set; }
            public Il2CppRUMBLE.Utilities.PIDControllerVelocity _velocityPIDController_5__3 { get; set; }
            public Il2CppRUMBLE.Utilities.PIDControllerAngularVelocity _angularVelocityPIDController_5__4 { get; set; }
            public float _currentRootY_5__5 { get; set; }

            /// <summary>The first step takes the head's rotation as the target; every step pulls toward the hands.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (_targetFlickRotation_5__2.w == 0f && _targetFlickRotation_5__2.x == 0f && _head_5__1 != null)
                    _targetFlickRotation_5__2 = _head_5__1.rotation;
                return ModifierRoutine.Pull(__8__1, __8__1?.rightHand, __4__this.holdForceScalar);
            }
        }
    }

    /// <summary>What the modifiers' coroutines share: the structure they move and a plain pull toward a hand.</summary>
    public static class ModifierRoutine
    {
        public class Captured : Il2CppSystem.Object
        {
            public Structure structure { get; set; }
            public Rigidbody rb { get; set; }
            public float n { get; set; } = 1f;
            public float n2 { get; set; }
        }

        /// <summary>The headset and hands of the player whose processor runs the modifier.</summary>
        internal static (Transform Head, Transform Left, Transform Right) Devices(IProcessor processor)
        {
            var vr = UnityEngine.SceneManagement.SceneManager.AllComponents<Il2CppRUMBLE.Players.PlayerController>()
                .FirstOrDefault(controller => controller.PlayerProcessor == processor)?.PlayerVR;
            return vr == null ? default : (vr.Headset.Transform, vr.LeftHand.Transform, vr.RightHand.Transform);
        }

        private static readonly Dictionary<(Type, Structure), (object Routine, double FixedTime)> running = new();

        /// <summary>
        /// The structure's running coroutine of that kind when it was stepped in the previous fixed
        /// step, else a new one: a modifier executed every fixed step keeps one coroutine.
        /// </summary>
        internal static T Continue<T>(StackConfiguration configuration, Func<T> start) where T : class
        {
            var key = (typeof(T), (configuration?.TargetProcessable as Component)?.GetComponentInParent<Structure>());
            var now = Time.fixedTimeAsDouble;
            var routine = running.TryGetValue(key, out var last) && now - last.FixedTime <= Time.fixedDeltaTime * 1.5
                ? (T)last.Routine : start();
            running[key] = (routine, now);
            return routine;
        }

        internal static T Closure<T>(StackConfiguration configuration) where T : Captured, new()
        {
            var structure = (configuration?.TargetProcessable as Component)?.GetComponentInParent<Structure>();
            return new T { structure = structure, rb = structure == null ? null : structure.Rigidbody };
        }

        internal static bool Pull(Captured captured, Transform hand, float scale)
        {
            if (captured?.rb == null || hand == null)
                return false;
            captured.rb.AddForce((hand.position - captured.rb.position) * (captured.rb.mass * scale));
            return true;
        }
    }

    /// <summary>The scene's combat referee: it registers events and hands them to its listeners.</summary>
    public class CombatManager : Il2CppRUMBLE.Utilities.SceneSingleton<CombatManager>
    {
        public CombatManager(nint pointer) : base(pointer) { }
        public CombatManager() { }

        public static UnityEvent<ICombatEvent> OnProcessCombatEvent = new();
        public float MinStructureSpeedForImpact = 1f;
        public string environmentLayerName = "Environment";
        public float minDotForJumpEvent = 0.5f;
        public float playerJumpEventDotFactorPlayerVelocity = 1f;
        public float playerStructureVelocityFactorTreshold = 1f;
        private readonly List<(Structure, Il2CppRUMBLE.Players.Player)> registered = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterPlayerHitEvent(Structure structure, Il2CppRUMBLE.Players.Player player)
        {
            var body = structure.Rigidbody;
            GetPjotrVelocityFactor(body == null ? Vector3.zero : body.velocity, 0, Vector3.zero, 0);
            registered.Add((structure, player));
            RegisterCombatEvent(new PlayerHitEvent { Player = player, StructureSnapshot = Snapshot(structure), Timestamp = Time.frameCount });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetPjotrVelocityFactor(Vector3 structureVelocity, int structureActor, Vector3 playerVelocity, int playerActor)
            => (structureVelocity - playerVelocity).magnitude;

        /// <summary>Hands the event to the listeners, then runs the routine that applies it to the player's health.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterCombatEvent(ICombatEvent combatEvent)
        {
            OnProcessCombatEvent.Invoke(combatEvent);
            switch (combatEvent)
            {
                case PlayerHitEvent hit:
                    new HitClosure.__ProcessPlayerHitEvent_g__MasterClient_0_d { __4__this = new HitClosure { __4__this = this, playerHitEvent = hit } }.MoveNext();
                    break;
                case PlayerHitFromBeneathEvent below:
                    new BelowClosure.__ProcessPlayerHitFromBeneathEvent_g__MasterClient_0_d { __4__this = new BelowClosure { __4__this = this, playerHitEvent = below } }.MoveNext();
                    break;
                case JumpOnStructureEvent jump:
                    var closure = new JumpClosure { __4__this = this, jumpOnStructureEvent = jump };
                    if (jump.Player?.Controller != null && jump.Player.Controller.ControllerType == Il2CppRUMBLE.Players.ControllerType.Remote)
                        new JumpClosure.__ProcessJumpOnStructureEvent_g__RemoteClient_1_d { __4__this = closure }.MoveNext();
                    else
                        new JumpClosure.__ProcessJumpOnStructureEvent_g__MasterClient_0_d { __4__this = closure }.MoveNext();
                    break;
            }
        }

        /// <summary>One point of damage to the player the event names, as the health routines apply it.</summary>
        private static bool Damage(Il2CppRUMBLE.Players.Player player)
        {
            if (player?.Data != null && player.Data.HealthPoints > 0)
                player.Data.HealthPoints--;
            return false;
        }

        // The routines that change health, named as the interop layer shows local-function coroutines.
        public sealed class HitClosure : Il2CppSystem.Object
        {
            public CombatManager __4__this { get; set; }
            public PlayerHitEvent playerHitEvent { get; set; }
            public Il2CppSystem.Object activeGuardStone { get; set; }

            public sealed class __ProcessPlayerHitEvent_g__MasterClient_0_d : Il2CppSystem.Object
            {
                public HitClosure __4__this { get; set; }
                [MethodImpl(MethodImplOptions.NoInlining)]
                public bool MoveNext() => Damage(__4__this.playerHitEvent.Player);
            }
        }

        public sealed class BelowClosure : Il2CppSystem.Object
        {
            public CombatManager __4__this { get; set; }
            public ICombatEvent playerHitEvent { get; set; }

            public sealed class __ProcessPlayerHitFromBeneathEvent_g__MasterClient_0_d : Il2CppSystem.Object
            {
                public BelowClosure __4__this { get; set; }
                [MethodImpl(MethodImplOptions.NoInlining)]
                public bool MoveNext() => Damage((__4__this.playerHitEvent as PlayerHitFromBeneathEvent)?.Player);
            }
        }

        public sealed class JumpClosure : Il2CppSystem.Object
        {
            public CombatManager __4__this { get; set; }
            public JumpOnStructureEvent jumpOnStructureEvent { get; set; }

            public sealed class __ProcessJumpOnStructureEvent_g__MasterClient_0_d : Il2CppSystem.Object
            {
                public JumpClosure __4__this { get; set; }
                [MethodImpl(MethodImplOptions.NoInlining)]
                public bool MoveNext() => Damage(__4__this.jumpOnStructureEvent.Player);
            }

            public sealed class __ProcessJumpOnStructureEvent_g__RemoteClient_1_d : Il2CppSystem.Object
            {
                public JumpClosure __4__this { get; set; }
                [MethodImpl(MethodImplOptions.NoInlining)]
                public bool MoveNext() => Damage(__4__this.jumpOnStructureEvent.Player);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterStructureCollisionEvent(Structure first, Structure second, Collision collision)
            => RegisterCombatEvent(new StructureCollisionEvent
            {
                FirstStructureSnapshot = Snapshot(first),
                SecondStructureSnapshot = Snapshot(second),
                CollisionPoint = collision.contactCount > 0 ? collision.GetContact(0).point : first.transform.position,
                Timestamp = Time.frameCount,
            });

        public bool HasEventRegistered(Structure structure, Il2CppRUMBLE.Players.Player player) => registered.Contains((structure, player));

        public Il2CppReferenceArray<Structure> GetStructuresInRange(Vector3 position, float range, bool includeInPool, out int count)
        {
            var found = UnityEngine.SceneManagement.SceneManager.AllComponents<Structure>()
                .Where(structure => (includeInPool || !structure.IsInPool) && (structure.transform.position - position).magnitude <= range)
                .ToArray();
            count = found.Length;
            return found;
        }

        internal void OnStructureCollision(Structure structure, Collision collision)
        {
            if (collision.gameObject != null && collision.gameObject.GetComponentInParent<Structure>() is { } other && other != structure)
                RegisterStructureCollisionEvent(structure, other, collision);
        }

        private static StructureSnapshot Snapshot(Structure structure)
        {
            var body = structure.Rigidbody;
            return new StructureSnapshot
            {
                Structure = structure,
                StructureName = structure.resourceName ?? structure.name,
                Velocity = new Il2CppRUMBLE.Physics.VelocitySnapshot
                {
                    Positional = body == null ? Vector3.zero : body.velocity,
                    Angular = body == null ? Vector3.zero : body.angularVelocity,
                },
            };
        }
    }
}

namespace Il2CppRUMBLE.Players
{
    public enum ControllerType { PC, Remote }

    public class PlayerData : Il2CppSystem.Object
    {
        public short HealthPoints = 20;
    }

    public class Player : Il2CppSystem.Object
    {
        public PlayerController Controller;
        public PlayerData Data = new();
    }

    public class PlayerController : MonoBehaviour
    {
        public PlayerController(nint pointer) : base(pointer) { }
        public PlayerController() { }
        public short ActorNo;
        public bool IsInitialized = true;
        public ControllerType ControllerType = ControllerType.PC;
        public Il2CppRUMBLE.Players.Player AssignedPlayer;
        public Il2CppRUMBLE.MoveSystem.PlayerStackProcessor PlayerProcessor = new();
        public Subsystems.PlayerPhysics PlayerPhysics => GetComponentInChildren<Subsystems.PlayerPhysics>();
        public Subsystems.PlayerMovement PlayerMovement => GetComponentInChildren<Subsystems.PlayerMovement>();
        public Subsystems.PlayerVR PlayerVR => GetComponentInChildren<Subsystems.PlayerVR>();
        public Subsystems.Hitboxes.PlayerHitboxSystem PlayerHitboxSystem => GetComponentInChildren<Subsystems.Hitboxes.PlayerHitboxSystem>();
    }
}

namespace Il2CppRUMBLE.Players.Subsystems
{
    public class PlayerPhysics : MonoBehaviour
    {
        public PlayerPhysics(nint pointer) : base(pointer) { }
        public PlayerPhysics() { }
        public Rigidbody PhysicsRigidbody;
        public SphereCollider FootCollider;
        public CapsuleCollider pillBodyCollider;
        public Rigidbody VRrigidbody;
    }

    public class PlayerMovement : MonoBehaviour
    {
        public PlayerMovement(nint pointer) : base(pointer) { }
        public PlayerMovement() { }
        public bool Grounded;
        public Vector2 CurrentRawWalkInput;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsGrounded() => Grounded;
    }

    /// <summary>A tracked device: headset or hand.</summary>
    public class DeviceTransform : Il2CppSystem.Object
    {
        public Transform Transform;
    }

    public class PlayerVR : MonoBehaviour
    {
        public PlayerVR(nint pointer) : base(pointer) { }
        public PlayerVR() { }
        public Transform Origin;
        public DeviceTransform Headset = new();
        /// <summary>The tracked hands; the stand-in modifiers pull toward them.</summary>
        public DeviceTransform LeftHand = new(), RightHand = new();

        /// <summary>The floor point under the headset, at the origin's height.</summary>
        public Vector3 GetFeetPosition()
        {
            var head = Headset.Transform == null ? transform.position : Headset.Transform.position;
            return new Vector3(head.x, Origin == null ? transform.position.y : Origin.position.y, head.z);
        }
    }
}

namespace Il2CppRUMBLE.Players.Subsystems.Hitboxes
{
    public class PlayerHitbox : MonoBehaviour
    {
        public PlayerHitbox(nint pointer) : base(pointer) { }
        public PlayerHitbox() { }
        public Collider AttachedCollider => GetComponent<Collider>();
    }

    public class PlayerVCMuteHitbox : PlayerHitbox
    {
        public PlayerVCMuteHitbox(nint pointer) : base(pointer) { }
        public PlayerVCMuteHitbox() { }
    }

    public class PlayerHitboxSystem : MonoBehaviour
    {
        public PlayerHitboxSystem(nint pointer) : base(pointer) { }
        public PlayerHitboxSystem() { }
        public Il2CppSystem.Collections.Generic.List<PlayerHitbox> Hitboxes = new();
        public LayerMask CollisionMask = ~0;
    }
}

namespace Il2CppRUMBLE.Utilities
{
    public class PIDController<T> : Il2CppSystem.Object
    {
        [System.Flags]
        public enum ControlModes { Proportional = 1, Integral = 2, Derivative = 4 }
        public ControlModes activeControlModes = ControlModes.Proportional | ControlModes.Integral | ControlModes.Derivative;
        public T proportionalGain;
        public T integralGain;
        public T derivativeGain;
    }
    public class PIDControllerVelocity : PIDController<Vector3> { }
    public class PIDControllerAngularVelocity : PIDController<Vector3> { }

    /// <summary>One instance per scene, set when the component wakes.</summary>
    public class SceneSingleton<T> : MonoBehaviour where T : SceneSingleton<T>
    {
        public SceneSingleton(nint pointer) : base(pointer) => instance = (T)this;
        public SceneSingleton() => instance = (T)this;
        public static T instance { get; set; }
    }

    /// <summary>One instance for the whole game.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public Singleton(nint pointer) : base(pointer) => instance = (T)this;
        public Singleton() => instance = (T)this;
        public static T instance { get; set; }
    }
}

namespace Il2CppRUMBLE.Physics
{
    public class VelocitySnapshot : Il2CppSystem.Object
    {
        public Vector3 Positional;
        public Vector3 Angular;
    }
}

namespace Il2CppRUMBLE.Managers
{
    public class PlayerManager : Il2CppRUMBLE.Utilities.Singleton<PlayerManager>
    {
        public PlayerManager(nint pointer) : base(pointer) { }
        public PlayerManager() { }
        public bool IsInitialized = true;
        public Il2CppRUMBLE.Players.Player LocalPlayer;
    }

    public class SceneManager : Il2CppRUMBLE.Utilities.Singleton<SceneManager>
    {
        public SceneManager(nint pointer) : base(pointer) { }
        public SceneManager() { }
        public bool IsLoadingScene;
    }
}

namespace Il2CppBucketheadEntertainment.Behaviours.Movement.Physics
{
    public class Behaviour : MonoBehaviour { public Behaviour(nint pointer) : base(pointer) { } }
}
