/*
 * When the local player dies, deletes the saved buff entry under BuffKeep.Key from CharStore; any
 * exception is swallowed so death handling continues.
 */
using HarmonyLib;
using UnityEngine;
using Meldador.Storage;

namespace Meldador.Convenience
{
    /// <summary>사망 시 상태효과(버프) 저장 초기화.</summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Patch_Player_OnDeath_Buffs
    {
        private static void Prefix(Player __instance)
        {
            try
            {
                if (__instance != null && __instance == Player.m_localPlayer) CharStore.Remove(BuffKeep.Key);
            }
            catch { }
        }
    }
}
