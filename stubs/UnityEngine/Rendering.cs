// Stand-in for the engine's rendering objects. Nothing is drawn: renderers, materials, meshes
// and line renderers keep what the mod sets on them so a host can read the picture back.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    [Flags] public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }
    public enum LineAlignment { View = 0, TransformZ = 1 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new();
        /// <summary>Every shader name is known; the same name gives the same shader.</summary>
        public static Shader Find(string name)
        {
            // Unity returns null for a shader name it does not know.
            lock (shaders)
                return shaders.TryGetValue(name, out var s) ? s : shaders[name] = new Shader { name = name };
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new();
        private readonly HashSet<string> keywords = new();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); shader = source.shader; renderQueue = source.renderQueue; name = source.name; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string property, Color value) => properties[property] = value;
        public Color GetColor(string property) => properties.TryGetValue(property, out var v) && v is Color c ? c : default;
        public void SetFloat(string property, float value) => properties[property] = value;
        public float GetFloat(string property) => properties.TryGetValue(property, out var v) ? Convert.ToSingle(v) : 0f;
        public void SetInt(string property, int value) => properties[property] = (float)value;
        public int GetInt(string property) => (int)GetFloat(property);
        public bool HasProperty(string property) => properties.ContainsKey(property);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (var (k, v) in source.properties) properties[k] = v;
            keywords.UnionWith(source.keywords);
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity's mesh getter hands out a copy of the shared mesh, while here it returns the
        /// shared mesh itself, so edits change it for every filter using it.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Unity's material getter gives this renderer its own copy of the shared material, while
        /// here it returns the shared one, so edits reach every renderer that uses it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        /// <summary>
        /// Unity counts a renderer as visible when some camera sees it, while here being enabled
        /// and active in the hierarchy is enough.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
        public void SetPositions(Vector3[] points)
        {
            for (int i = 0; i < Math.Min(points.Length, positions.Length); i++) positions[i] = points[i];
        }
        public int GetPositions(Vector3[] points)
        {
            var n = Math.Min(points.Length, positions.Length);
            Array.Copy(positions, points, n);
            return n;
        }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
    }
}
