/*
 * Wraps the repair update in a NearbyCraft repair context. Enter's result goes into __state, and
 * the finalizer, which runs even when the original throws, calls Exit only when Enter returned
 * true.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage
{
    [HarmonyPatch(typeof(InventoryGui), "UpdateRepair")]
    internal static class P_Craft_UpdateRepair
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(InventoryGui __instance, out bool __state)
        {
            __state = NearbyCraft.Enter(__instance, NearbyCraft.Ctx.Repair);
        }

        private static void Finalizer(bool __state)
        {
            if (__state)
            {
                NearbyCraft.Exit();
            }
        }
    }
}
