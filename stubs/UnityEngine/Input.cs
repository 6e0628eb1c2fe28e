// Stand-in for Unity's Input: keys, mouse buttons, mouse position and wheel that the host or a test sets.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum IMECompositionMode { Auto = 0, On = 1 }

    public static class Input
    {
        // Key or mouse button -> the frame it went down in (mouse button n is stored as -1 - n).
        private static readonly Dictionary<int, int> _held = new Dictionary<int, int>();
        private static Vector2 _scroll;
        private static int _scrollFrame = -1;

        /// <summary>Presses or releases a key; a press counts as "down" in the next frame.</summary>
        public static void SetKey(KeyCode key, bool held) => Set((int)key, held);

        /// <summary>Presses or releases mouse button 0 (left), 1 (right) or 2 (middle), as SetKey.</summary>
        public static void SetMouseButton(int button, bool held) => Set(-1 - button, held);

        /// <summary>Turns the wheel by <paramref name="delta"/> in the next frame only.</summary>
        public static void SetScroll(Vector2 delta) { _scroll = delta; _scrollFrame = Time.frameCount + 1; }

        private static void Set(int code, bool held)
        {
            if (!held) _held.Remove(code);
            else if (!_held.ContainsKey(code)) _held[code] = Time.frameCount + 1;
        }

        public static bool GetKey(KeyCode key) => _held.ContainsKey((int)key);
        public static bool GetMouseButton(int button) => _held.ContainsKey(-1 - button);
        public static bool anyKeyDown => _held.ContainsValue(Time.frameCount);
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta => _scrollFrame == Time.frameCount ? _scroll : Vector2.zero;
        public static IMECompositionMode imeCompositionMode { get; set; }
    }
}
