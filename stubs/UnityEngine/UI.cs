// Stand-in for the engine's UI module: the types that the mod names.
namespace UnityEngine.UI
{
    public class Graphic : Behaviour { public Graphic(nint pointer) : base(pointer) { } }
    public class Image : Graphic { public Image(nint pointer) : base(pointer) { } }
    public class Text : Graphic { public Text(nint pointer) : base(pointer) { } }
    public class Outline : Behaviour { public Outline(nint pointer) : base(pointer) { } }
    public class Slider : Behaviour { public Slider(nint pointer) : base(pointer) { } }
    public class Toggle : Behaviour { public Toggle(nint pointer) : base(pointer) { } }
}

namespace UnityEngine
{
    /// <summary>An engine object's identity.</summary>
    public struct EntityId { public ulong m_rawData; }
}
