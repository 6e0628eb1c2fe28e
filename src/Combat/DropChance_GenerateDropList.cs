using System;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat
{
    /// <summary>
    /// Meldador Combat: 몬스터가 확률로 떨어뜨리는 아이템의 확률에 배율을 곱한다(최대 100%).
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    static class DropChance_GenerateDropList
    {
        /// <summary>
        /// Scales each chance below 100 % for this roll, capped at 1; the originals are kept for the Finalizer.
        /// </summary>
        static void Prefix(CharacterDrop __instance, out float[] __state)
        {
            __state = null;
            if (__instance == null || !DropChance.On || DropChance.Mult == null) return;
            __state = new float[__instance.m_drops.Count];
            for (int i = 0; i < __state.Length; i++)
            {
                CharacterDrop.Drop d = __instance.m_drops[i];
                __state[i] = d.m_chance;
                if (d.m_chance < 1f) d.m_chance = Mathf.Clamp01(d.m_chance * DropChance.Mult.Value);
            }
        }

        /// <summary>Gives each drop its own chance back, even if the roll throws.</summary>
        static Exception Finalizer(CharacterDrop __instance, float[] __state, Exception __exception)
        {
            if (__state != null)
                for (int i = 0; i < __state.Length; i++) __instance.m_drops[i].m_chance = __state[i];
            return __exception;
        }
    }
}
