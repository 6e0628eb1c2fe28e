/*
 * When crafting through the storage window with a virtual station reported by NearbyCraft.Virtual,
 * either defers the craft and skips the original, or runs it with MaterialPool.Strict on so that
 * only still-owned chests supply materials. __state records that this patch set Strict, so the
 * finalizer clears it only in that case, even if crafting throws.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage
{
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class P_Share_DoCrafting
    {
        [HarmonyPriority(Priority.First + 1)]
        private static bool Prefix(out bool __state)
        {
            __state = false;
            StorageWindow w = Plugin.Window;
            Player p = Player.m_localPlayer;
            if (w == null || !w.CraftActive || p == null || !NearbyCraft.Virtual(p))
            {
                return true;
            }
            if (w.DeferDoCrafting())
            {
                return false;
            }
            __state = true;
            MaterialPool.Strict = true;
            return true;
        }

        private static void Finalizer(bool __state)
        {
            if (__state)
            {
                MaterialPool.Strict = false;
            }
        }
    }
}
