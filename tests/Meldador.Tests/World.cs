using System.Collections.Generic;
using UnityEngine;

namespace Meldador.Tests
{
    /// <summary>What the tests set up in the stand-in world, as a player would have it.</summary>
    internal static class World
    {
        public static Player Me => Player.m_localPlayer;
        public static Inventory Bag => Me.GetInventory();
        public static InventoryGui Gui => InventoryGui.instance;

        public static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, int stack = 1, int maxStack = 1) =>
            new ItemDrop.ItemData { m_stack = stack, m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = maxStack } };

        /// <summary>Empties the player's bag (everything unequipped first).</summary>
        public static void ClearBag()
        {
            foreach (var it in new List<ItemDrop.ItemData>(Bag.GetAllItems())) Me.UnequipItem(it, false);
            Bag.GetAllItems().Clear();
            Bag.Changed(false, false);
        }

        public static ItemDrop.ItemData Put(ItemDrop.ItemData item, int x, int y)
        {
            Bag.AddItem(item, new Vector2i(x, y));
            return item;
        }

        public static void OpenInventory()
        {
            Gui.Show(null);
            Host.Host.Step(2);
        }

        /// <summary>A left click on the cell of a grid, through its button.</summary>
        public static void Click(InventoryGrid grid, int x, int y)
        {
            Host.Host.Step(1);
            grid.OnLeftClick(grid.m_elements[y * grid.m_width + x].m_button);
        }
    }
}
