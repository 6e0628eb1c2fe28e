/*
 * Tests the equipment module, which keeps worn items in one extra inventory row below the visible
 * rows. It checks that this row is left out of loot, fullness and saves, and that it can be used
 * through dragging and the gamepad. The constructor hides the inventory GUI, empties the bag and
 * steps two frames, so every test starts from an empty grid with no drag in progress. The World
 * helpers place items, click grid cells and open the inventory. Tests that change the inventory
 * size or switch the module off set them back, because later tests assume four visible rows.
 */
using System.Collections.Generic;
using Meldador.Equip;
using UnityEngine;
using Xunit;
using static Meldador.Tests.World;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Meldador.Tests
{
    /// <summary>
    /// Runs in the same serial collection as the other host tests, since all of them drive the one
    /// shared player and GUI.
    /// </summary>
    [Collection("Host")]
    public class EquipTests
    {
        public EquipTests()
        {
            Gui.Hide();
            ClearBag();
            Host.Host.Step(2);
        }

        [Fact]
        public void SlotRow_LaidOutBelowVisibleRows_AndFollowsInventorySize()
        {
            // With four visible rows, the slot row is index 4 and the height is 5. Rows 0 to 3 are
            // visible and row 4 holds the slots.
            Assert.Equal(4, Slots.Row);
            Assert.Equal(5, Bag.GetHeight());
            Assert.True(Api.IsSlotCell(Bag, 4));
            Assert.False(Api.IsSlotCell(Bag, 3));
            Assert.Equal(4, Api.UsableHeight(Bag));
            // Only the player's bag has a slot row: row 4 of an 8 by 5 chest is an ordinary cell.
            Assert.False(Api.IsSlotCell(new Inventory("chest", null, 8, 5), 4));

            // The height always follows as visible rows plus one: size 6 gives Row 6 and height 7.
            Me.SetInventorySize(6);
            Assert.Equal(6, Slots.Row);
            Assert.Equal(7, Bag.GetHeight());
            Me.SetInventorySize(4);
            Assert.Equal(4, Slots.Row);
            Assert.Equal(5, Bag.GetHeight());
            // The game's own five rows are five visible rows, not four and the slot row.
            Me.SetInventorySize(5);
            Assert.Equal(5, Slots.Row);
            Assert.Equal(6, Bag.GetHeight());
            // Back to four rows, which the other tests rely on.
            Me.SetInventorySize(4);
        }

        [Fact]
        public void SwitchedOff_SlotRowStays_NewlyWornItemsWaitUntilOnAgain()
        {
            var helmet = Put(Item("투구", ItemType.Helmet), 0, 0);
            var cape = Put(Item("망토", ItemType.Shoulder), 1, 0);
            Me.EquipItem(helmet, false);
            Host.Host.Step(2);
            // Equipping moves the helmet from (0,0) to (0,4), its column in the slot row.
            Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
            Plugin.Enabled.Value = false;
            try
            {
                Me.EquipItem(cape, false);
                Host.Host.Step(2);
                // While the module is off, the row and the helmet stay where they are, and the
                // cape is left at (1,0).
                Assert.Equal(4, Slots.Row);
                Assert.Equal(5, Bag.GetHeight());
                Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
                Assert.Equal(new Vector2i(1, 0), cape.m_gridPos);
            }
            finally { Plugin.Enabled.Value = true; }
            Host.Host.Step(2);
            // Once the module is on again, the waiting cape moves to its slot cell in column 3 of
            // the slot row.
            Assert.Equal(new Vector2i(3, 4), cape.m_gridPos);
        }

        [Fact]
        public void ItemsOutsideTheGrid_AreRescuedIntoVisibleCells()
        {
            var lost = Item("돌");
            // Row 9 lies outside the five-row grid.
            lost.m_gridPos = new Vector2i(2, 9);
            Bag.GetAllItems().Add(lost);
            Me.DropInvalidItems();
            Assert.True(Bag.ContainsItem(lost));
            // The item is kept and moved to the first visible cell instead of being dropped.
            Assert.Equal(new Vector2i(0, 0), lost.m_gridPos);
        }

        [Fact]
        public void DragOntoSlotCell_Equips_DragOut_Unequips()
        {
            var helmet = Put(Item("투구", ItemType.Helmet), 3, 1);
            OpenInventory();
            var grid = Gui.m_playerGrid;
            // The first click picks the item up and the second puts it down on the helmet's slot
            // cell, which equips it.
            Click(grid, 3, 1);
            Click(grid, 0, Slots.Row);
            Host.Host.Step(2);
            Assert.True(Me.IsItemEquiped(helmet));
            Assert.Equal(new Vector2i(0, Slots.Row), helmet.m_gridPos);
            Assert.True(Api.IsSlotItem(helmet));

            Click(grid, 0, Slots.Row);
            // Dragging it back out to a visible cell unequips it, and it stays where it was
            // dropped.
            Click(grid, 5, 2);
            Host.Host.Step(2);
            Assert.False(Me.IsItemEquiped(helmet));
            Assert.Equal(new Vector2i(5, 2), helmet.m_gridPos);
        }

        [Fact]
        public void SwapOnSlotCell_EquipsTheNewPiece()
        {
            var old = Put(Item("가죽 투구", ItemType.Helmet), 0, 0);
            var better = Put(Item("청동 투구", ItemType.Helmet), 1, 0);
            Me.EquipItem(old, false);
            Host.Host.Step(2);
            OpenInventory();
            // Picking up the worn helmet and putting it on the other helmet swaps them, so the new
            // piece ends in the slot and the old one goes to a visible row.
            Click(Gui.m_playerGrid, 0, Slots.Row);
            Click(Gui.m_playerGrid, 1, 0);
            Host.Host.Step(3);
            Assert.True(Me.IsItemEquiped(better));
            Assert.False(Me.IsItemEquiped(old));
            Assert.Equal(new Vector2i(0, Slots.Row), better.m_gridPos);
            Assert.True(old.m_gridPos.y < Slots.Row);
        }

        [Fact]
        public void WrongKindOnSlotCell_IsRefused_AndAddItemThereIsRedirected()
        {
            var sword = Put(Item("검", ItemType.OneHandedWeapon), 2, 0);
            OpenInventory();
            Click(Gui.m_playerGrid, 2, 0);
            // Column 1 of the slot row does not take a one-handed weapon, so the sword stays at
            // (2,0) unequipped.
            Click(Gui.m_playerGrid, 1, Slots.Row);
            Host.Host.Step(2);
            Assert.Equal(new Vector2i(2, 0), sword.m_gridPos);
            Assert.False(Me.IsItemEquiped(sword));
            // Clears the held item so later clicks start empty.
            Gui.SetupDragItem(null, null, 1);

            var stone = Item("돌");
            // AddItem aimed at a slot cell still succeeds, but the stone lands in a visible row.
            Assert.True(Bag.AddItem(stone, new Vector2i(4, Slots.Row)));
            Assert.True(stone.m_gridPos.y < Slots.Row);
        }

        [Fact]
        public void Fullness_CountsOnlyVisibleCells()
        {
            var helmet = Put(Item("투구", ItemType.Helmet), 0, 0);
            Me.EquipItem(helmet, false);
            Host.Host.Step(2);
            for (int i = 0; i < 8; i++) Bag.AddItem(Item("돌" + i));
            // The worn helmet is not counted: 8 stones in 8 × 4 = 32 visible cells gives 8 / 32 =
            // 25 %.
            Assert.Equal(25f, Bag.SlotsUsedPercentage(), 3);

            // Together with the first 8, these 24 stones fill all 32 visible cells.
            for (int i = 8; i < 32; i++) Bag.AddItem(Item("돌" + i));
            // The slot row still has empty cells, but they hold no loot.
            Assert.False(Bag.CanAddItem(Item("나무"), 1));
        }

        [Fact]
        public void Save_WritesSlotItemsIntoVisibleCells_AndPutsThemBack()
        {
            var helmet = Put(Item("투구", ItemType.Helmet), 0, 0);
            Me.EquipItem(helmet, false);
            Host.Host.Step(2);
            Assert.Equal(Slots.Row, helmet.m_gridPos.y);

            var pkg = new ZPackage();
            Me.Save(pkg);
            // Every saved cell lies above the slot row.
            Assert.All(SavedCells(new ZPackage(pkg.GetArray())), c => Assert.True(c.y < Slots.Row));
            // After saving, the helmet is back in its slot cell.
            Assert.Equal(new Vector2i(0, Slots.Row), helmet.m_gridPos);
        }

        // The item cells in a player save, read in the order the player writes them.
        private static List<Vector2i> SavedCells(ZPackage pkg)
        {
            pkg.ReadSingle(); pkg.ReadString();
            for (int i = pkg.ReadInt(); i > 0; i--) { pkg.ReadString(); pkg.ReadString(); }
            for (int i = pkg.ReadInt(); i > 0; i--) { pkg.ReadString(); pkg.ReadSingle(); }
            pkg.ReadString(); pkg.ReadString();
            var cells = new List<Vector2i>();
            for (int i = pkg.ReadInt(); i > 0; i--)
            {
                pkg.ReadString(); pkg.ReadInt(); pkg.ReadInt(); pkg.ReadInt(); pkg.ReadInt(); pkg.ReadSingle();
                cells.Add(new Vector2i(pkg.ReadInt(), pkg.ReadInt()));
                pkg.ReadBool();
            }
            return cells;
        }

        [Fact]
        public void Panel_MovesSlotCellsBesideTheGrid_LabelsThem_TintsUnfitCells()
        {
            var sword = Put(Item("검", ItemType.OneHandedWeapon), 0, 0);
            OpenInventory();
            var grid = Gui.m_playerGrid;
            // The first element of the slot row is at index Row × width.
            var helmetCell = grid.m_elements[Slots.Row * grid.m_width];
            // Slot cells are moved under a parent named LanremexEquipSlotRoot and placed relative
            // to Panel.Base.
            Assert.Equal("LanremexEquipSlotRoot", helmetCell.transform.parent.name);
            Assert.Equal(Panel.Base + new Vector2(60.5f, -27f), ((RectTransform)helmetCell.transform).anchoredPosition);
            Assert.Equal("투구", helmetCell.transform.Find("binding").GetComponent<TMPro.TMP_Text>().text);
            // Column 6 of the slot row is hidden.
            Assert.False(grid.m_elements[Slots.Row * grid.m_width + 6].gameObject.activeSelf);
            Assert.NotNull(Gui.m_player.Find("LanremexEquipBkg"));

            Click(grid, 0, 0);
            Host.Host.Step(1);
            // While a sword is held, the helmet cell is tinted red at half alpha because the sword
            // does not fit there.
            Assert.Equal(new Color(0.80f, 0.20f, 0.20f, 0.50f), helmetCell.m_button.colors.normalColor);
            Gui.SetupDragItem(null, null, 1);
        }

        [Fact]
        public void Gamepad_MovesFromLastRowIntoSlotsAndAcross()
        {
            OpenInventory();
            var grid = Gui.m_playerGrid;
            ZInput.GamepadActive = true;
            try
            {
                grid.m_selected = new Vector2i(2, Slots.Row - 1);
                Press("JoyDPadDown");
                // Down from any column of the last visible row lands on the first slot cell, (0,
                // Row).
                Assert.Equal(new Vector2i(0, Slots.Row), grid.m_selected);
                Press("JoyDPadRight");
                // Right from column 0 of the slot row goes straight to column 3.
                Assert.Equal(new Vector2i(3, Slots.Row), grid.m_selected);
                Press("JoyDPadDown");
                Assert.Equal(new Vector2i(4, Slots.Row), grid.m_selected);
                Press("JoyDPadUp");
                Press("JoyDPadUp");
                // Two presses of up lead from (4, Row) back to (0, Row - 1).
                Assert.Equal(new Vector2i(0, Slots.Row - 1), grid.m_selected);
            }
            finally { ZInput.GamepadActive = false; }
        }

        private static void Press(string button)
        {
            // The press and the release each get their own frame, so the button is seen down once
            // and then up.
            ZInput.SetButton(button, true);
            Host.Host.Step(1);
            ZInput.SetButton(button, false);
            Host.Host.Step(1);
        }
    }
}
