/*
 * Rewrites Player.HaveRequirementItems through CraftChests.Replace, passing one true flag and
 * three false flags. After each InventoryGui.Show it also calls ChestKnowledge.Learn and discards
 * any exception.
 */
using HarmonyLib;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
    internal static class Patch_Player_HaveRequirementItems
    {
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> i)
            { return CraftChests.Replace(i, "Player.HaveRequirementItems", true, false, false, false); }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class Patch_ChestKnowledge_Show
    {
        private static void Postfix()
        {
            try { ChestKnowledge.Learn(); }
            catch { }
        }
    }
}
