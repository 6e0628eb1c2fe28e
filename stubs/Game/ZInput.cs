// Stand-in for the game's input layer: named buttons that the host or a test presses and releases.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    // Button name -> the frame it went down in.
    private static readonly Dictionary<string, int> _held = new Dictionary<string, int>();

    /// <summary>Presses or releases a button; a press counts as "down" in the next frame.</summary>
    public static void SetButton(string name, bool held)
    {
        if (!held) _held.Remove(name);
        else if (!_held.ContainsKey(name)) _held[name] = Time.frameCount + 1;
    }

    public static bool GetButton(string name) => _held.ContainsKey(name);
    public static bool GetButtonDown(string name) => _held.TryGetValue(name, out var frame) && frame == Time.frameCount;
}
