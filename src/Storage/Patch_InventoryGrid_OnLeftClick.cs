/*
 * While Alt is held, left clicks on the player's own inventory grid are swallowed. Other grids,
 * and any exception in the check, let the original click run.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage;

[HarmonyPatch(typeof(InventoryGrid), "OnLeftClick")]
internal static class Patch_InventoryGrid_OnLeftClick
{
    private static bool Prefix(InventoryGrid __instance)
    {
        try
        {
            if (VanillaInventoryLock.AltHeld() && VanillaInventoryLock.IsPlayerGrid(__instance))
            {
                return false;
            }
        }
        catch
        {
        }
        return true;
    }
}
