/*
 * Harmony patches route crafting, repair and station checks to Plugin.Window whenever
 * NearbyCraft.Virtual reports true for the player. Each prefix sets __result and returns false to
 * skip the game method, but returns true if anything throws, so the game's own logic runs instead.
 * The ZInput patch makes GetButtonDown report false while a storage or craft search field has
 * focus.
 */
using System;
using HarmonyLib;
using Meldador.Convenience;
using UnityEngine;

namespace Meldador.Storage
{
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class P_Share_OnCraftPressed
    {
        /// <summary>
        /// Runs after the game has handled the press, and notifies the window only while craft mode
        /// is active for a virtual player.
        /// </summary>
        static void Postfix(InventoryGui __instance)
        {
            try
            {
                var w = Plugin.Window;
                var p = Player.m_localPlayer;
                if (w != null && w.CraftActive && p != null && NearbyCraft.Virtual(p))
                    w.OnCraftStarted(__instance);
            }
            catch (Exception e) { Plugin.Warn("제작 상자 받기: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "RequiredCraftingStation")]
    internal static class P_Player_RequiredCraftingStation
    {
        /// <summary>
        /// If Plugin.Window is null, the dereference throws and the catch returns true, so the
        /// game's station requirement check is used.
        /// </summary>
        static bool Prefix(Player __instance, Recipe recipe, int qualityLevel, bool checkLevel, ref bool __result)
        {
            try
            {
                if (!NearbyCraft.Virtual(__instance)) return true;
                __result = Plugin.Window.RequiredStation(recipe, qualityLevel, checkLevel);
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
    internal static class P_Repair_RepairOne
    {
        /// <summary>
        /// Priority 800 is above Harmony's default of 400, so this prefix runs before
        /// default-priority prefixes on RepairOneItem.
        /// </summary>
        [HarmonyPriority(800)]
        static bool Prefix()
        {
            try
            {
                if (!NearbyCraft.Virtual(Player.m_localPlayer)) return true;
                Plugin.Window.RepairOneNearby(!Patch_InventoryGui_UpdateRepair.Auto);
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
    internal static class P_Repair_CanRepair
    {
        static bool Prefix(ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (!NearbyCraft.Virtual(Player.m_localPlayer)) return true;
                // The window decides repairability in place of the game for every item while the
                // player is virtual.
                __result = Plugin.Window.CanRepairNearby(item);
                return false;
            }
            catch { return true; }
        }
    }

    // Button presses are swallowed while a search field has focus.
    [HarmonyPatch(typeof(ZInput), "GetButtonDown")]
    internal static class P_Search_ButtonDown
    {
        static bool Prefix(ref bool __result)
        {
            if (!StorageWindow.SearchFocused && !CraftSearch.Focused) return true;
            __result = false;
            return false;
        }
    }
}
