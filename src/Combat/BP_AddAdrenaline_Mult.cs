/*
 * Multiplies the local player's positive adrenaline gains by a configured factor while a power
 * status effect is on, and zeroes them in rest mode while a resting effect is on. HasPower caches
 * its scan per frame in two shared static fields.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat {
    // ---- 아드레날린 획득 배율 ------------------------------------------
    // 로컬 플레이어에게 파워 상태 효과가 있으면 배율을 곱하고,
    // 휴식 모드에서 휴식 효과가 있으면 획득을 막는다.
    [HarmonyPatch(typeof(Player), "AddAdrenaline")]
    static class BP_AddAdrenaline_Mult {
        static int _frame = -1;
        static bool _has;

        // 파워 상태 효과가 있는지 — 프레임마다 한 번만 본다
        internal static bool HasPower(Player p) {
            // Later calls in the same frame reuse the cached answer, whichever player they pass.
            if (Time.frameCount == _frame) return _has;
            _frame = Time.frameCount;
            _has = false;
            var se = p.GetSEMan();
            if (se == null) return false;
            var list = se.GetStatusEffects();
            for (int i = 0; i < list.Count; i++) {
                if (BP.IsPowerSE(list[i])) { _has = true; break; }
            }
            return _has;
        }

        static void Prefix(Player __instance, ref float v) {
            try {
                if (v <= 0f || __instance != Player.m_localPlayer || (BP.PowerOn != null && !BP.PowerOn.Value)) return;
                float mult = BP.AdrenalineMult == null ? 1f : BP.AdrenalineMult.Value;
                if (BP.RestingHash != 0 && BP.RestMode) {
                    var se = __instance.GetSEMan();
                    if (se != null && se.HaveStatusEffect(BP.RestingHash)) { v = 0f; return; }
                    // The resting effect is gone, so clearing the hash skips this check until it
                    // is set again.
                    BP.RestingHash = 0;
                }
                // For example, a mult of 1.5 turns a gain of 10 into 15.
                if (!Mathf.Approximately(mult, 1f) && HasPower(__instance)) v *= mult;
            } catch { }
        }
    }
}
