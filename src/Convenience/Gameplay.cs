using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
// Arms the piece click guard after a piece is picked from the build menu.
[HarmonyPatch(typeof(Hud), "OnLeftClickPiece")]
internal static class P_PieceClickGuard_Hud
{
    private static void Postfix() { PieceClickGuard.Arm(); }
}

// Map tab. While the large map is open, the inventory key switches it back to the small
// map instead of opening the inventory. Text entry, the console and chat are left alone.
internal static class MapTab
{
    private static int _frame = -1;

    // Runs at most once per frame.
    public static void Check()
    {
        // Later calls in the same frame return here, so one key press is handled only once.
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        if (PlayerModule.TabClosesMap is { Value: true }) {
            var minimap = Minimap.instance;
            if (minimap == null || minimap.m_mode != Minimap.MapMode.Large) return;
            if (Minimap.InTextInput() || Console.IsVisible()) return;
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (ZInput.GetButtonDown("Inventory")) {
                minimap.SetMapMode(Minimap.MapMode.Small);
                // The button is reset so the same press does not also open the inventory this
                // frame.
                ZInput.ResetButtonStatus("Inventory");
            }
        }
    }
}
}
