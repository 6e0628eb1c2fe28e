/*
 * After an inventory grid redraws, refreshes lock icons through VanillaInventoryLock, but only on
 * the player's grid. Exceptions are swallowed so the grid update is not disturbed.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Meldador.Storage
{
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class Patch_InventoryGrid_UpdateGui
    {
        private static void Postfix(InventoryGrid __instance)
        {
            try
            {
                if (VanillaInventoryLock.IsPlayerGrid(__instance))
                {
                    VanillaInventoryLock.UpdateIcons(__instance);
                }
            }
            catch
            {
            }
        }
    }
}
