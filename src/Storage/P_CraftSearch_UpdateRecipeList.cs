/*
 * Hooks recipe-list building. The prefix lets CraftSearch.Filter edit the recipe list before the
 * game builds entries, and the postfix lets CraftSearch.MarkUnknown mark the built list.
 * Exceptions are swallowed so that failures in either step never interrupt the game's update.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace Meldador.Storage
{
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class P_CraftSearch_UpdateRecipeList
    {
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(List<Recipe> recipes)
        {
            try
            {
                CraftSearch.Filter(recipes);
            }
            catch
            {
            }
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                CraftSearch.MarkUnknown(__instance);
            }
            catch
            {
            }
        }
    }
}
