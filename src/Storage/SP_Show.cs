/*
 * Low-priority postfix on InventoryGui.Show that gives the GUI and container to SpawnPicker,
 * logging rather than throwing on failure.
 */
using System;
using HarmonyLib;

namespace Meldador.Storage
{
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class SP_Show
    {
        [HarmonyPriority(Priority.Low)]
        static void Postfix(InventoryGui __instance, Container container)
        {
            try { SpawnPicker.OnShow(__instance, container); }
            catch (Exception e) { Plugin.Warn("스폰율 증가: " + e.Message); }
        }
    }
}
