// The loader's and the game's part, and no more: it creates TrainerMod and calls its lifecycle,
// loads a map with a local player and a structure, steps frames and fixed steps, moves the player
// and the structure from its own input, calls the game methods that the mod patches and presses
// keys. Program.cs runs it as a console program; the tests start the mod through it too.
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using MelonLoader;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RumbleFlightTrainer.Example;

public sealed class GameHost
{
    private float fixedBacklog;
    private bool wasOnDisc;
    private readonly List<Func<Keyboard, UnityEngine.InputSystem.Controls.KeyControl>> pressed = new();

    public TrainerMod Mod { get; private set; } = null!;
    public PlayerController Controller { get; private set; } = null!;
    public Rigidbody PlayerBody { get; private set; } = null!;
    public Transform Headset { get; private set; } = null!;
    public Structure Disc { get; private set; } = null!;
    public Player LocalPlayer { get; private set; } = null!;

    /// <summary>The player's velocity for the coming steps, as the game's movement would set it.</summary>
    public UnityEngine.Vector3 PlayerVelocity { get; set; }

    /// <summary>
    /// While set, the disc lies under the player's feet and the engine reports the contact each
    /// fixed step; clearing it reports the contact's end.
    /// </summary>
    public bool OnDisc { get; set; }

    /// <summary>The optional settings-menu mod when it is installed; Start registers it before the trainer.</summary>
    public MelonMod? Menu { get; set; }

    /// <summary>While set, the disc breaks in the next fixed step, after that step's contact report, as a hit during physics breaks it.</summary>
    public bool BreakDisc { get; set; }

    /// <summary>Creates the mod as the loader does: registers it and calls both initialize steps.</summary>
    public void Start()
    {
        Menu?.Register();
        Mod = new TrainerMod();
        Mod.Register();
        Mod.OnInitializeMelon();
        Mod.OnLateInitializeMelon();
    }

