/*
 * Caches, for each Inventory, item totals keyed by shared item name, so that count and presence
 * queries do not rescan the inventory every time. Each Inventory maps weakly to an Entry. Touch
 * bumps the entry's version, and Get rebuilds the totals when the version, the world level or a
 * five-second age check shows the cache is stale. Count, Has and HasAny all read through Get, so
 * code that changes an inventory must call Touch for the change to show before the age limit runs
 * out.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Meldador.Convenience;

static class ChestIndex
{
    /// <summary>
    /// Seconds after which a cached build is redone even if nothing called Touch.
    /// </summary>
    const float MaxAge = 5f;

    sealed class Entry
    {
        public int Ver;
        public float BuiltTime;
        /// <summary>
        /// Ver starts at 0, so -1 here and int.MinValue below make the first Get for a new entry
        /// always rebuild.
        /// </summary>
        public int BuiltVer = -1;
        public int BuiltWorldLevel = int.MinValue;
        public readonly Dictionary<string, int> All = new Dictionary<string, int>();
        public readonly Dictionary<string, int> WorldLevel = new Dictionary<string, int>();
    }

    /// <summary>
    /// Weak keys let an entry be collected together with its inventory instead of being kept alive
    /// by this table.
    /// </summary>
    static readonly ConditionalWeakTable<Inventory, Entry> _map = new ConditionalWeakTable<Inventory, Entry>();

    public static void Touch(Inventory inv)
    {
        // Only existing entries are bumped: an inventory that was never queried has no cache to
        // invalidate.
        if (inv != null && _map.TryGetValue(inv, out var e)) e.Ver++;
    }

    static Entry Get(Inventory inv)
    {
        var e = _map.GetValue(inv, _ => new Entry());
        float now = Time.time;

        // The now < BuiltTime test also forces a rebuild if Time.time is lower than when the cache
        // was built.
        if (e.BuiltVer != e.Ver || e.BuiltWorldLevel != Game.m_worldLevel || now - e.BuiltTime > MaxAge || now < e.BuiltTime)
        {
            e.BuiltVer = e.Ver;
            e.BuiltWorldLevel = Game.m_worldLevel;
            e.BuiltTime = now;
            e.All.Clear();
            e.WorldLevel.Clear();

            foreach (var it in inv.GetAllItems())
            {
                if (it == null || it.m_shared == null || it.m_shared.m_name == null) continue;

                string name = it.m_shared.m_name;

                e.All.TryGetValue(name, out int n);
                e.All[name] = n + it.m_stack;

                // WorldLevel counts only stacks at or above the current world level. At level 2, a
                // stack of 5 at level 1 adds 5 to All and nothing here.
                if (it.m_worldLevel >= Game.m_worldLevel)
                {
                    e.WorldLevel.TryGetValue(name, out n);
                    e.WorldLevel[name] = n + it.m_stack;
                }
            }
        }

        return e;
    }

    public static int Count(Inventory inv, string name, bool matchWorldLevel = false)
    {
        if (inv == null || name == null) return 0;

        var e = Get(inv);

        if (!(matchWorldLevel ? e.WorldLevel : e.All).TryGetValue(name, out int n)) return 0;

        return n;
    }

    public static bool Has(Inventory inv, string name)
    {
        if (inv == null || name == null) return false;

        return Get(inv).All.ContainsKey(name);
    }

    public static bool HasAny(Inventory inv, List<string> names)
    {
        if (inv == null || names == null || names.Count == 0) return false;

        var all = Get(inv).All;
        if (all.Count == 0) return false;

        for (int i = 0; i < names.Count; i++)
            if (names[i] != null && all.ContainsKey(names[i])) return true;

        return false;
    }
}
