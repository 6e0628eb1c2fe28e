/*
 * Decides whether a character counts as a wild mob: not a player, not tamed, not player-faction,
 * optionally not a boss, and not excluded by prefab name. Exclusion answers are cached per
 * character.
 */
using System.Runtime.CompilerServices;

namespace Meldador.Combat {
    // ---- 적대 판정 ----------------------------------------------------
    internal static class TK {
        /// <summary>
        /// Weak keys let destroyed characters drop out of the cache, and the values are the Yes or
        /// No marker objects.
        /// </summary>
        static ConditionalWeakTable<Character, object> _excluded = new ConditionalWeakTable<Character, object>();
        static readonly object Yes = new object();
        static readonly object No = new object();
        static object _excludedFor;
        public static bool IsExcluded(Character c) {
            if (Plugin.TK_ExcludedNames.Count == 0) return false;
            // This is a reference comparison, so a new name set object resets the cache.
            if (_excludedFor != (object)Plugin.TK_ExcludedNames) {      // 설정이 바뀌면 캐시 비움
                _excludedFor = Plugin.TK_ExcludedNames;
                _excluded = new ConditionalWeakTable<Character, object>();
            }
            // 프리팹 이름 비교는 한 번만 하고 이후엔 캐시 조회
            if (_excluded.TryGetValue(c, out object v)) return v == Yes;
            var bad = Plugin.TK_ExcludedNames.Contains(Utils.GetPrefabName(c.gameObject));
            _excluded.Add(c, bad ? Yes : No);
            return bad;
        }
        public static bool IsPlayerSide(Character c) {
            var f = c.m_faction;
            return f == Character.Faction.Players || f == Character.Faction.PlayerSpawned;
        }
        public static bool IsWildMob(Character c) {
            if (!Plugin.TK_Enabled.Value || c == null) return false;
            // PlayerSpawned counts as player side, so those characters are never wild.
            if (c.IsPlayer() || c.IsTamed() || IsPlayerSide(c)) return false;
            if (Plugin.TK_ExemptBosses.Value && c.IsBoss()) return false;
            return !IsExcluded(c);
        }
    }
}
