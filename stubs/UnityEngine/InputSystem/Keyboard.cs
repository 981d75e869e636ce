// Stand-in for the engine's input system: the host presses keys, and a press counts in the
// frame (Time.frameCount) in which it was made.
namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        private int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        /// <summary>Host side: presses the key in the current frame.</summary>
        public void Press() => pressedFrame = Time.frameCount;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; } = new();
        public KeyControl f7Key { get; } = new();
        public KeyControl f8Key { get; } = new();
    }
}
