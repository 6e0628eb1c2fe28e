// Stand-in for BepInEx's chainloader: finds the BepInPlugin classes of an assembly, orders them by
// their BepInDependency attributes and adds each to a game object of its own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loads the plug-ins of <paramref name="assembly"/>; returns them in load order.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var found = new Dictionary<string, Type>();
            foreach (var t in assembly.GetTypes())
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta != null && typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract) found[meta.GUID] = t;
            }

            var loaded = new List<BaseUnityPlugin>();
            var done = new HashSet<string>();
            var visiting = new HashSet<string>();

            bool Load(string guid)
            {
                if (done.Contains(guid)) return true;
                if (!found.TryGetValue(guid, out var type) || !visiting.Add(guid)) return false;
                foreach (var dep in type.GetCustomAttributes<BepInDependency>())
                {
                    if (Load(dep.DependencyGUID)) continue;
                    if ((dep.Flags & BepInDependency.DependencyFlags.HardDependency) == 0) continue;
                    System.Console.WriteLine("[Error  :BepInEx] " + guid + " is missing its dependency " + dep.DependencyGUID + " and is skipped");
                    return false;
                }
                done.Add(guid);
                var go = new GameObject(guid);
                loaded.Add((BaseUnityPlugin)go.AddComponent(type));
                return true;
            }

            foreach (var guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid);
            return loaded;
        }
    }
}
