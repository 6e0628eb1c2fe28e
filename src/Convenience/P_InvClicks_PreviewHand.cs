/*
 * Runs InvClicks.PreviewHand after every InventoryGui.UpdateItemDrag call and ignores any
 * exception it throws.
 */
using HarmonyLib;

namespace Meldador.Convenience {
    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    internal static class P_InvClicks_PreviewHand {
        private static void Postfix(InventoryGui __instance) { try { InvClicks.PreviewHand(__instance); } catch { } }
    }
}
