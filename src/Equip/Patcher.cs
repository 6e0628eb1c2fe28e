/*
 * Harmony hooks that adapt the player inventory for the equipment module. The fill percentage is
 * recomputed over the visible area, and a change to the player inventory flags validation. Gamepad
 * movement on the player grid can be handed to a custom handler, and the panel background is
 * refreshed after each GUI update.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Equip
{
    [HarmonyPatch(typeof(Inventory), "SlotsUsedPercentage")]
    internal static class P_Inventory_SlotsUsedPercentage
    {
        private static void Postfix(Inventory __instance, ref float __result)
        {
            if (!Slots.ActiveFor(__instance)) return;
            var cols = __instance.GetWidth();
            // Percentage is visible items over Slots.Row times the grid width; for example Row 4,
            // width 8 and 16 visible items give 50. A product of zero or less reports 100.
            if (Slots.Row * cols > 0)
                __result = (float)Slots.CountVisible(__instance) / (Slots.Row * cols) * 100f;
            else
                __result = 100f;
        }
    }

    [HarmonyPatch(typeof(Inventory), "Changed", new Type[] { typeof(bool), typeof(bool) })]
    internal static class P_Inventory_Changed
    {
        // Runs early among prefixes so StackGuard.BringBack acts before other prefixes on Changed
        // see the inventory.
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Inventory __instance)
        {
            // Only an inventory that is StackGuard.From triggers BringBack.
            if (StackGuard.From != null && __instance == StackGuard.From) StackGuard.BringBack();
        }
        private static void Postfix(Inventory __instance)
        {
            if (Slots.IsPlayerInv(__instance)) Validation.Dirty = true;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
    internal static class P_InventoryGrid_UpdateGamepad
    {
        /// <summary>
        /// Returning true runs the game's own UpdateGamepad; a false from Gamepad.Update skips it.
        /// Any exception also falls back to true.
        /// </summary>
        private static bool Prefix(InventoryGrid __instance)
        {
            try
            {
                var ui = InventoryGui.instance;
                if (ui == null || __instance != ui.m_playerGrid || Player.m_localPlayer == null) return true;
                // A negative Slots.Row or the config switch turned off leaves gamepad handling to
                // the game.
                if (!Plugin.GamepadNav.Value || Slots.Row < 0 || !Slots.IsPlayerInv(__instance.GetInventory())) return true;
                return Gamepad.Update(__instance);
            }
            catch (Exception e) { Plugin.Log.LogWarning("게임패드 이동 실패: " + e.Message); return true; }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class P_InventoryGui_Update
    {
        private static void Postfix()
        {
            try
            {
                // The background is only refreshed while a local player exists and the inventory
                // GUI is shown.
                if (Player.m_localPlayer != null && InventoryGui.IsVisible()) Panel.UpdateBackground();
            }
            catch (Exception e) { Plugin.Log.LogWarning("장비칸 배경 갱신 실패: " + e.Message); }
        }
    }
}
