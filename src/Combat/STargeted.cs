using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat
{
    /// <summary>
    /// Meldador Combat: 몬스터에게 타겟(어그로)된 순간을 Aggro에 알린다.
    /// </summary>
    [HarmonyPatch(typeof(Player), "RPC_OnTargeted")]
    static class ST_TargetedPatch
    {
        static void Postfix(Player __instance, long sender, bool sensed, bool alerted)
        {
            // Only the local player's own copy reacts, and only to alerted targeting. Copies of
            // other players ignore the call.
            if (__instance != Player.m_localPlayer || !alerted) return;
            if (Plugin.ST_RequireSensed.Value && !sensed) return;
            Aggro.Notify();
        }
    }

    /// <summary>
    /// 비전투일 때 스태미나 소모를 막는다.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UseStamina")]
    static class ST_UseStaminaPatch
    {
        /// <summary>
        /// Returning false skips the original UseStamina, so no stamina is spent while Aggro
        /// reports non-combat.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Player __instance, float v)
        {
            return !Aggro.ShouldBlock(__instance, v, "UseStamina");
        }
    }
}
