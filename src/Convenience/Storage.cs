/*
 * Small Harmony patches for storage. The open-response prefix offers each response to
 * ContainerAccess and ProdChests. Item weight is rewritten by UnitWeight, and
 * Player.ConsumeResources is rewritten through CraftChests.Replace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Meldador.Storage;
using UnityEngine;
using TMPro;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    internal static class ProdPatch_Container_OpenResponse
    {
        private static bool Prefix(Container __instance, bool granted)
        {
            // Both handlers always run, each in its own try. Vanilla is skipped if either one
            // claims the response: a true and b false gives false.
            bool a = false, b = false;
            try { a = ContainerAccess.HandleResponse(__instance, granted); } catch { }
            try { b = ProdChests.HandleResponse(__instance); } catch { }
            return !(a || b);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetNonStackedWeight")]
    internal static class Patch_ItemData_GetNonStackedWeight
    {
        private static void Postfix(ref float __result)
        {
            // UnitWeight applies only while the items module is on; otherwise the vanilla weight
            // stays.
            if (PlayerModule.ItemsOn.Value) __result = PlayerModule.UnitWeight(__result);
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    internal static class Patch_Player_ConsumeResources
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i)
        {
            // The label passed in names the target in CraftChests.Replace's messages.
            return CraftChests.Replace(i, "Player.ConsumeResources", false, false, false, true);
        }
    }
}
