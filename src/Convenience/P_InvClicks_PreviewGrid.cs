/*
 * After each InventoryGrid.UpdateGui, runs InvClicks.PreviewGrid on that grid and silently drops
 * any exception it throws.
 */
using System;
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    static class P_InvClicks_PreviewGrid
    {
        static void Postfix(InventoryGrid __instance) { try { InvClicks.PreviewGrid(__instance); } catch {} }
    }
}
