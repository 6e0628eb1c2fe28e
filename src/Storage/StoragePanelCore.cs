using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage
{
    // ============================================================
    //  제자리확장: 인벤토리 패널 안에 저장용기 칸을 끼워 넣는 구조 변경.
    //  - 프리픽스 ① : 패널 UI 갱신을 가로채 투명 Inventory 로 교체(칸 위젯이 생성됨).
    //  - 프리픽스 ② : OnDropOutside — 패널로 끌어온 아이템이 떨어져
    //                 롤백되는 것 방지(가상 칸으로 우회).
    //  - 프리픽스 ③ : OnTakeAll — 창이 열려 있으면 열린 상자에서 빠른 가져오기.
    // ============================================================

    /// <summary>UpdateContainer — 패널 갱신을 가로채 투명 Inventory 로 교체(제자리확장).</summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    static class P_Panel_UpdateContainer
    {
        /// <summary>
        /// First priority, so this prefix decides before other prefixes whether the original runs.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(InventoryGui __instance)
        {
            var win = Plugin.Window;
            if (win == null) return true;
            // While the window is closing the original stays blocked; once it is fully closed the
            // original runs again.
            if (!win.IsOpen) return !win.Closing;
            // A failure is warned once and the original is still skipped.
            try { win.UpdatePanel(__instance); }
            catch (Exception e) { StorageWindow.WarnOnce("상자 칸", e); }
            return false; // 원본 갱신 차단
        }
    }

    /// <summary>OnDropOutside — 제자리확장: 가상 칸에서 끌어온 아이템은 드래그만 해제(롤백 방지).</summary>
    [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
    static class P_Panel_OnDropOutside
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(InventoryGui __instance)
        {
            var win = Plugin.Window;
            if (win == null || win.Virtual == null) return true;
            try
            {
                if (StorageWindow.DragInv(__instance) != win.Virtual) return true; // 플레이어 칸
                // Clears the drag (no item, no source, amount 1). Skipping the original keeps the
                // dragged item in its virtual slot.
                StorageWindow.M_setupDrag.Invoke(__instance, new object[] { null, null, 1 });
                return false;
            }
            catch { return true; } // 정상 드롭 경로로 폴백
        }
    }

    /// <summary>StackAll 잠금 보존 — 잠긴 슬롯의 아이템을 실행 동안만 m_inventory 리스트에서 숨기고
    /// 종료 후 복원 → 잠긴 스택은 병합되지 않음. 복원 후 Changed() 호출.
    /// 플레이어 인벤토리가 아니거나 잠금이 없으면 원본 그대로.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
    static class Patch_Inventory_StackAll
    {
        static readonly FieldInfo F_items = AccessTools.Field(typeof(Inventory), "m_inventory");

        /// <summary>
        /// __state holds the hidden locked items; null means the Finalizer has nothing to restore.
        /// </summary>
        static void Prefix(Inventory fromInventory, out List<ItemDrop.ItemData> __state)
        {
            __state = null;
            try
            {
                var player = Player.m_localPlayer;
                if (player == null || fromInventory == null
                    || fromInventory != player.GetInventory()
                    || SlotLocks.Count() == 0) return;
                var items = F_items.GetValue(fromInventory) as List<ItemDrop.ItemData>;
                if (items == null) return;
                __state = items.FindAll(SlotLocks.IsLocked);
                if (__state.Count == 0) { __state = null; return; }
                // Locked items leave the list before the original runs, so StackAll cannot see or
                // move them.
                foreach (var it in __state) items.Remove(it);
            }
            catch { __state = null; } // 실패해도 StackAll 은 정상 진행(잠금 보존만 생략)
        }

        /// <summary>
        /// A Harmony finalizer runs even if StackAll throws, so hidden items are restored on both
        /// paths.
        /// </summary>
        static void Finalizer(Inventory fromInventory, List<ItemDrop.ItemData> __state)
        {
            if (__state == null) return;
            try
            {
                var items = F_items.GetValue(fromInventory) as List<ItemDrop.ItemData>;
                if (items == null) return;
                // The Contains check keeps an item from being added twice.
                foreach (var it in __state) if (!items.Contains(it)) items.Add(it);
                var changed = InvBatch.M_changed;
                if (changed != null)
                    changed.Invoke(fromInventory, changed.GetParameters().Length == 2
                        ? new object[] { true, false } : new object[0]);
            }
            catch { }
        }
    }

    /// <summary>OnTakeAll — 창이 열려 있으면 열린 상자에서 빠른 가져오기로 대체.</summary>
    [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
    static class P_Panel_OnTakeAll
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix()
        {
            var win = Plugin.Window;
            if (win == null || !win.IsOpen) return true;
            // Replaces take-all whenever the window is open.
            win.QuickTakeFromOpened();
            return false;
        }
    }
}
