/*
 * Supplies a multiplier for gathering drops and turns off shadows on fire lights. Mult reads the
 * per-thread Depth counter that gathering code raises while it works, and the Fireplace postfix
 * runs after each fireplace wakes.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    // 채집 드롭 배수. 채집 처리 중(Depth > 0)이고 설정이 켜져 있을 때만 1보다 크다
    internal static class GatherDrops
    {
        [System.ThreadStaticAttribute]
        public static int Depth;   // 채집 드롭 처리 중의 깊이

        public static float Mult()
        {
            // Values below 1 are clamped, so a setting of 0.5 yields 1 and 2.5 yields 2.5; a
            // missing setting, the drop option off or Depth of zero all give 1.
            return Depth > 0
                && PlayerModule.GatherDropMult != null && Meldador.Combat.DropChance.On
                ? Mathf.Max(1f, PlayerModule.GatherDropMult.Value) : 1f;
        }
    }

    // 불 조명의 그림자를 끈다
    [HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class Patch_Fireplace_Awake_NoShadows
    {
        private static void Postfix(Fireplace __instance)
        {
            if (PlayerModule.FireNoShadows == null || !PlayerModule.FireNoShadows.Value || !PlayerModule.PerfSec) return;
            if (__instance == null) return;
            try
            {
                // Passing true also reaches lights on inactive children, so they stay shadowless
                // when switched on later.
                foreach (var lt in __instance.GetComponentsInChildren<Light>(true))
                {
                    if (lt == null) continue;
                    if (lt.shadows != LightShadows.None) lt.shadows = LightShadows.None;
                }
            }
            catch { }
        }
    }
}
