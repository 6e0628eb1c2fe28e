/*
 * While SpawnPicker shows its picker on a grid, blocks the game's left and right click handling
 * there. A left click goes to SpawnPicker.Click only if the grid is the picker's own, and any
 * failure inside it is ignored.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Meldador.Storage
{
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class SP_OnSelectedItem
    {
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (!SpawnPicker.ShowsPicker(grid))
            {
                return true;
            }
            if (SpawnPicker.IsMine(grid))
            {
                try { SpawnPicker.Click(item); } catch { }
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class SP_OnRightClickItem
    {
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(InventoryGrid grid)
        {
            return !SpawnPicker.ShowsPicker(grid);
        }
    }
}
