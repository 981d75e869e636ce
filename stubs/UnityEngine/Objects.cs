// Stand-in for the engine's object model: objects, game objects, components and the transform
// hierarchy. Objects keep what is set on them; destroyed objects compare equal to null.
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        private static int nextId;
        private readonly int instanceId = Interlocked.Increment(ref nextId);
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public Object() { }
        public Object(nint pointer) { }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name;

        /// <summary>
        /// Destroys at once here, unlike Unity, which delays Destroy until after the current update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.OnDestroyed();
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        /// <summary>
        /// Does nothing here, unlike Unity, which moves the object into a scene kept across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }
        internal virtual void OnDestroyed() { destroyed = true; WasCollected = true; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => obj != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => instanceId;
    }

    public class Component : Object
    {
        internal GameObject owner;
        public Component() { }
        public Component(nint pointer) : base(pointer) { }
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public new string name { get => owner?.name ?? base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public T GetComponent<T>() where T : class => owner?.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => owner?.GetComponents<T>() ?? Array.Empty<T>();
        public T GetComponentInParent<T>() where T : class => owner?.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() where T : class => owner?.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() where T : class => owner?.GetComponentsInChildren<T>() ?? Array.Empty<T>();
        public bool TryGetComponent<T>(out T component) where T : class => (component = GetComponent<T>()) != null;
        public bool CompareTag(string tag) => owner?.tag == tag;
        internal override void OnDestroyed() { base.OnDestroyed(); owner?.components.Remove(this); }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(nint pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(nint pointer) : base(pointer) { }
    }

    /// <summary>Names a component that the engine adds with the one it marks.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent(Type type) : Attribute
    {
        public Type Type { get; } = type;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform { owner = this };
            components.Add(t);
            SceneManagement.SceneManager.Adopt(this);
        }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public SceneManagement.Scene scene { get; internal set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag; Unity also sends OnEnable or OnDisable to the object's behaviours,
        /// which this stub never does.
        /// </summary>
        public void SetActive(bool value) => active = value;

        /// <summary>
        /// Unity calls Awake and OnEnable on a new script as it is added; this stub only constructs
        /// and attaches it.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var ctor = typeof(T).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(nint) }, null);
            var component = ctor != null ? (T)ctor.Invoke(new object[] { (nint)0 }) : Activator.CreateInstance<T>();
            component.owner = this;
            components.Add(component);
            // Components the engine adds along with this one, as a text adds its mesh renderer.
            foreach (var required in typeof(T).GetCustomAttributes<RequireComponent>(true))
                if (!components.Any(existing => required.Type.IsInstanceOfType(existing)))
                    typeof(GameObject).GetMethod(nameof(AddComponent))!.MakeGenericMethod(required.Type).Invoke(this, null);
            return component;
        }
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) where T : class => (component = GetComponent<T>()) != null;
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } found) return found;
            return null;
        }
        /// <summary>
        /// Includes inactive children here, whereas Unity's overloads without includeInactive skip
        /// components on inactive game objects.
        /// </summary>
        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() where T : class =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        /// <summary>Host side: calls a message method such as OnCollisionEnter on each component that has it.</summary>
        public void SendMessage(string method, object argument)
        {
            // Components lacking the method are skipped silently, unlike Unity's default, which
            // logs an error when nothing receives the message.
            foreach (var component in components.ToArray())
                component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(component, new[] { argument });
        }

        /// <summary>
        /// Sends no OnDestroy to the components, unlike Unity; they are only marked destroyed.
        /// </summary>
        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var component in components) component.destroyed = true;
            transform.SetParent(null);
            SceneManagement.SceneManager.Forget(this);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.gameObject.name == part)) == null) return null;
            return t;
        }
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var p = position; var r = rotation; var s = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = r; position = p;
                var ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(ps.x == 0 ? s.x : s.x / ps.x, ps.y == 0 ? s.y : s.y / ps.y, ps.z == 0 ? s.z : s.z / ps.z);
            }
        }

        public Matrix4x4 localToWorldMatrix =>
            (parentTransform == null ? Matrix4x4.identity : parentTransform.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale
        {
            get
            {
                var p = parentTransform == null ? Vector3.one : parentTransform.lossyScale;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localRotation = r; localPosition = p; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
    }

    /// <summary>Engine clock; the host advances it with <see cref="Step"/> and <see cref="StepFixed"/>.</summary>
    public static class Time
    {
        public static int frameCount { get; private set; }
        /// <summary>
        /// Unlike Unity, where time read inside FixedUpdate gives fixedTime, this moves only with
        /// Step, even during StepFixed.
        /// </summary>
        public static float time { get; private set; }
        /// <summary>
        /// Keeps the last Step's length inside StepFixed too, unlike Unity, which returns
        /// fixedDeltaTime within FixedUpdate.
        /// </summary>
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)fixedTimeAsDouble;
        public static double fixedTimeAsDouble { get; private set; }
        public static bool inFixedTimeStep { get; private set; }
        /// <summary>
        /// Advances only with Step here; in Unity it follows the wall clock.
        /// </summary>
        public static double realtimeSinceStartupAsDouble { get; private set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        /// <summary>Host side: starts a new frame that lasts <paramref name="seconds"/>.</summary>
        public static void Step(float seconds)
        {
            frameCount++;
            deltaTime = seconds;
            time += seconds;
            realtimeSinceStartupAsDouble += seconds;
        }
        /// <summary>Host side: runs <paramref name="body"/> as one fixed step, advancing fixed time first.</summary>
        public static void StepFixed(Action body)
        {
            fixedTimeAsDouble += fixedDeltaTime;
            inFixedTimeStep = true;
            try { body(); } finally { inFixedTimeStep = false; }
        }
    }

    public static class Application
    {
        /// <summary>
        /// Settable with a fixed default here, unlike Unity, where it is read-only and set in the
        /// player settings.
        /// </summary>
        public static string version { get; set; } = "1.0";
    }
}
