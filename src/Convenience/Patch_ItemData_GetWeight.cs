using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// `ItemData.GetWeight` — m_weight 를 건드리지 않고, GetWeight 결과를 한 개 무게로 나눠
    /// PlayerModule.UnitWeight 로 보정한 뒤 다시 스택 수를 곱한다.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")]
    internal static class Patch_ItemData_GetWeight
    {
        private static void Postfix(ItemDrop.ItemData __instance, int stackOverride, ref float __result)
        {
            if (!PlayerModule.ItemsOn.Value) return;

            /* 바닐라 결과는 이미 스택 수를 곱한 무게(스택 합계)다 */
            int stack = UnityEngine.Mathf.Max(1, stackOverride < 0 ? __instance.m_stack : stackOverride);
            // With an override of 0 the game's result is kept. Example: a total of 10 for a stack
            // of 5 gives UnitWeight(2) × 5.
            if (stackOverride != 0)
            {
                __result = PlayerModule.UnitWeight(__result / stack) * stack;
                return;
            }
        }
    }
}
