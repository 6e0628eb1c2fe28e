/*
 * Three Harmony patches feed PieceClickGuard. Before UpdatePlacement, Filter may alter takeInput.
 * A BuildUi.Close that found the menu active calls OnMenuClosed, and clicking a piece in the HUD
 * calls Arm.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Meldador.Farm;

[HarmonyPatch(typeof(Player), "UpdatePlacement")]
internal static class P_PieceClickGuard_Place
{
    /// <summary>
    /// Runs ahead of other UpdatePlacement prefixes, so they see the filtered input.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Player __instance, ref bool takeInput) =>
        PieceClickGuard.Filter(__instance, ref takeInput);
}

[HarmonyPatch(typeof(BuildUi), "Close")]
internal static class P_PieceClickGuard_BuildUiClose
{
    private static void Prefix(BuildUi __instance, out bool __state) =>
        __state = __instance != null && __instance.gameObject.activeSelf;
    private static void Postfix(bool __state) { if (__state) { PieceClickGuard.OnMenuClosed(); } }
}

[HarmonyPatch(typeof(Hud), "OnLeftClickPiece")]
internal static class P_PieceClickGuard_Hud
{
    private static void Postfix() => PieceClickGuard.Arm();
}
