/*
 * Saves the local player's timed status effects into a per-character store under one key and
 * re-adds them with their remaining time later. Restore must run first for a player, because it
 * marks that player as ready and Store does nothing for any other player. Entries are
 * "hash:seconds" pairs joined by semicolons. Skip leaves out built-in environmental and death
 * effects, names matching a substring list, and guardian powers whenever another module manages
 * them.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;
using Config = Meldador.Convenience.PlayerModule;

namespace Meldador.Convenience {
    internal static class BuffKeep {
        internal const string Key = "buffs";

        // 포션 계열이 아닌 일반 상태이상 — 되살리지 않음.
        private static readonly string[] SkipNames = {
            "puke", "harpoon", "immobil", "slime", "stagger", "fear"
        };
        /// <summary>
        /// The elapsed-time field is written directly so that a re-added effect resumes with its
        /// saved remaining time.
        /// </summary>
        private static readonly FieldInfo F_time = AccessTools.Field(typeof(StatusEffect), "m_time");
        private static readonly Action<StatusEffect, float> S_time = Fast.Setter<StatusEffect, float>(F_time);
        /// <summary>
        /// Filled with the built-in effect hashes on the first Skip call.
        /// </summary>
        private static HashSet<int> _skip;
        /// <summary>
        /// Set by Restore. Store writes only for this exact player, so nothing is saved before that
        /// player has been restored.
        /// </summary>
        private static Player _ready;

        internal static bool On { get { return PlayerModule.PlayerOn.Value && PlayerModule.KeepBuffs.Value; } }
        /// <summary>
        /// True only during RestoreAll. The finally block lowers it even if re-adding throws.
        /// </summary>
        internal static bool Restoring;

        private static bool Skip(StatusEffect se) {
            if (_skip == null) {
                _skip = new HashSet<int> {
                    SEMan.s_statusEffectEncumbered, SEMan.s_statusEffectSoftDeath, SEMan.s_statusEffectWet,
                    SEMan.s_statusEffectShelter, SEMan.s_statusEffectCampFire, SEMan.s_statusEffectResting,
                    SEMan.s_statusEffectCold, SEMan.s_statusEffectFreezing, SEMan.s_statusEffectBurning,
                    SEMan.s_statusEffectFrost, SEMan.s_statusEffectLightning, SEMan.s_statusEffectPoison,
                    SEMan.s_statusEffectSmoked, SEMan.s_statusEffectSpirit, SEMan.s_statusEffectTared
                };
            }
            if (se == null || _skip.Contains(se.NameHash()))
                return true;
            string nm = se.name ?? string.Empty;
            // Names starting with "GP_" are skipped only when GuardianPowerManaged returns true.
            if (nm.StartsWith("GP_", StringComparison.Ordinal) && GuardianPowerManaged())
                return true;
            string ln = nm.ToLowerInvariant();
            foreach (string s in SkipNames) {
                if (ln.Contains(s))
                    return true;
            }
            return false;
        }

        private static bool GuardianPowerManaged() {
            // Any exception while reading those settings counts as managed, so guardian powers are
            // left out.
            try { return Meldador.Combat.BP.Enabled == null || Meldador.Combat.BP.Unlimited; }
            catch { return true; }
        }

        internal static void Store(Player p) {
            if (p == null || p != Player.m_localPlayer || p != _ready)
                return;
            // Turning the feature off, or dying, clears the stored value, so a later Restore finds
            // nothing to re-add.
            if (!On || p.IsDead() || p.GetSEMan() == null) {
                CharStore.Remove(Key);
                return;
            }
            StringBuilder sb = new StringBuilder();
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects()) {
                // Effects without a positive total duration are untimed and are not saved.
                if (se == null || se.m_ttl <= 0f || Skip(se))
                    continue;
                float rem = se.GetRemaningTime();
                if (rem <= 1f)
                    continue;
                if (sb.Length > 0)
                    sb.Append(';');
                // Remaining time is rounded to whole seconds with the invariant culture, e.g.
                // 312.6 s is written as "313".
                sb.Append(se.NameHash().ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(rem.ToString("0", CultureInfo.InvariantCulture));
            }
            // An empty result removes the key instead of storing an empty string.
            if (sb.Length > 0)
                CharStore.Set(Key, sb.ToString());
            else
                CharStore.Remove(Key);
        }

        internal static void Restore(Player p) {
            if (p == null || p != Player.m_localPlayer)
                return;
            // The player is marked ready before any early return, so saving works even when
            // nothing was stored.
            _ready = p;
            string v = CharStore.Get(Key);
            if (string.IsNullOrEmpty(v) || !On || p.IsDead())
                return;
            SEMan sem = p.GetSEMan();
            if (sem == null)
                return;
            Restoring = true;
            try { RestoreAll(sem, v); }
            finally { Restoring = false; }
        }

        private static void RestoreAll(SEMan sem, string v) {
            foreach (string part in v.Split(';')) {
                int colon = part.IndexOf(':');
                int hash;
                float rem;
                // A malformed pair, or one with a missing or leading colon, or one with one second
                // or less left, is skipped on its own; the remaining pairs still apply.
                if (colon <= 0 || !int.TryParse(part.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out hash) || !float.TryParse(part.Substring(colon + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out rem) || rem <= 1f)
                    continue;
                try {
                    StatusEffect se = sem.AddStatusEffect(hash, true);
                    if (se == null)
                        continue;
                    // When the saved time is shorter than the full duration, elapsed is set to
                    // duration minus saved time. For example, a 600 s effect with 200 s saved gets
                    // an elapsed time of 400.
                    if (se.m_ttl > 0f && rem < se.m_ttl) {
                        if (S_time != null)
                            S_time(se, se.m_ttl - rem);
                    }
                    else if (rem > se.GetRemaningTime()) {
                        se.m_ttl = rem;
                        if (S_time != null)
                            S_time(se, 0f);
                    }
                }
                catch (Exception e) {
                    // A failure is logged with that hash, and the loop goes on to the next pair.
                    Plugin.Log.LogWarning("버프 되살리기 건너뜀(" + hash + "): " + e.Message);
                }
            }
        }
    }
}
