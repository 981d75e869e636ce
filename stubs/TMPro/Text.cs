// Stand-in for the text renderer. A text keeps its string, font, size, colour and layout; its
// bounds are measured from the string with a fixed glyph box (0.6 x 1 of the font size, in tenths
// of a unit), as nothing is drawn.
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }

    public class TMP_FontAsset : Object
    {
        public Material material { get; set; }
    }

    public class TMP_Text : MonoBehaviour
    {
        private static TMP_FontAsset defaultFont;
        private RectTransform rect;
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TMP_FontAsset font { get; set; } = defaultFont ??= new TMP_FontAsset
        {
            name = "Default SDF", material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Default SDF Material" },
        };
        public Material fontSharedMaterial { get => font?.material; set { if (font != null) font.material = value; } }
        public Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public RectTransform rectTransform => rect ??= new RectTransform();
        public Mesh mesh { get; } = new();
        public void ForceMeshUpdate() { }
        public void UpdateMeshPadding() { }
        public Vector2 GetPreferredValues(string value)
        {
            var lines = (value ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.06f, lines.Length * fontSize * 0.1f);
        }

        public Bounds textBounds
        {
            get
            {
                var lines = (text ?? "").Split('\n');
                var width = lines.Max(l => l.Length) * fontSize * 0.06f;
                var height = lines.Length * fontSize * 0.1f;
                var size = rectTransform.sizeDelta;
                var pivot = rectTransform.pivot;
                var center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);
                return new Bounds(center, new Vector3(width, height, 0f));
            }
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text { }
}

namespace TMPro
{
    /// <summary>Keeps the namespace present for its imports; the mod uses the Il2CppTMPro types.</summary>
    public static class TMProNamespace { }
}

namespace UnityEngine
{
    /// <summary>Layout rectangle of a text; keeps its size and pivot.</summary>
    public class RectTransform
    {
        public Vector2 sizeDelta { get; set; } = new(20f, 5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    }

    public static class Resources
    {
        /// <summary>Objects of a type that the host has registered with <see cref="Register"/>.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => loaded.OfType<T>().Where(o => o != null).ToArray();
        private static readonly List<Object> loaded = new();
        public static void Register(Object asset) => loaded.Add(asset);
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class EventSystemsNamespace { }
}

namespace UnityEngine.XR
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class XRNamespace { }
}
