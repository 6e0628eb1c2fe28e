using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(CraftingStation), "CheckUsable")]
    internal static class Patch_CraftingStation_CheckUsable
    {
        /// <summary>
        /// Runs before every usability check, so the flag is cleared on each station it reaches.
        /// </summary>
        private static void Prefix(CraftingStation __instance)
        {
            // Drops the roof requirement on this station when configured.
            if (PlayerModule.BenchOn.Value && PlayerModule.NoRoofCheck.Value)
                __instance.m_craftRequireRoof = false;
        }
    }
}
