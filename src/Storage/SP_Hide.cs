/*
 * Harmony postfix on InventoryGui.Hide that calls SpawnPicker.OnHide after the panel hides,
 * ignoring any exception it throws.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Meldador.Storage
{
    /// <summary>Hide — 패널이 닫히면 SpawnPicker 정리.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    static class SP_Hide
    {
        static void Postfix(InventoryGui __instance)
        {
            try { SpawnPicker.OnHide(__instance); }
            catch { }
        }
    }
}
