/*
 * Two inventory input prefixes at high priority. Both let vanilla run whenever their own handling
 * throws or declines the input.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class P_InvClicks_NoCtrlDrop
    {
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item, InventoryGrid.Modifier mod, GameObject ___m_dragGo)
        {
            try
            {
                // The block is checked only when nothing is being dragged and an item is present;
                // the modifier is passed as an int.
                if (___m_dragGo == null && item != null && InvClicks.BlockCtrlDrop(__instance, (int)mod)) return false;
            }
            catch { }
            return true;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "OnRightDown")]
    internal static class P_InvClicks_RightDown
    {
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(InventoryGrid __instance, object[] __args)
        {
            try
            {
                // The first argument is read from __args as a Component whatever its declared
                // type; anything else falls back to vanilla.
                var comp = __args != null && __args.Length > 0 ? __args[0] as Component : null;
                // Touch input, or the feature being off, leaves right-click to vanilla.
                if (comp == null || ZInput.IsTouchActive() || !InvClicks.On) return true;
                var pos = InvClicks.ButtonPos(__instance, comp.gameObject);
                // When RightDown reports the click as handled, vanilla is skipped.
                return !InvClicks.RightDown(__instance, pos);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and vanilla runs.
                Plugin.Log.LogWarning("인벤토리 조작(우클릭): " + ex.Message);
                return true;
            }
        }
    }
}
