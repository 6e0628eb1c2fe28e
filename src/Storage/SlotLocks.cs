/*
 * Keeps a character's locked inventory slots as packed integers. The set is read lazily from
 * CharStore under "slotlocks" and reloaded whenever the character id changes. IsLocked and Count
 * read the cached set. Toggle flips one slot, writes the whole set back and marks the craft
 * material pool dirty. Version goes up on every reload and toggle, so callers can compare it to
 * notice changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Meldador.Storage
{
    // 캐릭터마다 잠근 가방 칸("x,y;x,y")을 저장합니다.
    internal static class SlotLocks
    {
        const string StoreKey = "slotlocks";
        static HashSet<int> _set;
        static string _setFor;
        public static int Version;

        /// <summary>
        /// The key is y * 1000 + x, so (3, 2) becomes 2003. x must stay within 0–999 for Save's %
        /// 1000 and / 1000 to get it back.
        /// </summary>
        static int Pack(int x, int y) { return y * 1000 + x; }

        /// <summary>
        /// An empty string gives an empty set, and parts that aren't two integers are skipped.
        /// </summary>
        static HashSet<int> Parse(string v)
        {
            var set = new HashSet<int>();
            if (string.IsNullOrEmpty(v)) return set;
            foreach (string part in v.Split(';'))
            {
                string[] xy = part.Split(',');
                int x, y;
                if (xy.Length == 2 && int.TryParse(xy[0], out x) && int.TryParse(xy[1], out y))
                    set.Add(Pack(x, y));
            }
            return set;
        }

        static void Save()
        {
            // Nothing is written before a set has been loaded for a character.
            if (_set == null || _setFor == null) return;
            var parts = new List<string>();
            foreach (int p in _set)
                parts.Add((p % 1000).ToString() + "," + (p / 1000).ToString());
            CharStore.Set(StoreKey, string.Join(";", parts.ToArray()));
        }

        static HashSet<int> Current(bool create)
        {
            string id = CharStore.CharId();
            // This returns null when there is no character id, no local player or an unreadable
            // store. In that case callers see no locks and Toggle does nothing.
            if (id == null || Player.m_localPlayer == null) return null;
            if (!CharStore.Readable) return null;
            if (_set == null || id != _setFor)
            {
                _set = Parse(CharStore.Get(StoreKey));
                _setFor = id;
                Version++;
            }
            return _set;
        }

        public static bool IsLocked(int x, int y)
        {
            var set = Current(false);
            return set != null && set.Contains(Pack(x, y));
        }

        public static bool IsLocked(ItemDrop.ItemData it)
        {
            return it != null && IsLocked(it.m_gridPos.x, it.m_gridPos.y);
        }

        public static bool Toggle(int x, int y)
        {
            var set = Current(true);
            if (set == null) return false;
            int key = Pack(x, y);
            // Remove returns true when the slot was locked, so it ends up unlocked; otherwise it
            // is added and ends up locked.
            bool locked = !set.Remove(key);
            if (locked) set.Add(key);
            Version++;
            Save();
            var pool = Meldador.Convenience.CraftChests.Override as MaterialPool;
            // Any lock change marks the chest material pool dirty, when such a pool is in use.
            if (pool != null) pool.Dirty = true;
            return locked;
        }

        public static int Count()
        {
            var set = Current(false);
            return set != null ? set.Count : 0;
        }
    }
}
