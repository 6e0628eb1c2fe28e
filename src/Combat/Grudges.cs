using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Configuration;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Meldador.Combat {
    /// <summary>
    /// Grudges are kept in two places. One is a local dictionary timed with Time.time, for this
    /// client. The other is ZDO fields on the holder, timed in server ticks, so other clients can
    /// read it through HatesMe.
    /// </summary>
    internal static class Grudges {
        static readonly Dictionary<long, float> _until = new Dictionary<long, float>();
        internal static readonly Action<MonsterAI, Character> SetTarget =
            Fast.Setter<MonsterAI, Character>(AccessTools.Field(typeof(MonsterAI), "m_targetCreature"));

        const string KTargetU = "LanremexChaWon.Grudge.TargetU";   // 원한 ZDO 키: 대상 ZDOID UserID
        const string KTargetI = "LanremexChaWon.Grudge.TargetI";   // 원한 ZDO 키: 대상 ZDOID ID
        const string KUntil = "LanremexChaWon.Grudge.Until";     // 원한 ZDO 키: 만료 시각(ZNet.GetTime() 틱)
        static float _maxUntil;                                // 가장 늦은 만료 시각 — 지나면 한 번에 비운다

        /// <summary>
        /// The holder's instance ID fills the high 32 bits and the target's fills the low bits, so
        /// Key(a,b) differs from Key(b,a). The uint cast stops a negative target ID from
        /// sign-extending over the high half.
        /// </summary>
        static long Key(Character a, Character b) =>
            ((long)a.GetInstanceID() << 32) ^ (uint)b.GetInstanceID();
        /// <summary>
        /// Returns 0 while there is no ZNet, so expiry checks against it treat any stored time as
        /// still pending.
        /// </summary>
        static long NowTicks() => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0;  // 서버 시간 기준
        static void WriteZdo(Character holder, Character target, float seconds) {
            if (holder == null || target == null || ZNet.instance == null) return;
            var view = holder.GetComponent<ZNetView>();
            // Only the ZDO owner writes. On other clients Add leaves just the local entry.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;  // ZDO 소유자가 쓴다(멀티)
            var id = target.GetZDOID(); if (id.IsNone()) return;
            var z = view.GetZDO();
            long now = NowTicks();
            // The ZDO is rewritten when the target changes or when half the duration or less
            // remains. With 60 s, a hit at 35 s left writes nothing and a hit at 25 s left
            // refreshes. This limits ZDO writes on repeated hits.
            long want = now + TimeSpan.FromSeconds(seconds).Ticks;
            // 대상이 같고 남은 시간이 절반보다 길면 다시 쓰지 않는다.
            if (z.GetLong(KTargetU, 0) != id.UserID || z.GetLong(KTargetI, 0) != (uint)id.ID
                || z.GetLong(KUntil, 0) - now <= (want - now) / 2) {
                z.Set(KTargetU, id.UserID);
                // ID is stored widened to long, and HatesMe compares it against (uint)id.ID.
                z.Set(KTargetI, (long)id.ID);
                z.Set(KUntil, want);
            }
        }
        // attacker 의 ZDO 에 적힌 원한 대상이 나이고 아직 만료 전이면 적대.
        public static bool HatesMe(Character attacker, Character me) {
            if (attacker == null || me == null) return false;
            if (Has(attacker, me)) return true;                            // 이 클라이언트의 로컬 원한(즉시 반응)
            var view = attacker.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            var z = view.GetZDO();
            long until = z.GetLong(KUntil, 0);
            // A value of 0 means no grudge was ever written on this ZDO.
            if (until <= 0 || NowTicks() > until) return false;            // 원한 없음 또는 만료
            var id = me.GetZDOID();
            return z.GetLong(KTargetU, 0) == id.UserID && z.GetLong(KTargetI, -1) == (uint)id.ID;  // 대상이 나면 적대.
        }

        // 맞은 몹(victim)이 때린 쪽(attacker)에게 원한을 품는다
        public static void Add(Character victim, Character attacker) {
            WriteZdo(victim, attacker, Plugin.TK_GrudgeSeconds.Value);     // 원한이 ZDO에 붙는다
            float until = Time.time + Plugin.TK_GrudgeSeconds.Value;       // 로컬 사전에도 기록
            _until[Key(victim, attacker)] = until;
            // _maxUntil only ever grows. Once Time.time passes it, Has clears the whole dictionary
            // in one step.
            if (until > _maxUntil) _maxUntil = until;
            // Only expired entries are removed, so the dictionary can stay above 512 while all of
            // them are live.
            if (_until.Count > 512) {        // 많아지면 만료된 것만 정리
                var dead = new List<long>();
                foreach (var kv in _until) if (kv.Value < Time.time) dead.Add(kv.Key);
                foreach (var k in dead) _until.Remove(k);
            }
        }

        // 원한을 갱신하고 때린 쪽을 바로 타깃으로 잡는다.
        public static void Retaliate(Character victim, Character attacker) {
            Add(victim, attacker);
            if (victim.GetBaseAI() is MonsterAI ma && SetTarget != null)
                SetTarget(ma, attacker);
        }

        public static bool Has(Character a, Character b) {
            if (_until.Count == 0) return false;
            if (Time.time > _maxUntil) { _until.Clear(); return false; }   // 모든 원한이 만료됨
            if (a == null || b == null) return false;
            long k = Key(a, b);
            if (!_until.TryGetValue(k, out float u)) return false;
            if (Time.time <= u) return true;
            // Expired entries are also removed lazily when they are looked up.
            _until.Remove(k);
            return false;
        }
    }
}
