// Stand-in for Unity's platform services: Screen, Application, SystemInfo, PlayerPrefs (in memory), Resources, Random.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// These are settable and fixed at 1920×1080 here; Unity's width and height are read-only
        /// and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// Settable here; Unity's isFocused is read-only.
        /// </summary>
        public static bool isFocused { get; set; } = true;
    }

    public static class SystemInfo
    {
        /// <summary>Null on a dedicated (headless) server; the host has a device.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Direct3D11;
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
        public static string GetString(string key, string defaultValue) => _strings.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) => _strings[key] = value;
    }

    public static class Resources
    {
        /// <summary>Every loaded object of the type, assets and inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Array.ConvertAll(FindObjectsOfTypeAll(typeof(T)), o => (T)o);

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var found = new List<Object>();
            foreach (var o in Object.m_live.Values)
                if (!o.m_destroyed && type.IsInstanceOfType(o)) found.Add(o);
            return found.ToArray();
        }
    }

    public static class Random
    {
        // Seeded, so runs repeat.
        private static readonly System.Random _rng = new System.Random(12345);

        /// <summary>A number in [0, 1].</summary>
        public static float value => (float)(_rng.Next(0, 1 << 24) / (double)((1 << 24) - 1));

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
}
