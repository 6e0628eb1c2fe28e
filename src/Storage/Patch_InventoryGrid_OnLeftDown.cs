/*
 * Harmony prefix on InventoryGrid.OnLeftDown that toggles the lock on the clicked cell when Alt is
 * held on the player's grid, then refreshes the lock icons. Returning false skips the normal
 * click. Every unmet condition or exception returns true so the original handler runs.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Meldador.Storage
{
    /// <summary>Alt+좌클릭 토글잠금</summary>
    [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
    static class Patch_InventoryGrid_OnLeftDown
    {
        static bool Prefix(InventoryGrid __instance, object[] __args)
        {
            try
            {
                if (!VanillaInventoryLock.AltHeld() || !VanillaInventoryLock.IsPlayerGrid(__instance)) return true;
                var go = __args != null && __args.Length > 0 ? __args[0] as Component : null;
                if (go == null) return true;
                var pos = (Vector2i)VanillaInventoryLock.M_buttonPos.Invoke(__instance, new object[] { go.gameObject });
                // Negative coordinates mean the clicked element maps to no grid cell.
                if (pos.x < 0 || pos.y < 0) return true;
                if (Meldador.Equip.Api.IsSlotCell(__instance.GetInventory(), pos.y)) return true; // 장비칸은 잠금 대상 아님
                SlotLocks.Toggle(pos.x, pos.y);
                VanillaInventoryLock.UpdateIcons(__instance);
                return false;
            }
            catch { return true; }
        }
    }
}
