/*
 * Pins dungeon entrances on the map as the local player nears them, once per entrance for each
 * world and character. Tick throttles itself to one pass per second and scans the game's static
 * Location list. It caches each location's Teleport components, and for every door in range it
 * records a grid key in the done set and persists that set through CharStore. It then adds an
 * Icon4 pin by reflection unless a saved Icon4 pin is already close.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using Meldador.Storage;

namespace Meldador.Convenience
{
    /// <summary>
    /// 던전 입구를 지도 핀으로 찍어 준다 — 설정한 범위 안에 들어온 위치의 입구(Teleport)를
    /// 월드·캐릭터당 한 번 지도에 핀으로 추가한다(근처에 이미 핀이 있으면 건너뜀).
    /// </summary>
    internal static class DungeonPinner
    {
        /// <summary>
        /// Time.time before which Tick returns at once; it is set one second ahead on each pass.
        /// </summary>
        private static float _next;
        /// <summary>
        /// World key and character id the done set was loaded for; a change makes LoadDone reload.
        /// </summary>
        private static string _doneWho;
        private static string _doneFor;

        private static readonly FieldInfo F_allLocations = AccessTools.Field(typeof(Location), "s_allLocations");
        /* 위치당 Teleport 목록 캐시 */
        private static readonly Dictionary<int, Teleport[]> _doorsOf = new Dictionary<int, Teleport[]>();
        private static readonly MethodInfo M_addPin = AccessTools.Method(typeof(Minimap), "AddPin");
        /// <summary>지도의 전체 핀 목록 — 근처 핀 중복 판별에 사용.</summary>
        private static readonly FieldInfo F_pins = AccessTools.Field(typeof(Minimap), "m_pins");
        /* 한 번 찍은 입구(월드·캐릭터별로 저장) */
        private static readonly HashSet<string> _done = new HashSet<string>();

        public static void Tick()
        {
            if (PlayerModule.DungeonPinRange == null || PlayerModule.DungeonPinRange.Value <= 0f || Time.time < _next) return;
            _next = Time.time + 1f;

            Player player = Player.m_localPlayer;
            Minimap map = Minimap.instance;
            List<Location> locs = F_allLocations != null ? F_allLocations.GetValue(null) as List<Location> : null;
            // A player above y 3000 is skipped, the same height cut applied to doors.
            if (player == null || map == null || locs == null || locs.Count == 0 || player.transform.position.y > 3000f) return;

            float range = PlayerModule.DungeonPinRange != null ? PlayerModule.DungeonPinRange.Value : 40f;
            float range2 = range * range;
            Vector3 me = player.transform.position;
            // Once the door cache passes 2048 entries it is cleared whole and refilled on demand.
            if (_doorsOf.Count > 2048) _doorsOf.Clear();

            for (int i = 0; i < locs.Count; i++)
            {
                Location loc = locs[i];
                if (loc == null) continue;
                Vector3 lp = loc.transform.position;
                float dx = lp.x - me.x, dz = lp.z - me.z;
                // Locations are prefiltered on their origin with 80 extra units because doors can
                // sit away from it; range 40 gives reach 120, squared 14400.
                float reach = range + 80f;
                if (dx * dx + dz * dz > reach * reach) continue;

                int id = loc.GetInstanceID();
                Teleport[] doors;
                if (!_doorsOf.TryGetValue(id, out doors))
                {
                    doors = loc.GetComponentsInChildren<Teleport>(true);
                    _doorsOf[id] = doors;
                }
                foreach (Teleport door in doors)
                {
                    if (door == null) continue;
                    Vector3 dp = door.transform.position;
                    if (dp.y > 3000f) continue;                 /* 던전 안쪽 출구 제외 */
                    float ex = dp.x - me.x, ez = dp.z - me.z;
                    if (ex * ex + ez * ez > range2) continue;

                    string key = Key(dp);
                    LoadDone();
                    if (_done.Contains(key)) continue;
                    // The key is stored before the nearby-pin check, so a door skipped for an
                    // existing pin is not tried again.
                    _done.Add(key);
                    SaveDone();
                    if (!HasNearbyPin(map, dp)) AddPin(map, dp, NameOf(door));
                }
            }
        }

        /// <summary>
        /// Snaps to a 4-unit horizontal grid so nearby readings share a key; x 10.1 and z -5 give
        /// 2.525 and -1.25, which round to "3,-1".
        /// </summary>
        private static string Key(Vector3 pos)
        {
            return Mathf.RoundToInt(pos.x / 4f) + "," + Mathf.RoundToInt(pos.z / 4f);
        }

        /// <summary>
        /// If ZNet is absent or GetWorldUID throws, the uid stays 0.
        /// </summary>
        private static string StoreKey()
        {
            long uid = 0L;
            try { if (ZNet.instance != null) uid = ZNet.instance.GetWorldUID(); }
            catch { }
            return "dungeonpins." + uid;
        }

        /// <summary>
        /// Reloads only when the world or character has changed, splitting the stored string on ';'
        /// and dropping empty pieces; a failed or empty read leaves the set empty.
        /// </summary>
        private static void LoadDone()
        {
            string key = StoreKey();
            string who = key + "|" + CharStore.CharId();
            if (who == _doneWho) return;
            _doneWho = who;
            _doneFor = key;
            _done.Clear();
            string raw = null;
            try { raw = CharStore.Get(key); }
            catch { }
            if (string.IsNullOrEmpty(raw)) return;
            foreach (string s in raw.Split(';'))
                if (s.Length > 0) _done.Add(s);
        }

        private static void SaveDone()
        {
            try { CharStore.Set(_doneFor, string.Join(";", new List<string>(_done).ToArray())); }
            catch { }
        }

        /// <summary>
        /// 225 is 15 squared, so a saved Icon4 pin within 15 units horizontally blocks a new one.
        /// </summary>
        private static bool HasNearbyPin(Minimap map, Vector3 pos)
        {
            List<Minimap.PinData> pins = F_pins != null ? F_pins.GetValue(map) as List<Minimap.PinData> : null;
            if (pins == null) return false;
            foreach (Minimap.PinData p in pins)
            {
                if (p == null || p.m_type != Minimap.PinType.Icon4 || !p.m_save) continue;
                float dx = p.m_pos.x - pos.x, dz = p.m_pos.z - pos.z;
                if (dx * dx + dz * dz < 225f) return true;
            }
            return false;
        }

        /// <summary>
        /// Localized enter text that comes back unchanged or starting with a bracket counts as
        /// untranslated, so the parent Location's prefab name, or a fixed label, is used instead.
        /// </summary>
        private static string NameOf(Teleport t)
        {
            string name = null;
            try
            {
                if (!string.IsNullOrEmpty(t.m_enterText))
                {
                    name = ContainerAccess.Localize(t.m_enterText);
                    if (name == t.m_enterText || name.StartsWith("[", System.StringComparison.Ordinal)) name = null;
                }
            }
            catch { name = null; }
            if (string.IsNullOrEmpty(name))
            {
                Location loc = t.GetComponentInParent<Location>();
                name = loc != null ? Utils.GetPrefabName(loc.gameObject) : "던전";
            }
            return name;
        }

        private static void AddPin(Minimap map, Vector3 pos, string name)
        {
            // Parameters are read at run time: the first five get position, pin type, name and the
            // two flags, and any further one gets its declared default or its type's zero value.
            if (M_addPin == null) return;
            ParameterInfo[] ps = M_addPin.GetParameters();
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                switch (i)
                {
                    case 0: args[i] = pos; continue;
                    case 1: args[i] = Minimap.PinType.Icon4; continue;
                    case 2: args[i] = name; continue;
                    case 3: args[i] = true; continue;
                    case 4: args[i] = false; continue;
                }
                if (ps[i].HasDefaultValue && ps[i].DefaultValue != null && !(ps[i].DefaultValue is System.DBNull))
                    args[i] = ps[i].DefaultValue;
                else
                    args[i] = ps[i].ParameterType.IsValueType ? System.Activator.CreateInstance(ps[i].ParameterType) : null;
            }
            M_addPin.Invoke(map, args);
        }
    }
}
