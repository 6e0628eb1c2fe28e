using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Meldador.Equip
{
    /// <summary>
    /// The slot row: one extra row below the visible rows of the local player's inventory. Its first
    /// six cells hold the equipped armour pieces, one kind per cell.
    /// </summary>
    static class Slots
    {
        /// <summary>Index of the slot row, -1 until the player's inventory is laid out.</summary>
        public static int Row = -1;

        public static readonly string[] Names = { "투구", "갑옷", "바지", "망토", "유틸리티", "장신구" };

        static readonly ItemDrop.ItemData.ItemType[] Kinds =
        {
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Utility, ItemDrop.ItemData.ItemType.Trinket,
        };

        static readonly Func<Inventory, List<ItemDrop.ItemData>> G_items =
            Fast.Getter<Inventory, List<ItemDrop.ItemData>>(AccessTools.Field(typeof(Inventory), "m_inventory"));
        static readonly Action<Inventory, int> S_height = Fast.Setter<Inventory, int>(AccessTools.Field(typeof(Inventory), "m_height"));

        // The inventory that got the extra row, and its height with that row.
        static Inventory _grown;
        static int _grownHeight;

        static readonly List<(ItemDrop.ItemData item, bool equip)> _queue = new List<(ItemDrop.ItemData, bool)>();

        public static bool IsPlayerInv(Inventory inv) =>
            inv != null && Player.m_localPlayer != null && inv == Player.m_localPlayer.GetInventory();

        public static bool ActiveFor(Inventory inv) => Row >= 0 && IsPlayerInv(inv);

        public static List<ItemDrop.ItemData> Items(Inventory inv) => inv == null ? null : G_items(inv);

        /// <summary>Rows of the player's inventory without the slot row.</summary>
        public static int VisibleRows(Player p)
        {
            var inv = p.GetInventory();
            int h = inv.GetHeight();
            return inv == _grown && h == _grownHeight ? h - 1 : h;
        }

        /// <summary>
        /// Gives the inventory its slot row and moves items that the new height leaves outside the
        /// grid into visible empty cells.
        /// </summary>
        public static void EnsureLayout(Player p)
        {
            var inv = p.GetInventory();
            if (inv == null) return;
            Row = VisibleRows(p);
            int visible = inv == _grown && inv.GetHeight() == _grownHeight ? _grownHeight - 1 : inv.GetHeight();
            int want = Row >= 0 ? visible + 1 : visible;
            if (inv.GetHeight() != want) S_height(inv, want);
            _grown = Row >= 0 ? inv : null;
            _grownHeight = want;
            foreach (var it in new List<ItemDrop.ItemData>(Items(inv)))
                if (it.m_gridPos.y >= want && FindEmptyVisible(inv, out Vector2i pos)) it.m_gridPos = pos;
        }

        /// <summary>The game sets the height itself: all of it is visible rows.</summary>
        public static void Forget() => _grown = null;

        public static int SlotFor(ItemDrop.ItemData item) =>
            item == null || item.m_shared == null ? -1 : Array.IndexOf(Kinds, item.m_shared.m_itemType);

        public static bool Fits(int slot, ItemDrop.ItemData item) => slot >= 0 && slot < Kinds.Length && SlotFor(item) == slot;

        public static bool FindEmptyVisible(Inventory inv, out Vector2i pos)
        {
            int rows = Row >= 0 ? Math.Min(Row, inv.GetHeight()) : inv.GetHeight();
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
            pos = new Vector2i(-1, -1);
            return false;
        }

        public static int CountVisible(Inventory inv) => Items(inv).FindAll(it => it.m_gridPos.y < Row).Count;

        public static int EmptyVisible(Inventory inv) => Math.Max(0, Row * inv.GetWidth() - CountVisible(inv));

        public static void QueueEquip(Player p, ItemDrop.ItemData item) => _queue.Add((item, true));
        public static void QueueUnequip(Player p, ItemDrop.ItemData item) => _queue.Add((item, false));

        /// <summary>Equips and unequips what drops queued, outside the GUI's drag handling.</summary>
        public static void RunQueue(Player p)
        {
            if (_queue.Count == 0) return;
            var queued = new List<(ItemDrop.ItemData item, bool equip)>(_queue);
            _queue.Clear();
            foreach (var (item, equip) in queued)
            {
                if (!p.GetInventory().ContainsItem(item)) continue;
                if (equip && !p.IsItemEquiped(item)) p.EquipItem(item, true);
                else if (!equip && p.IsItemEquiped(item)) p.UnequipItem(item, true);
                Validation.Dirty = true;
            }
        }
    }

    /// <summary>
    /// Keeps the slot row true after any change: an equipped slot item sits in its own cell, and
    /// the slot row holds nothing else.
    /// </summary>
    static class Validation
    {
        public static bool Dirty;

        static readonly System.Reflection.MethodInfo M_changed =
            AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

        public static void Run(Player p)
        {
            if (!Dirty) return;
            Dirty = false;
            var inv = p.GetInventory();
            if (!Slots.ActiveFor(inv)) return;
            bool moved = false;
            var items = new List<ItemDrop.ItemData>(Slots.Items(inv));
            // First the slot row is cleared of what does not belong there, then equipped slot
            // items move into their freed cells.
            foreach (var it in items)
            {
                if (it.m_gridPos.y != Slots.Row || (it.m_gridPos.x == Slots.SlotFor(it) && p.IsItemEquiped(it))) continue;
                if (!Slots.FindEmptyVisible(inv, out Vector2i pos)) continue;
                it.m_gridPos = pos;
                moved = true;
            }
            foreach (var it in items)
            {
                int slot = Slots.SlotFor(it);
                if (!Plugin.Enabled.Value || slot < 0 || it.m_gridPos.y == Slots.Row || !p.IsItemEquiped(it) || inv.GetItemAt(slot, Slots.Row) != null) continue;
                it.m_gridPos = new Vector2i(slot, Slots.Row);
                moved = true;
            }
            if (moved) M_changed.Invoke(inv, new object[] { true, false });
        }
    }

    // Stack-All into a chest must not take the equipped items of the slot row: they leave the list
    // while it runs and come back before Changed reports the result (StackGuard).
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
    static class P_Inventory_StackAll_SlotRow
    {
        static void Prefix(Inventory fromInventory)
        {
            if (!Slots.ActiveFor(fromInventory)) return;
            var items = Slots.Items(fromInventory);
            StackGuard.Removed.AddRange(items.FindAll(it => it.m_gridPos.y >= Slots.Row));
            if (StackGuard.Removed.Count == 0) return;
            StackGuard.From = fromInventory;
            foreach (var it in StackGuard.Removed) items.Remove(it);
        }

        static void Finalizer()
        {
            StackGuard.BringBack();
            StackGuard.From = null;
        }
    }
}
