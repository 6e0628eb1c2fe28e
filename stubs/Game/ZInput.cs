// Stand-in for the game's input layer: named buttons a test presses, keys and mouse handed on to UnityEngine.Input, button paths.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    public static ZInput instance = new ZInput();

    /// <summary>True while the player uses a gamepad.</summary>
    public static bool GamepadActive;

    // Button name -> the frame it went down in.
    private static readonly Dictionary<string, int> _held = new Dictionary<string, int>();
    // Button name -> the input path it is bound to.
    private static readonly Dictionary<string, string> _paths = new Dictionary<string, string>();
    // Key -> (frame last looked at, held then, frame it went down, frame it went up).
    private static readonly Dictionary<KeyCode, (int seen, bool held, int down, int up)> _keys = new Dictionary<KeyCode, (int, bool, int, int)>();
    public static Dictionary<string, string> s_keyLocalizationMap = new Dictionary<string, string>();

    /// <summary>Presses or releases a button; a press counts as "down" in the next frame.</summary>
    public static void SetButton(string name, bool held)
    {
        if (!held) _held.Remove(name);
        else if (!_held.ContainsKey(name)) _held[name] = Time.frameCount + 1;
    }

    /// <summary>Held when pressed through SetButton or when the key of its bound path is held.</summary>
    public static bool GetButton(string name) =>
        _held.ContainsKey(name) || (_paths.TryGetValue(name, out var path) && PathKey(path, out var key) && GetKey(key));

    public static bool GetButtonDown(string name) =>
        (_held.TryGetValue(name, out var frame) && frame == Time.frameCount) || (_paths.TryGetValue(name, out var path) && PathKey(path, out var key) && GetKeyDown(key));

    /// <summary>Lets go of a button, so the press is not seen again.</summary>
    public static void ResetButtonStatus(string name) => _held.Remove(name);

    /// <summary>Binds the game's buttons to their default keys and mouse buttons, as a session starts.</summary>
    public static void Initialize()
    {
        foreach (var (name, key) in new[] { ("Use", KeyCode.E), ("GP", KeyCode.F), ("Inventory", KeyCode.Tab), ("AltPlace", KeyCode.LeftShift), ("Crouch", KeyCode.LeftControl), ("Run", KeyCode.LeftShift) })
            instance.AddButton(name, KeyCodeToPath(key, false));
        for (int i = 1; i <= 8; i++) instance.AddButton("Hotbar" + i, KeyCodeToPath(KeyCode.Alpha1 + i - 1, false));
        instance.AddButton("Attack", "<Mouse>/leftButton");
        instance.AddButton("Remove", "<Mouse>/middleButton");
    }

    public void AddButton(string name, string path, bool altKey = false, bool showHints = true, bool rebindable = true, float repeatDelay = 0f, float repeatInterval = 0f) =>
        _paths[name] = path;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Key(key).held;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Key(key).down == Time.frameCount;
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Key(key).up == Time.frameCount;
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static Vector3 pointerPosition => Input.mousePosition;

    public static bool IsGamepadActive() => GamepadActive;
    // The stand-in has no touch screen.
    public static bool IsTouchActive() => false;

    // Edges are found by looking at a key once a frame, as the game's input update does.
    private static (int seen, bool held, int down, int up) Key(KeyCode key)
    {
        bool now = Input.GetKey(key);
        int f = Time.frameCount;
        // A key first looked at while held counts as pressed in that frame.
        if (!_keys.TryGetValue(key, out var s)) s = (f - 1, false, -1, -1);
        if (s.seen != f) s = (f, now, now && !s.held ? f : s.down, !now && s.held ? f : s.up);
        _keys[key] = s;
        return s;
    }

    public static string KeyCodeToPath(KeyCode keyCode, bool gamepad) =>
        (gamepad ? "<Gamepad>/" : "<Keyboard>/") + keyCode.ToString().ToLowerInvariant();

    private static bool PathKey(string path, out KeyCode key)
    {
        key = KeyCode.None;
        int i = path.IndexOf('/');
        return i >= 0 && Enum.TryParse(path.Substring(i + 1), true, out key);
    }

    /// <summary>The text a path is shown with: its localized key name, else the key name.</summary>
    public string MapKeyFromPath(string path)
    {
        string key = path.Substring(path.IndexOf('/') + 1);
        return s_keyLocalizationMap.TryGetValue(key, out var text) ? text : key.ToUpperInvariant();
    }
}
