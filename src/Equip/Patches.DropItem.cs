/*
 * Keeps the equipment-slot row of the local player's inventory consistent through drops, loading,
 * saving, invalid-item cleanup and positioned adds. Grid drops go through Drag.PassDropItem
 * whenever Slots.Row is non-negative. Loading recomputes Slots.Row, then runs Slots.EnsureLayout
 * and sets Validation.Dirty. Before a save, items at or below the slot row are moved into free
 * visible cells, and a finalizer puts them back even if the save throws. StackGuard holds items
 * removed from an inventory's list so that BringBack can re-add them later.
 */
using System;
using HarmonyLib;

namespace Meldador.Equip
{
    // 그리드에 놓기: 장비칸이 있으면 Drag.PassDropItem으로 판정
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    static class P_InventoryGrid_DropItem
    {
        /// <summary>
        /// Returning true lets the game's own DropItem run, so when there is no slot row or
        /// anything throws, the drop behaves as if unpatched.
        /// </summary>
        static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos)
        {
            try
            {
                // A negative row means no equipment-slot row is set up.
                if (Slots.Row < 0) return true;
                return Drag.PassDropItem(__instance.GetInventory(), fromInventory, item, pos);
            }
            catch { return true; }
        }
    }

    // 불러온 뒤 장비칸 행 계산과 배치 정리
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    static class P_Player_Load
    {
        [HarmonyPriority(Priority.Low)]
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try
            {
                // Row is assigned before EnsureLayout and before Dirty is set, so everything that
                // reads Slots.Row afterwards sees the row for this load.
                Slots.Row = Slots.VisibleRows(__instance);
                Slots.EnsureLayout(__instance);
                Validation.Dirty = true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("불러오기 처리 실패: " + ex.Message); }
        }
    }

    // 스택 정리 중 목록에서 빠진 아이템을 되돌림
    static class StackGuard
    {
        /// <summary>
        /// Items taken out of From's item list; BringBack re-adds each one that is not already
        /// present and then empties this list.
        /// </summary>
        public static readonly System.Collections.Generic.List<ItemDrop.ItemData> Removed = new System.Collections.Generic.List<ItemDrop.ItemData>();
        public static Inventory From;

        // 빠진 아이템을 인벤토리 목록에 다시 추가
        public static void BringBack()
        {
            // With no source inventory, Removed is left as it is for a later call.
            if (From == null || Removed.Count == 0) return;
            var items = Slots.Items(From);
            if (items != null)
                foreach (var it in Removed)
                    if (!items.Contains(it)) items.Add(it);
            // Cleared even when Items returned null, so in that case the entries are dropped
            // without being restored.
            Removed.Clear();
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropInvalidItems))]
    static class P_Humanoid_DropInvalidItems
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(Humanoid __instance)
        {
            var p = __instance as Player;
            if (p == null || p != Player.m_localPlayer) return;
            try
            {
                Slots.EnsureLayout(p); // 장비칸 배치 정리
                var inv = p.GetInventory();
                int width = inv.GetWidth(), height = inv.GetHeight();
                foreach (var it in new System.Collections.Generic.List<ItemDrop.ItemData>(Slots.Items(inv)))
                {
                    Vector2i gp = it.m_gridPos;
                    // Only items outside the grid are handled: with width 8 and height 5, a
                    // position of (3,5) fails y < height and is repositioned.
                    if (gp.x >= 0 && gp.y >= 0 && gp.x < width && gp.y < height) continue;
                    int slot = Slots.SlotFor(it);
                    // An equipped item goes back to its own column in the slot row if that cell is
                    // empty; otherwise it takes any free visible cell; with neither, it keeps its
                    // position.
                    if (Slots.Row >= 0 && slot >= 0 && p.IsItemEquiped(it) && inv.GetItemAt(slot, Slots.Row) == null)
                        it.m_gridPos = new Vector2i(slot, Slots.Row); // 장비칸
                    else if (Slots.FindEmptyVisible(inv, out Vector2i pos))
                        it.m_gridPos = pos;
                }
                Validation.Dirty = true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("칸 밖 아이템 처리 실패: " + ex.Message); }
        }
    }

    // 저장 전 장비칸 행 이상의 아이템을 보이는 빈칸으로 옮기고, 저장 후 되돌림
    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    static class P_Player_Save_SlotsOut
    {
        struct Moved { public ItemDrop.ItemData Item; public Vector2i Pos; }
        /// <summary>
        /// Records each moved item with its pre-save position, so the finalizer can undo exactly
        /// these moves.
        /// </summary>
        static readonly System.Collections.Generic.List<Moved> _moved = new System.Collections.Generic.List<Moved>();

        static void Prefix(Player __instance)
        {
            // Cleared first so entries from an earlier save are never restored onto a later one.
            _moved.Clear();
            try
            {
                if (__instance != Player.m_localPlayer || Slots.Row < 0) return;
                Inventory inv = __instance.GetInventory();
                var items = Slots.Items(inv);
                if (items == null) return;
                foreach (var it in new System.Collections.Generic.List<ItemDrop.ItemData>(items))
                {
                    if (it == null || it.m_gridPos.y < Slots.Row) continue;
                    // Stops at the first failure; the remaining slot-row items are saved in their
                    // current positions.
                    if (!Slots.FindEmptyVisible(inv, out Vector2i pos)) break;
                    _moved.Add(new Moved { Item = it, Pos = it.m_gridPos });
                    it.m_gridPos = pos;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("장비칸 저장 준비 실패: " + ex.Message); }
        }

        // 저장 뒤(실패해도) 원래 위치로 되돌림
        static Exception Finalizer(Exception __exception)
        {
            // Finalizer runs whether or not Save threw; returning __exception unchanged passes any
            // original error on.
            foreach (var m in _moved)
                if (m.Item != null) m.Item.m_gridPos = m.Pos;
            _moved.Clear();
            return __exception;
        }
    }

    // 장비칸 행의 맞지 않는 칸(또는 기능 꺼짐)으로 추가되면 보이는 빈칸으로 옮김
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new System.Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    static class P_Inventory_AddItem_Pos
    {
        // Priority.Last runs this after other prefixes, so it judges the final pos they leave.
        [HarmonyPriority(Priority.Last)]
        static void Prefix(Inventory __instance, ItemDrop.ItemData item, ref Vector2i pos)
        {
            if (item == null || !Slots.ActiveFor(__instance)) return;
            // Only an empty target cell inside the slot row is considered; occupied cells and
            // other rows keep pos.
            if (pos.y != Slots.Row || __instance.GetItemAt(pos.x, pos.y) != null) return;
            // Redirects when the item doesn't fit that column or the feature is off; if there is
            // no visible empty cell, pos stays in the slot row.
            if (!Slots.Fits(pos.x, item) || !Plugin.Enabled.Value)
                if (Slots.FindEmptyVisible(__instance, out Vector2i to))
                    pos = to;
        }
    }
}
