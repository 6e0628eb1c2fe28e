/*
 * Routes drags, capacity checks and resizes around the equipment-slot row. The OnSelectedItem
 * prefix reads the GUI's drag state through Drag's fields and decides between equipping, swapping,
 * unequipping and an ordinary drop. When the game's own move must happen first, it stores the
 * target cell and the item's SharedData in static fields, and the Postfix looks up what landed
 * there and queues the equip or unequip. CanAddItem is re-judged against visible empty cells only,
 * and a resize clears slot state before running and re-runs the layout after.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Meldador.Equip
{
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    static class P_InventoryGui_OnSelectedItem
    {
        // Prefix→Postfix 전달용
        static Vector2i? _equipAfter, _unequipAfter;
        /// <summary>
        /// Landed matches the item found at the recorded cell by this SharedData reference.
        /// </summary>
        static ItemDrop.ItemData.SharedData _shared;

        static bool Prefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
        {
            try
            {
                // Reset on entry so values from an earlier call cannot reach this call's Postfix
                // after an early return.
                _equipAfter = null; _unequipAfter = null; _shared = null;
                Player p = Player.m_localPlayer;
                if (p == null || p.IsTeleporting() || grid == null || Slots.Row < 0) return true;
                GameObject dragGo = Drag.F_dragGo.GetValue(__instance) as GameObject;
                ItemDrop.ItemData dragItem = Drag.F_dragItem.GetValue(__instance) as ItemDrop.ItemData;
                Inventory dragInv = Drag.F_dragInv.GetValue(__instance) as Inventory;
                if (dragGo == null || dragItem == null || dragInv == null) return true;

                Inventory playerInv = p.GetInventory();
                Inventory gridInv = grid.GetInventory();
                bool onPlayer = gridInv == playerInv;
                bool fromPlayer = dragInv == playerInv;
                // Both are -1 whenever the grid or the drag source is not the player's inventory.
                int targetSlot = onPlayer ? Drag.SlotAt(playerInv, pos) : -1;
                int fromSlot = fromPlayer ? Drag.SlotAt(playerInv, dragItem.m_gridPos) : -1;
                bool wasEquipped = p.IsItemEquiped(dragItem);

                // [장비칸] 장비 슬롯 → 장착
                if (targetSlot >= 0 && Drag.WouldFit(targetSlot, dragItem) && !wasEquipped)
                {
                    // From the player's own inventory, the drag is cancelled and the original
                    // handler is skipped; from another inventory, the normal move runs and the
                    // Postfix equips whatever lands at pos.
                    if (fromPlayer)
                    {
                        Drag.CancelDrag(__instance);
                        Slots.QueueEquip(p, dragItem);
                        return false;
                    }
                    _equipAfter = pos; _shared = dragItem.m_shared;
                }

                // [장비칸] 장착된 장비를 장비 슬롯에서 내리기 → 교체 또는 해제
                if (fromSlot >= 0 && Slots.Fits(fromSlot, dragItem) && wasEquipped)
                {
                    ItemDrop.ItemData occupant = gridInv.GetItemAt(pos.x, pos.y);
                    // Swap: dropping an equipped slot item onto a different, unequipped item that
                    // fits the source slot queues equipping that item instead of moving anything.
                    if (onPlayer && occupant != null && occupant != dragItem
                        && Drag.WouldFit(fromSlot, occupant) && !p.IsItemEquiped(occupant))
                    {
                        Drag.CancelDrag(__instance);
                        Slots.QueueEquip(p, occupant);
                        return false;
                    }
                    // Dropping an equipped slot item onto an empty non-slot cell of the player's
                    // inventory is marked so the Postfix can unequip it after the move.
                    if (onPlayer && targetSlot < 0 && occupant == null)
                    {
                        _unequipAfter = pos; _shared = dragItem.m_shared;
                    }
                }

                // 그 외: 일반 끌어 놓기
                return Drag.PassDropItem(gridInv, dragInv, dragItem, pos);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("끌어 놓기 처리 실패: " + ex.Message); return true; }
        }

        // 장비칸 → 장착 / 장비 슬롯 해제, Postfix에서
        static void Postfix()
        {
            // Copied and cleared before any work, so an exception below still leaves the fields
            // reset.
            Vector2i? equipPos = _equipAfter, unequipPos = _unequipAfter;
            ItemDrop.ItemData.SharedData shared = _shared;
            _equipAfter = null; _unequipAfter = null; _shared = null;
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                Inventory inv = p.GetInventory();
                if (equipPos.HasValue)
                {
                    ItemDrop.ItemData moved = Landed(inv, equipPos.Value, shared);
                    if (moved != null) Slots.QueueEquip(p, moved);
                }
                if (unequipPos.HasValue)
                {
                    ItemDrop.ItemData moved = Landed(inv, unequipPos.Value, shared);
                    // Unequips only if the item did not end up in the slot row at a column it
                    // fits; landing back in a fitting slot cell keeps it equipped.
                    if (moved != null && (moved.m_gridPos.y != Slots.Row || !Slots.Fits(moved.m_gridPos.x, moved)))
                        Slots.QueueUnequip(p, moved);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("끌어 놓은 뒤 처리 실패: " + ex.Message); }
        }

        static ItemDrop.ItemData Landed(Inventory inv, Vector2i pos, ItemDrop.ItemData.SharedData shared)
        {
            ItemDrop.ItemData item = inv.GetItemAt(pos.x, pos.y);
            // Null when the cell is empty or holds an item of different shared data, for example
            // when the move did not take place.
            return item != null && item.m_shared == shared ? item : null;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
    // CanAddItem은 장비칸 행까지 빈칸으로 세므로 보이는 빈칸 기준으로 재판정.
    static class P_Inventory_CanAddItem
    {
        static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (!__result || item == null) return;
            if (!Slots.ActiveFor(__instance)) return;
            // A non-positive stack means the item's whole stack.
            if (stack <= 0) stack = item.m_stack;
            // Capacity is empty visible cells times the max stack, in long to avoid int overflow;
            // Max(1, …) counts at least one per cell. With 3 empty cells and a max stack of 50,
            // cap is 150.
            long cap = (long)Slots.EmptyVisible(__instance) * Math.Max(1, item.m_shared.m_maxStackSize);
            // Only a true result is re-judged, and only when whole cells fall short: a stack of
            // 200 against cap 150 then needs 50 free space in existing stacks.
            if (cap < stack)
                __result = cap + __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) >= stack;
        }
    }

    // 칸 크기 변경 시 장비칸 배치 정리
    [HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
    static class P_Player_SetInventorySize
    {
        static void Prefix(Player __instance)
        {
            // Slot state is forgotten before the size changes; the Postfix rebuilds the layout for
            // the new size.
            if (__instance == Player.m_localPlayer) Slots.Forget();
        }

        [HarmonyPriority(Priority.Last)]
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Slots.EnsureLayout(__instance);
            Validation.Dirty = true;
        }
    }
}
