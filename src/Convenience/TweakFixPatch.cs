/*
 * Small Harmony patches for gathering, building, crafting, equipment, hotbar and inventory input,
 * player stats and piece removal. The gather patch raises GatherDrops.Depth around the vanilla
 * methods that drop items, so other code can tell those drops apart; a finalizer keeps the counter
 * balanced. Most patches act only for the local player, catch their own errors, and hand the real
 * work to helper classes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>채집·벌목·채광·파괴로 떨어지는 드롭의 범위 표시(GatherDrops.Depth)</summary>
    [HarmonyPatch]
    internal static class Patch_GatherDrops_Scope
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            string[][] targets =
            {
                new[] { "MineRock", "RPC_Hit" },
                new[] { "MineRock5", "DamageArea" },
                new[] { "TreeBase", "RPC_Damage" },
                new[] { "TreeLog", "Destroy" },
                new[] { "DropOnDestroyed", "OnDestroyed" },
                new[] { "Pickable", "RPC_Pick" },
            };
            foreach (var t in targets)
            {
                // Types and methods are found by name. Missing ones are skipped, so patching still
                // works if one target does not exist.
                Type type = AccessTools.TypeByName(t[0]);
                MethodInfo m = type != null ? AccessTools.Method(type, t[1]) : null;
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// Nested calls, for example a tree breaking into logs, raise the depth more than once. The
        /// finalizer lowers it once per call.
        /// </summary>
        static void Prefix() { GatherDrops.Depth++; }

        static Exception Finalizer(Exception __exception)
        {
            // Runs even when the target throws, so the depth cannot stay raised. Returning
            // __exception keeps the original error.
            if (GatherDrops.Depth > 0) GatherDrops.Depth--;
            return __exception;
        }
    }

    /// <summary>드래그로 건축: 고스트 갱신 뒤 처리</summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class BuildDrag_Ghost
    {
        /// <summary>
        /// Priority.Last makes this run after other postfixes, so the ghost has its final position.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try { BuildDrag.AfterGhost(__instance); }
            catch (Exception e) { Plugin.Log.LogDebug("드래그로 건축(고스트): " + e.Message); }
        }
    }

    /// <summary>제작 때 주변 상자의 재료도 쓰기</summary>
    [HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
    internal static class Patch_Player_GetFirstRequiredItem
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => CraftChests.Replace(instructions, "Player.GetFirstRequiredItem", true, false, true, false);
    }

    /// <summary>한손 무기를 내리면 들고 있던 방패도 내림</summary>
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class Patch_Humanoid_UnequipItem
    {
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // EquipDepth and Busy stop the nested UnequipItem call below from running this logic
            // again.
            if (item == null || ShieldHelper.Busy || ShieldHelper.EquipDepth > 0 || !PlayerModule.PlayerOn.Value || !PlayerModule.AutoShield.Value
                || __instance != Player.m_localPlayer || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)
                return;
            ShieldHelper.Busy = true;
            try
            {
                // The loop iterates a copy, so changes to the inventory's list while unequipping
                // cannot break the enumeration.
                foreach (var it in new List<ItemDrop.ItemData>(__instance.GetInventory().GetAllItems()))
                {
                    if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && it.m_equipped)
                        __instance.UnequipItem(it, false);
                }
            }
            finally { ShieldHelper.Busy = false; }
        }
    }

    /// <summary>인벤토리 조작 중 숫자키 사용 막기</summary>
    [HarmonyPatch(typeof(Player), "UseHotbarItem")]
    internal static class P_InvClicks_Hotbar
    {
        static bool Prefix(Player __instance, int index)
        {
            // Returning false skips the vanilla hotbar use. Other players and errors always let it
            // run.
            try { return __instance != Player.m_localPlayer || !InvClicks.BlockHotbarUse(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("인벤토리 조작(숫자키): " + e.Message);
                return true;
            }
        }
    }

    /// <summary>인벤토리가 열려 있고 버리기 키가 설정되어 있으면 자동 달리기 끔</summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class P_InvClicks_NoAutoRun
    {
        static void Prefix(Player __instance, ref bool autoRun)
        {
            if (!autoRun || __instance != Player.m_localPlayer) return;
            try
            {
                // Changing the ref argument in a prefix turns auto-run off before SetControls uses
                // it.
                if (InventoryGui.IsVisible() && PlayerModule.InvOn.Value && PlayerModule.InvDropKey.Value != KeyCode.None)
                    autoRun = false;
            }
            catch { }
        }
    }

    /// <summary>플레이어 능력치 적용</summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class Patch_Player_Awake
    {
        static void Postfix(Player __instance)
        {
            try { PlayerStats.Apply(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Player.Awake: " + e.Message); }
        }
    }

    /// <summary>부순 조각의 재료를 인벤토리로</summary>
    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class Patch_Player_RemovePiece_ToInventory
    {
        static void Prefix(Player __instance, out Piece __state)
        {
            __state = null;
            if (__instance != Player.m_localPlayer || !RemovedLoot.On) return;
            // The hovered piece is captured before removal, since it is gone afterwards.
            try { __state = __instance.GetHoveringPiece(); }
            catch { }
        }

        static void Postfix(bool __result, Piece __state)
        {
            // Only a removal that RemovePiece reports as successful is marked.
            if (__result && __state != null) RemovedLoot.Mark(__state);
        }
    }

    /// <summary>정렬 중에는 배치 뒤에도 회전 유지</summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class Patch_Player_PlacePiece_KeepRotation
    {
        static void Prefix(int ___m_placeRotation, out int __state) { __state = ___m_placeRotation; }

        static void Postfix(ref int ___m_placeRotation, int __state)
        {
            // Invalidate is called on every placement, aligned or not.
            Patch_Player_UpdatePlacementGhost_Grid.Invalidate();
            // The rotation saved before placement is written back only while aligning. Otherwise
            // vanilla's change stays.
            if (Grid.IsAligning) ___m_placeRotation = __state;
        }
    }
}
