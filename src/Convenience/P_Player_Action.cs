/*
 * Makes equip and unequip requests from the local player take effect at once instead of being
 * queued, when the player module and InstantEquip are enabled. Both prefixes use On for this
 * check. After a direct EquipItem or UnequipItem call they return false, which skips the queueing
 * method. Any exception returns true, so the game's own queueing runs.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(Player), "QueueEquipAction")]
    static class Patch_Player_QueueEquipAction_Instant
    {
        internal static bool On(Player p)
        {
            return p != null && p == Player.m_localPlayer
                && PlayerModule.PlayerOn.Value
                && PlayerModule.InstantEquip != null && PlayerModule.InstantEquip.Value;
        }

        private static bool Prefix(Player __instance, ItemDrop.ItemData item)
        {
            if (item == null || !On(__instance)) return true;
            // Equip at once instead of queueing; fall back to vanilla on failure.
            try { __instance.EquipItem(item, true); return false; }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Player), "QueueUnequipAction")]
    static class Patch_Player_QueueUnequipAction_Instant
    {
        private static bool Prefix(Player __instance, ItemDrop.ItemData item)
        {
            if (item == null || !Patch_Player_QueueEquipAction_Instant.On(__instance)) return true;
            try { __instance.UnequipItem(item, true); return false; }
            catch { return true; }
        }
    }
}
