// Stand-in for Unity's immediate-mode GUI: GUI, GUIStyle, Event, Font; draws nothing, keeps styles and focus.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, KeyDown = 4, Repaint = 7, Used = 12 }
    public enum FontStyle { Normal = 0, Italic = 2 }
    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3 }
    public enum TextClipping { Overflow = 0, Clip = 1 }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; clipping = other.clipping; richText = other.richText;
            border = other.border == null ? null : new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            padding = other.padding == null ? null : new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = Copy(other.normal); hover = Copy(other.hover); focused = Copy(other.focused);
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public bool richText { get; set; }
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
    }

    // A font holds the characters it can draw; a dynamic (OS) font can draw any.
    public class Font : Object
    {
        public readonly HashSet<char> m_characters = new HashSet<char>();

        public bool dynamic { get; set; }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames[0], dynamic = true };
        public bool HasCharacter(char c) => dynamic || m_characters.Contains(c);
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { if (dynamic) m_characters.UnionWith(characters); }
    }

    // The event the current OnGUI call handles; a test or the host sets it (a repaint by default).
    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }

        public void Use() => type = EventType.Used;
    }

    public static class GUIUtility
    {
        // The focused control, 0 for none.
        public static int keyboardControl { get; set; }
    }

    // Draws nothing. A mouse-down inside a text field gives it the keyboard focus; a key typed while it has the focus adds its character.
    public static class GUI
    {
        private static string s_nextName, s_focused = "";

        public static Color color { get; set; } = Color.white;

        public static void DrawTexture(Rect position, Texture2D image) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void SetNextControlName(string name) => s_nextName = name;
        public static string GetNameOfFocusedControl() => GUIUtility.keyboardControl != 0 ? s_focused : "";

        public static void FocusControl(string name)
        {
            s_focused = name ?? "";
            GUIUtility.keyboardControl = s_focused.Length == 0 ? 0 : s_focused.GetHashCode() | 1;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string name = s_nextName;
            s_nextName = null;
            Event e = Event.current;
            if (e != null && e.type == EventType.MouseDown && position.Contains(e.mousePosition)) { FocusControl(name); e.Use(); }
            else if (e != null && e.type == EventType.KeyDown && e.character != '\0' && name != null && GetNameOfFocusedControl() == name) { text += e.character; e.Use(); }
            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }
}
