/*
 * Hooks InventoryGui.Update twice. A first-priority prefix runs MapTab.Check and swallows any
 * exception from it, and a postfix passes the instance to InvClicks.Update.
 */
using HarmonyLib;

namespace Meldador.Convenience;

[HarmonyPatch(typeof(InventoryGui), "Update")]
static class Patch_InventoryGui_Update_MapTab
{
    [HarmonyPriority(Priority.First)]
    static void Prefix()
    {
        try
        {
            MapTab.Check();
        }
        catch
        {
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "Update")]
static class P_InvClicks_Update
{
    static void Postfix(InventoryGui __instance) => InvClicks.Update(__instance);
}