    /// <summary>
    /// Sets one value in the mod's config.cfg, as a player editing the file between starts does.
    /// The value is written as TOML text, for example "true" or "2.5".
    /// </summary>
    public static void EditConfig(string section, string key, string value)
    {
        var path = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "RumbleFlightTrainer", "config.cfg");
        var lines = File.ReadAllLines(path);
        var inSection = false;
        for (int index = 0; index < lines.Length; index++)
        {
            if (lines[index].StartsWith('['))
                inSection = lines[index] == $"[{section}]";
            else if (inSection && lines[index].StartsWith(key + " = ", StringComparison.Ordinal))
                lines[index] = $"{key} = {value}";
        }
        File.WriteAllLines(path, lines);
    }

    /// <summary>Forgets the loaded preferences, as quitting the game does, so the next start reads the file.</summary>
    public static void Restart() => MelonPreferences.ResetForHost();

    /// <summary>Unloads the mod and saves the preferences, as the loader does on quit.</summary>
    public void Quit()
    {
        Mod.OnApplicationQuit();
        Mod.OnDeinitializeMelon();
        Mod.Unregister();
        Menu?.Unregister();
        // The loader writes every preference file when the game quits.
        MelonPreferences.Save();
    }

    /// <summary>Loads a scene; a trainer map gets its floor, managers, the local player and a disc.</summary>
    public void LoadMap(string name)
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene(name);
        new GameObject("Game managers").AddComponent<SceneManager>();
        var managers = new GameObject("Player manager").AddComponent<PlayerManager>();
        new GameObject("Combat manager").AddComponent<CombatManager>();
        // The project's layer names: the map's static geometry is on the environment layer.
        LayerMask.SetLayerName(9, "Environment");
        var floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.gameObject.layer = 9;
        floor.size = new UnityEngine.Vector3(60f, 1f, 60f);
        floor.transform.position = new UnityEngine.Vector3(0f, -0.5f, 0f);
        var bounds = new GameObject("Map bounds").AddComponent<BoxCollider>();
        bounds.isTrigger = true;
        bounds.size = new UnityEngine.Vector3(60f, 40f, 60f);
        bounds.transform.position = new UnityEngine.Vector3(0f, 15f, 0f);

        var player = new GameObject("Player Controller");
        Controller = player.AddComponent<PlayerController>();
        LocalPlayer = new Player { Controller = Controller };
        Controller.AssignedPlayer = LocalPlayer;
        managers.LocalPlayer = LocalPlayer;
        var physics = Child(player, "Physics").AddComponent<PlayerPhysics>();
        PlayerBody = physics.gameObject.AddComponent<Rigidbody>();
        PlayerBody.mass = 70f;
        physics.PhysicsRigidbody = PlayerBody;
        physics.pillBodyCollider = physics.gameObject.AddComponent<CapsuleCollider>();
        physics.pillBodyCollider.radius = 0.225f;
        physics.pillBodyCollider.height = 1.675f;
        PlayerBody.position = new UnityEngine.Vector3(0f, 0.9f, 0f);
        var hitboxes = Child(player, "Hitboxes").AddComponent<Il2CppRUMBLE.Players.Subsystems.Hitboxes.PlayerHitboxSystem>();
        var torso = Child(physics.gameObject, "Hitbox torso");
        var torsoShape = torso.AddComponent<BoxCollider>();
        torsoShape.isTrigger = true;
        torsoShape.size = new UnityEngine.Vector3(0.45f, 1.2f, 0.3f);
        hitboxes.Hitboxes.Add(torso.AddComponent<Il2CppRUMBLE.Players.Subsystems.Hitboxes.PlayerHitbox>());
        Child(player, "Movement").AddComponent<PlayerMovement>().Grounded = true;
        var vr = Child(player, "VR").AddComponent<PlayerVR>();
        physics.VRrigidbody = vr.gameObject.AddComponent<Rigidbody>();
        vr.Origin = Child(vr.gameObject, "Origin").transform;
        Headset = Child(vr.Origin.gameObject, "Headset").transform;
        vr.Headset.Transform = Headset;
        vr.LeftHand.Transform = Child(Headset.gameObject, "Left hand").transform;
        vr.LeftHand.Transform.localPosition = new UnityEngine.Vector3(-0.25f, -0.45f, 0.35f);
        vr.RightHand.Transform = Child(Headset.gameObject, "Right hand").transform;
        vr.RightHand.Transform.localPosition = new UnityEngine.Vector3(0.25f, -0.45f, 0.35f);

        Disc = new GameObject("Disc").AddComponent<Structure>();
        Disc.resourceName = "Disc";
        var discBody = Disc.gameObject.AddComponent<Rigidbody>();
        discBody.mass = 30f;
        Disc.gameObject.AddComponent<ProcessableComponent>();
        var discShape = Disc.gameObject.AddComponent<BoxCollider>();
        discShape.size = new UnityEngine.Vector3(0.8f, 0.2f, 0.8f);
        Disc.transform.position = new UnityEngine.Vector3(1.5f, 1.2f, 0.5f);
        Disc.gameObject.SetActive(false);
    }

    /// <summary>
    /// One frame of the given length: fixed steps first (the host moves the bodies, then the mod
    /// observes), then update, the coroutines and late update.
    /// </summary>
    public void Frame(float seconds = 1f / 50f)
    {
        Time.Step(seconds);
        foreach (var key in pressed)
            key(Keyboard.current).Press();
        pressed.Clear();
        for (fixedBacklog += seconds; fixedBacklog >= Time.fixedDeltaTime - 1e-6f; fixedBacklog -= Time.fixedDeltaTime)
            Time.StepFixed(() =>
            {
                MoveBodies(Time.fixedDeltaTime);
                Mod.OnFixedUpdate();
                if (OnDisc || wasOnDisc)
                    ReportFeetOnDisc(OnDisc ? "OnCollisionStay" : "OnCollisionExit");
                wasOnDisc = OnDisc;
                if (BreakDisc)
                {
                    BreakDisc = false;
                    Disc.Kill();
                }
            });
        Mod.OnUpdate();
        MelonCoroutines.StepForHost();
        Mod.OnLateUpdate();
    }

    /// <summary>Runs frames for the given number of seconds.</summary>
    public void Run(float seconds)
    {
        for (float elapsed = 0f; elapsed < seconds - 1e-4f; elapsed += 1f / 50f)
            Frame();
    }

    private void MoveBodies(float step)
    {
        if (PlayerBody == null || PlayerBody.gameObject == null)
            return;
        PlayerBody.linearVelocity = PlayerVelocity;
        Controller.PlayerPhysics.VRrigidbody.linearVelocity = PlayerVelocity;
        PlayerBody.position += PlayerVelocity * step;
        Headset.position = PlayerBody.position + new UnityEngine.Vector3(0f, 0.75f, 0f);
        Headset.rotation = PlayerVelocity.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(new UnityEngine.Vector3(PlayerVelocity.x, 0f, PlayerVelocity.z) + UnityEngine.Vector3.forward * 1e-3f, UnityEngine.Vector3.up)
            : Headset.rotation;
        if (OnDisc)
        {
            Disc.transform.position = PlayerBody.position - new UnityEngine.Vector3(0f, 0.9375f, 0f);
            Disc.Rigidbody.linearVelocity = PlayerVelocity;
        }
        else if (Disc != null && Disc.gameObject.activeSelf)
        {
            var body = Disc.Rigidbody;
            body.position += body.linearVelocity * step;
        }
    }

    /// <summary>Takes the disc from the pool in front of the player, as a structure spawn does.</summary>
    public void FetchDisc()
    {
        Disc.transform.position = PlayerBody.position + new UnityEngine.Vector3(0.8f, 0.4f, 0.6f);
        Disc.OnFetchFromPool();
    }

    /// <summary>One step of the hold modifier on the disc, pulling it toward the hand.</summary>
    public void HoldDisc(UnityEngine.Vector3 velocity)
    {
        Disc.Rigidbody.linearVelocity = velocity;
        new HoldModifier().Execute(Controller.PlayerProcessor,
            new StackConfiguration { Processor = Controller.PlayerProcessor, TargetProcessable = Disc.GetComponent<ProcessableComponent>() });
    }

    /// <summary>The engine's contact report between the player's body and the disc under it (stay or exit).</summary>
    private void ReportFeetOnDisc(string message)
    {
        var body = PlayerBody.GetComponent<CapsuleCollider>();
        var disc = Disc.Collider;
        var feet = PlayerBody.position - new UnityEngine.Vector3(0f, 0.8375f, 0f);
        PlayerBody.gameObject.SendMessage(message, new Collision
        {
            collider = disc,
            relativeVelocity = Disc.Rigidbody.linearVelocity - PlayerBody.linearVelocity,
            impulse = new UnityEngine.Vector3(0f, PlayerBody.mass * 9.81f * Time.fixedDeltaTime, 0f),
            contacts = new[] { new ContactPoint { point = feet, normal = UnityEngine.Vector3.up, thisCollider = body, otherCollider = disc } },
            m_Pair = new ContactPair
            {
                collider = body, otherCollider = disc,
                m_ColliderID = new EntityId { m_rawData = (uint)body.GetInstanceID() },
                m_OtherColliderID = new EntityId { m_rawData = (uint)disc.GetInstanceID() },
            },
        });
    }

    /// <summary>One step of the flick modifier on the disc, throwing it from the hands.</summary>
    public void FlickDisc(UnityEngine.Vector3 velocity)
    {
        Disc.Rigidbody.linearVelocity = velocity;
        new FlickModifier().Execute(Controller.PlayerProcessor,
            new StackConfiguration { Processor = Controller.PlayerProcessor, TargetProcessable = Disc.GetComponent<ProcessableComponent>() });
    }

    /// <summary>The disc strikes the player: the combat manager registers the hit.</summary>
    public void HitPlayer() => CombatManager.instance.RegisterPlayerHitEvent(Disc, LocalPlayer);

    /// <summary>The disc touches the floor: the engine reports the collision to the disc.</summary>
    public void DiscHitsFloor()
    {
        var floor = AllObjects().First(o => o.name == "Floor").GetComponent<BoxCollider>();
        var point = Disc.transform.position - new UnityEngine.Vector3(0f, 0.1f, 0f);
        Disc.gameObject.SendMessage("OnCollisionEnter", new Collision
        {
            collider = floor,
            relativeVelocity = -Disc.Rigidbody.linearVelocity,
            impulse = new UnityEngine.Vector3(0f, 40f, 0f),
            contacts = new[] { new ContactPoint { point = point, normal = UnityEngine.Vector3.up, thisCollider = Disc.Collider, otherCollider = floor } },
        });
    }

    /// <summary>Presses a key during the next frame, as the player does between frames.</summary>
    public void Press(Func<Keyboard, UnityEngine.InputSystem.Controls.KeyControl> key) => pressed.Add(key);

    /// <summary>The texts of active HUD labels in the active scene, as the player would read them.</summary>
    public static List<string> VisibleTexts() => AllObjects()
        .SelectMany(o => o.GetComponents<TextMeshPro>())
        .Where(text => text.gameObject.activeInHierarchy && !string.IsNullOrWhiteSpace(text.text))
        .Select(text => $"{text.name}: {text.text}")
        .Distinct()
        .ToList();

    /// <summary>Active objects under the HUD roots that draw a line, by name.</summary>
    public static List<string> VisibleLines() => AllObjects()
        .Where(o => o.activeInHierarchy && o.GetComponent<LineRenderer>() is { enabled: true })
        .Select(o => o.name)
        .ToList();

    private static IEnumerable<GameObject> AllObjects()
    {
        var stack = new Stack<GameObject>(UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects());
        while (stack.Count > 0)
        {
            var next = stack.Pop();
            yield return next;
            for (int index = 0; index < next.transform.childCount; index++)
                stack.Push(next.transform.GetChild(index).gameObject);
        }
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }
}
