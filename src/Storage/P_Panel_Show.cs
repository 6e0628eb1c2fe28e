/*
 * Before the inventory GUI opens for anything other than the storage window itself, closes an open
 * storage window and restores the vanilla layout, passing whether a container is being opened.
 * When no container is given, the window option is on and the local player is alive and at no
 * crafting station, the storage window opens in its place.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage
{
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class P_Panel_Show
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(InventoryGui __instance, Container container)
        {
            StorageWindow w = Plugin.Window;
            if (w == null || w.ShowingSelf)
            {
                return;
            }
            try
            {
                if (w.IsOpen)
                {
                    w.Close(false);
                }
                w.RestoreVanilla(__instance, container != null);
            }
            catch (Exception e)
            {
                StorageWindow.WarnOnce("다른 창 열기", e);
            }
            // A separate try lets the open step run even when the close step failed.
            try
            {
                if (!w.IsOpen && container == null && Plugin.WindowOn.Value)
                {
                    Player p = Player.m_localPlayer;
                    if (p != null && !p.IsDead() && p.GetCurrentCraftingStation() == null)
                    {
                        w.Open(true);
                    }
                }
            }
            catch (Exception e)
            {
                StorageWindow.WarnOnce("Tab으로 열기", e);
            }
        }
    }
}
