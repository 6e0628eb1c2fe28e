using System.Reflection;
using HarmonyLib;

namespace Meldador.Equip
{
    /// <summary>The inventory window's drag state and the rules for dropping onto the slot row.</summary>
    static class Drag
    {
        public static readonly FieldInfo F_dragGo = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
        public static readonly FieldInfo F_dragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        public static readonly FieldInfo F_dragInv = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        static readonly MethodInfo M_setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        /// <summary>The slot a cell of the player's inventory stands for, or -1.</summary>
        public static int SlotAt(Inventory inv, Vector2i pos) =>
            Slots.ActiveFor(inv) && pos.y == Slots.Row && pos.x >= 0 && pos.x < Slots.Names.Length ? pos.x : -1;

        public static bool WouldFit(int slot, ItemDrop.ItemData item) => Plugin.Enabled.Value && Slots.Fits(slot, item);

        /// <summary>
        /// True lets the game's drop run. Onto the slot row only an item of that cell's kind may go,
        /// and a swap may not move an item into a slot cell it does not fit.
        /// </summary>
        public static bool PassDropItem(Inventory grid, Inventory from, ItemDrop.ItemData item, Vector2i pos)
        {
            if (item == null || !Slots.ActiveFor(grid)) return true;
            if (pos.y == Slots.Row && !WouldFit(SlotAt(grid, pos), item)) return false;
            var occupant = grid.GetItemAt(pos.x, pos.y);
            int back = from == grid ? SlotAt(grid, item.m_gridPos) : -1;
            return occupant == null || occupant == item || back < 0 || WouldFit(back, occupant);
        }

        public static void CancelDrag(InventoryGui gui) => M_setupDrag.Invoke(gui, new object[] { null, null, 1 });

        public static ItemDrop.ItemData CurrentDragItem()
        {
            var gui = InventoryGui.instance;
            if (gui == null || F_dragGo.GetValue(gui) as UnityEngine.GameObject == null) return null;
            return F_dragItem.GetValue(gui) as ItemDrop.ItemData;
        }
    }

    /// <summary>
    /// Gamepad moves over the slot cells, which stand in two columns of three beside the grid
    /// (slots 0-2 and 3-5): down from the last visible row enters them, up from their top leaves.
    /// </summary>
    static class Gamepad
    {
        static readonly FieldInfo F_selected = AccessTools.Field(typeof(InventoryGrid), "m_selected");

        /// <summary>True lets the game's own navigation run.</summary>
        public static bool Update(InventoryGrid grid)
        {
            if (!ZInput.IsGamepadActive()) return true;
            var sel = (Vector2i)F_selected.GetValue(grid);
            int row = Slots.Row;
            Vector2i next;
            if (sel.y < row)
            {
                if (sel.y != row - 1 || !ZInput.GetButtonDown("JoyDPadDown")) return true;
                next = new Vector2i(0, row);
            }
            else
            {
                int slot = sel.x, col = slot / 3, r = slot % 3;
                if (ZInput.GetButtonDown("JoyDPadUp")) next = r == 0 ? new Vector2i(0, row - 1) : new Vector2i(slot - 1, row);
                else if (ZInput.GetButtonDown("JoyDPadDown")) next = new Vector2i(r == 2 ? slot : slot + 1, row);
                else if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyDPadRight")) next = new Vector2i((1 - col) * 3 + r, row);
                else return false;
            }
            F_selected.SetValue(grid, next);
            return false;
        }
    }

    /// <summary>What Storage and Convenience ask about the slot row.</summary>
    static class Api
    {
        public static bool IsSlotCell(Inventory inv, int y) => Slots.ActiveFor(inv) && y >= Slots.Row;

        public static bool IsSlotItem(ItemDrop.ItemData item) =>
            item != null && Slots.Row >= 0 && item.m_gridPos.y >= Slots.Row && Player.m_localPlayer != null
            && Slots.Items(Player.m_localPlayer.GetInventory()).Contains(item);

        public static int UsableHeight(Inventory inv) => Slots.ActiveFor(inv) ? Slots.Row : inv.GetHeight();
    }
}
