using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat {
    // 비행 중에는 최고 고도를 현재 높이로 맞춘다.
    [HarmonyPatch(typeof(Character), "UpdateFlying")]
    static class HD_FlyingPatch {
        static void Postfix(Character __instance) {
            // While flying, the peak altitude is kept at the current height, so a later fall is
            // measured from there.
            if (Plugin.HD_Except(Plugin.HD_IgnoreFlyingLandings) && HD.Active(__instance))
                HD.SetMaxAirAltitude(__instance, __instance.transform.position.y);
        }
    }

    // 낙하 데미지는 우리가 직접 넣는 것(HD.OurHit)만 통과시키고,
    // HD.SuppressVanilla 로 지정된 캐릭터의 바닐라 낙하는 차단한다.
    [HarmonyPatch(typeof(Character), "Damage")]
    static class HD_SuppressVanillaFall {
        /// <summary>
        /// Runs before other prefixes. Returning false skips the original Damage.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Character __instance, HitData hit) {
            if (hit == null || hit.m_hitType != HitData.HitType.Fall || HD.OurHit) return true;
            // This is reference equality, so only one character at a time can have vanilla fall
            // damage suppressed.
            if (HD.SuppressVanilla != null && HD.SuppressVanilla == __instance) return false;
            return true;
        }
    }
}
