/*
 * Holds two Harmony patches. The first keeps the player's placement rotation across a rebuild of
 * the placement ghost: it saves the rotation before SetupPlacementGhost and puts it back
 * afterwards while Grid.IsAligning is true. The second runs after each minimap update in large
 * mode. It resizes the UI elements of plain pins to the size from MapPinSize.LargeSize, doubled
 * for double-size pins. It keeps the last size and pin count in static fields, so the resize loop
 * is skipped until either of them changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Meldador.Convenience
{
    // Keeps the build rotation when the placement ghost is rebuilt while aligning.
    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    internal static class Patch_Player_SetupPlacementGhost_KeepRotation
    {
        private static void Prefix(int ___m_placeRotation, out int __state)
        {
            // Harmony hands __state from this Prefix to the matching Postfix, so it carries the
            // rotation as it was before the ghost was rebuilt.
            __state = ___m_placeRotation;
        }

        private static void Postfix(ref int ___m_placeRotation, int __state)
        {
            if (Grid.IsAligning)
                ___m_placeRotation = __state;
        }
    }

    // Sizes plain pins on the large map; animated, world-sized and warp pins are left alone.
    // Work is redone only when the size or the pin count changes.
    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class Patch_Minimap_Update_PinZoom
    {
        private static readonly Func<Minimap, List<Minimap.PinData>> G_pins =
            Fast.Getter<Minimap, List<Minimap.PinData>>(AccessTools.Field(typeof(Minimap), "m_pins"));
        /// <summary>
        /// The sentinel -1 is set again whenever the map leaves large mode, which forces a resize
        /// on the next large-map update.
        /// </summary>
        private static float _lastSize = -1f;
        private static int _lastCount = -1;

        private static void Postfix(Minimap __instance)
        {
            if (PlayerModule.PinZoomSize == null || !PlayerModule.PinZoomSize.Value || G_pins == null)
                return;
            if (__instance.m_mode != Minimap.MapMode.Large)
            {
                _lastSize = -1f;
                return;
            }
            List<Minimap.PinData> pins = G_pins(__instance);
            if (pins == null)
                return;
            float size = MapPinSize.LargeSize(__instance);
            // The pass is skipped only when both hold: the size is within 0.05 of the last pass
            // and the pin count is the same.
            if (UnityEngine.Mathf.Abs(size - _lastSize) < 0.05f && pins.Count == _lastCount)
                return;
            _lastSize = size;
            _lastCount = pins.Count;
            foreach (Minimap.PinData pin in pins)
            {
                if (pin == null || pin.m_uiElement == null || pin.m_animate || pin.m_worldSize > 0f)
                    continue;
                if (Meldador.Portal.WarpMap.IsWarpPin(pin))
                    continue;
                float want = pin.m_doubleSize ? size * 2f : size;
                UnityEngine.RectTransform rt = pin.m_uiElement;
                UnityEngine.Vector2 cur = rt.rect.size;
                // Each axis is set only when it is off by more than 0.05. For example, a wanted
                // size of 32 with a current size of 32.03 leaves that axis untouched.
                if (UnityEngine.Mathf.Abs(cur.x - want) > 0.05f)
                    rt.SetSizeWithCurrentAnchors(UnityEngine.RectTransform.Axis.Horizontal, want);
                if (UnityEngine.Mathf.Abs(cur.y - want) > 0.05f)
                    rt.SetSizeWithCurrentAnchors(UnityEngine.RectTransform.Axis.Vertical, want);
            }
        }
    }
}
