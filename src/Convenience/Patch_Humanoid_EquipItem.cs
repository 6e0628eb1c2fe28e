using System;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// 한손 무기를 오른손에 들었는데 왼손이 비어 있으면 인벤토리에서 막기력이 가장 높은 방패를 바로 든다.
    /// 중첩 호출은 EquipDepth 로 세고, 자동 착용 중에는 Busy 로 다시 실행되지 않게 막는다.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class Patch_Humanoid_EquipItem
    {
        /// <summary>
        /// Prefix and Finalizer wrap every EquipItem call, nested ones included. The Finalizer runs
        /// even when the original throws, keeping the depth balanced.
        /// </summary>
        private static void Prefix() { ShieldHelper.EquipDepth++; }
        private static Exception Finalizer(Exception __exception)
        {
            if (ShieldHelper.EquipDepth > 0) ShieldHelper.EquipDepth--;
            // Returning the exception unchanged lets it propagate as before.
            return __exception;
        }

        private static void Postfix(bool __result, Humanoid __instance, ItemDrop.ItemData item)
        {
            // Busy blocks re-entry, because equipping the shield calls EquipItem and lands back in
            // this postfix.
            if (!__result || item == null || ShieldHelper.Busy) return;
            if (!PlayerModule.PlayerOn.Value || !PlayerModule.AutoShield.Value) return;
            if (__instance != Player.m_localPlayer) return;
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) return;
            if (ShieldHelper.Right(__instance) != item) return;          /* 오른손에 든 경우만 */
            if (ShieldHelper.Left(__instance) != null) return;           /* 왼손이 비어 있을 때만 */

            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData it in __instance.GetInventory().GetAllItems())
            {
                if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) continue;
                // A shield must have strictly more block power to win, so ties keep the first one
                // found.
                if (best == null || best.m_shared.m_blockPower < it.m_shared.m_blockPower) best = it;
            }
            if (best == null) return;

            ShieldHelper.Busy = true;
            // finally clears Busy even when equipping throws.
            try { __instance.EquipItem(best, false); }
            finally { ShieldHelper.Busy = false; }
        }
    }
}
