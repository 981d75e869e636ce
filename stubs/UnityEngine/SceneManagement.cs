// Stand-in for the engine's scene management: scenes have a name, a handle and a load state; new
// game objects join the active scene. The host loads scenes with LoadScene.
namespace UnityEngine.SceneManagement
{
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }

    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode physicsMode) => localPhysicsMode = physicsMode;
    }

    public readonly struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) => this.data = data;
        public int handle => data?.Handle ?? 0;
        public string name => data?.Name;
        public bool isLoaded => data is { Loaded: true };
        public bool IsValid() => data != null;
        public GameObject[] GetRootGameObjects() =>
            data == null ? Array.Empty<GameObject>() : data.Objects.Where(o => o.transform.parent == null).ToArray();
        public PhysicsScene GetPhysicsScene() => data == null ? default : new PhysicsScene(data);
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    internal sealed class SceneData
    {
        private static int nextHandle;
        public readonly int Handle = ++nextHandle;
        public string Name;
        public bool Loaded = true;
        public readonly bool OwnPhysics;
        public readonly List<GameObject> Objects = new();
        public SceneData(string name, bool ownPhysics) { Name = name; OwnPhysics = ownPhysics; }
    }

    /// <summary>
    /// isDone is always true in this stub, whereas Unity's AsyncOperation reports false until its
    /// work has finished.
    /// </summary>
    public class AsyncOperation { public bool isDone => true; }

    public static class SceneManager
    {
        private static readonly List<SceneData> scenes = new();
        private static SceneData active;

        public static Scene GetActiveScene() => new(active);

        /// <summary>Host side: unloads the current scenes (and their objects) and makes a new active scene.</summary>
        public static Scene LoadScene(string name)
        {
            // Unlike Unity, which finishes a LoadScene on the next frame, this stub unloads every
            // scene at once and returns the new active scene.
            foreach (var scene in scenes.ToArray()) Unload(scene);
            active = new SceneData(name, false);
            scenes.Add(active);
            return new Scene(active);
        }

        public static Scene CreateScene(string name, CreateSceneParameters parameters)
        {
            var data = new SceneData(name, parameters.localPhysicsMode.HasFlag(LocalPhysicsMode.Physics3D));
            scenes.Add(data);
            return new Scene(data);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (scene.data != null) Unload(scene.data);
            return new AsyncOperation();
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            Forget(go);
            scene.data?.Objects.Add(go);
            go.scene = scene;
        }

        private static void Unload(SceneData scene)
        {
            scene.Loaded = false;
            scenes.Remove(scene);
            foreach (var go in scene.Objects.ToArray()) Object.Destroy(go);
            if (active == scene) active = null;
        }

        internal static void Adopt(GameObject go)
        {
            if (active == null) { active = new SceneData("", false); scenes.Add(active); }
            active.Objects.Add(go);
            go.scene = new Scene(active);
        }

        internal static void Forget(GameObject go) => go.scene.data?.Objects.Remove(go);
        internal static IEnumerable<GameObject> AllObjects => scenes.SelectMany(s => s.Objects);
        internal static IEnumerable<T> AllComponents<T>() where T : class => AllObjects.SelectMany(o => o.GetComponentsInChildren<T>()).Distinct();
    }
}
