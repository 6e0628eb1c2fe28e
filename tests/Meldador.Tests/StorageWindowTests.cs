/*
 * Checks the combined chest window against a small live base: a workbench at (500, 0, 500) with
 * chests in a row beside it, built by Base and taken down by its Dispose. Cases open the window
 * with the inventory key, then read the virtual inventory the window shows. They click its grid
 * and bar buttons and compare the bag's and chests' contents. Sorter cases call Sorter.Run on bare
 * inventories, with no world at all. The ownership cases register a fake peer and hand it the far
 * chest's ZDO, recording the routed calls meant for it, so a take has to wait until that chest is
 * handed back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meldador.Storage;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Meldador.Tests.World;

namespace Meldador.Tests
{
    /// <summary>The combined chest window (STO-1..12) and the rules under it: the sorter and the chest ownership wait.</summary>
    [Collection("Host")]
    public class StorageWindowTests : IDisposable
    {
        /// <summary>
        /// The base site for every case; chests start 2 m east of it, and leaving the base means
        /// moving 200 m away.
        /// </summary>
        private static readonly Vector3 BasePos = new Vector3(500f, 0f, 500f);
        /// <summary>
        /// Uid of the fake peer that holds the far chest in the ownership cases.
        /// </summary>
        private const long OtherPeer = 77L;

        /// <summary>The item kind of that prefab name (registered in ObjectDB, so chests keep it in their ZDO).</summary>
        private static ItemDrop Prefab(string name, int maxStack = 50)
        {
            // An existing prefab of that name is reused; only a new one is added to the object
            // database and to _prefabs for Dispose.
            var go = ObjectDB.instance.GetItemPrefab(name);
            if (go == null)
            {
                go = new GameObject(name);
                go.AddComponent<ItemDrop>().m_itemData = Item("$item_" + name.ToLowerInvariant(), maxStack: maxStack);
                ObjectDB.instance.m_items.Add(go);
                _prefabs.Add(go);
            }
            var drop = go.GetComponent<ItemDrop>();
            // Set on every call, so a reused prefab points back at itself as well.
            drop.m_itemData.m_dropPrefab = go;
            return drop;
        }

        /// <summary>
        /// Static, so it is shared across instances, and each Dispose empties it.
        /// </summary>
        private static readonly List<GameObject> _prefabs = new List<GameObject>();

        /// <summary>The item kinds a test made leave the object database again.</summary>
        public void Dispose()
        {
            foreach (var go in _prefabs) { ObjectDB.instance.m_items.Remove(go); UnityEngine.Object.Destroy(go); }
            _prefabs.Clear();
            // One frame passes, so the destroyed prefabs are gone before the next case.
            Host.Host.Step(1);
        }

        private static ItemDrop.ItemData Stack(string name, int n)
        {
            var it = Prefab(name).m_itemData.Clone();
            it.m_stack = n;
            return it;
        }

        /// <summary>
        /// Sums the stacks of that kind over all slots, so 30 and 25 in two slots count as 55.
        /// </summary>
        private static int Count(Inventory inv, string name) =>
            inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_" + name.ToLowerInvariant()).Sum(i => i.m_stack);

        /// <summary>A workbench with chests beside it (each filled cell by cell), the player standing at it.</summary>
        private sealed class Base : IDisposable
        {
            /// <summary>
            /// Every piece the base built, destroyed in Dispose.
            /// </summary>
            private readonly List<GameObject> _made = new List<GameObject>();
            /// <summary>
            /// Read when the base is made, before the player is moved into it.
            /// </summary>
            private readonly Vector3 _was = Me.transform.position;
            public readonly List<Container> Chests = new List<Container>();

            public Base(params ItemDrop.ItemData[][] chests)
            {
                // The window is closed and the bag emptied before anything is built.
                Gui.Hide();
                ClearBag();
                var bench = Built("piece_workbench", BasePos);
                bench.gameObject.AddComponent<CraftingStation>().m_name = "$piece_workbench";
                for (int i = 0; i < chests.Length; i++)
                {
                    // Chest i stands 2 + 2i m east of the bench: at 2 m, 4 m and so on.
                    var c = Built("piece_chest_wood", BasePos + new Vector3(2f + 2f * i, 0f, 0f)).gameObject.AddComponent<Container>();
                    Inventory inv = c.GetInventory();
                    // A large chest for long lists.
                    if (chests[i].Length > inv.GetWidth() * inv.GetHeight()) inv.m_width = inv.m_height = 8;
                    // Filled row-major: with width 8, item 9 goes to (1, 1).
                    for (int k = 0; k < chests[i].Length; k++)
                        inv.AddItem(chests[i][k], new Vector2i(k % inv.GetWidth(), k / inv.GetWidth()));
                    Chests.Add(c);
                }
                // The player stands 1 m north-east of the bench, inside the base.
                Me.transform.position = BasePos + new Vector3(1f, 0f, 1f);
                Host.Host.Step(2);
            }

            public Piece Built(string name, Vector3 pos)
            {
                var go = new GameObject(name);
                _made.Add(go);
                go.transform.position = pos;
                go.AddComponent<ZNetView>();
                var piece = go.AddComponent<Piece>();
                piece.SetCreator(Me.GetPlayerID());
                return piece;
            }

            public void Dispose()
            {
                // The window closes, with two frames passing, while its chests still exist; the
                // player goes back and the bag is emptied last.
                Gui.Hide();
                Host.Host.Step(2);
                foreach (var go in _made) UnityEngine.Object.Destroy(go);
                Me.transform.position = _was;
                Host.Host.Step(2);
                ClearBag();
            }
        }

        private static void Press(string button)
        {
            // Held for one frame, released, then two more frames for the game to act on it.
            ZInput.SetButton(button, true);
            Host.Host.Step(1);
            ZInput.SetButton(button, false);
            Host.Host.Step(2);
        }

        /// <summary>The inventory key, then time for the panel to slide into place.</summary>
        private static void Tab()
        {
            Press("Inventory");
            Host.Host.Wait(0.5f);
        }

        private static void BarButton(string name)
        {
            // Bar buttons are children of the container panel, found by name; two frames let the
            // click take effect.
            Gui.m_container.Find(name).GetComponent<Button>().onClick.Invoke();
            Host.Host.Step(2);
        }

        /// <summary>
        /// Includes inactive children, so a hidden label is read too.
        /// </summary>
        private static string Label(string name) => Gui.m_container.Find(name).GetComponentInChildren<TMPro.TMP_Text>(true).text;

        /// <summary>The cell of the combined grid that shows the item.</summary>
        private static Vector2i Cell(string name) =>
            Plugin.Window.Virtual.GetAllItems().Single(i => i.m_shared.m_name == "$item_" + name.ToLowerInvariant()).m_gridPos;

        private static void WithKey(KeyCode key, Action act)
        {
            // The key is held only while act runs; finally releases it and gives one frame for the
            // release.
            Input.SetKey(key, true);
            try { act(); }
            finally { Input.SetKey(key, false); Host.Host.Step(1); }
        }

        private static void Send(EventType type, Vector2 at = default, char ch = '\0')
        {
            Event.current = new Event { type = type, mousePosition = at, character = ch };
            Host.Host.Step(1);
            // The repaint replaces the event so it is not handled again; no frame is stepped for
            // it.
            Event.current = new Event { type = EventType.Repaint };
        }

        // ---- STO-1 ----

        [Fact]
        public void Tab_InABase_ShowsEveryChestsItemsTotalled()
        {
            // 30 and 25 wood in two chests, plus 5 stone in the first.
            using (new Base(new[] { Stack("Wood", 30), Stack("Stone", 5) }, new[] { Stack("Wood", 25) }))
            {
                Tab();
                Assert.True(Plugin.Window.IsOpen);
                Assert.Equal("기지 상자 2개", Gui.m_containerName.text);
                Assert.Equal(55, Count(Plugin.Window.Virtual, "Wood"));
                Assert.Equal(5, Count(Plugin.Window.Virtual, "Stone"));
            }
        }

        [Theory]
        [InlineData("max")]
        [InlineData("ward")]
        [InlineData("tombstone")]
        [InlineData("vehicle")]
        public void ChestsLeftOut_ByMaxContainersWardsTombstonesAndVehicles(string why)
        {
            using (var b = new Base(new[] { Stack("Wood", 30) }, new[] { Stack("Wood", 25) }))
            {
                Container far = b.Chests[1];
                int max = Plugin.MaxContainers.Value;
                try
                {
                    // Each reason leaves out the far chest (the second), so only the first chest's
                    // 30 wood shows; with a maximum of 1, only one chest is taken.
                    if (why == "max") Plugin.MaxContainers.Value = 1;
                    if (why == "tombstone") far.gameObject.AddComponent<TombStone>();
                    if (why == "vehicle") far.m_wagon = far.gameObject.AddComponent<Vagon>();
                    if (why == "ward")
                    {
                        // A ward on the far chest, made by another player (creator 4242), whose
                        // 0.5 m radius reaches only that chest, 2 m from the other.
                        var ward = b.Built("guard_stone", far.transform.position);
                        ward.SetCreator(4242L);
                        ward.gameObject.AddComponent<PrivateArea>().m_radius = 0.5f;
                    }
                    Tab();
                    Assert.Equal("기지 상자 1개", Gui.m_containerName.text);
                    Assert.Equal(30, Count(Plugin.Window.Virtual, "Wood"));
                }
                finally { Plugin.MaxContainers.Value = max; }
            }
        }

        // ---- STO-2 ----

        [Theory]
        [InlineData("tab")]
        [InlineData("leave")]
        [InlineData("death")]
        [InlineData("teleport")]
        public void Window_ClosesOnHide_LeavingTheBase_DeathAndTeleport(string how)
        {
            using (new Base(new[] { Stack("Wood", 30) }))
            {
                Tab();
                Assert.True(Plugin.Window.IsOpen);
                float health = Me.m_health;
                try
                {
                    // Pressing the key again hides the inventory; leaving moves 200 m away; death
                    // sets health to 0; teleport goes 5 m north.
                    if (how == "tab") Tab();
                    if (how == "leave") { Me.transform.position = BasePos + new Vector3(200f, 0f, 0f); Host.Host.Step(2); }
                    if (how == "death") { Me.m_health = 0f; Host.Host.Step(2); }
                    if (how == "teleport") { Me.TeleportTo(BasePos + new Vector3(0f, 0f, 5f), Quaternion.identity, false); Host.Host.Step(2); }
                    Assert.False(Plugin.Window.IsOpen);
                    Assert.False(InventoryGui.IsVisible());
                }
                finally
                {
                    Me.m_health = health;
                    // After a teleport, over two seconds pass before the base is taken down.
                    if (how == "teleport") Host.Host.Wait(2.1f);
                }
            }
        }

        // ---- STO-3 ----

        [Fact]
        public void WheelAndScrollbar_ScrollTheGridByRows()
        {
            string First() => Plugin.Window.Virtual.GetAllItems().Single(i => i.m_gridPos.x == 0 && i.m_gridPos.y == 0).m_shared.m_name;
            // 72 kinds of one item each, 36 per chest, so each chest is enlarged to 8 by 8.
            var many = Enumerable.Range(0, 72).Select(i => Stack("Kind" + i.ToString("00"), 1)).ToArray();
            using (new Base(many.Take(36).ToArray(), many.Skip(36).ToArray()))
            {
                Tab();
                // Nine rows, six in view: the window opens on the first row.
                Assert.Equal(48, Plugin.Window.Virtual.GetAllItems().Count);
                Assert.Equal("$item_kind00", First());
                StorageWindow.ScreenRect(Gui.m_container, out Rect panel);
                Vector3 mouse = Input.mousePosition;
                // The mouse is over the panel's centre so the wheel scrolls the grid; it is put
                // back at the end.
                Input.mousePosition = new Vector3(panel.x + panel.width / 2f, panel.y + panel.height / 2f, 0f);
                Input.SetScroll(new Vector2(0f, -1f));
                Host.Host.Step(3);
                // One row down: the grid now starts with the ninth kind.
                Assert.Equal(48, Plugin.Window.Virtual.GetAllItems().Count);
                // kind08 is index 8, so exactly one row of 8 was skipped.
                Assert.Equal("$item_kind08", First());
                Input.SetScroll(new Vector2(0f, 1f));
                Host.Host.Step(3);
                Assert.Equal("$item_kind00", First());
                // The bar dragged to its bottom end shows the last six rows.
                Gui.m_containerGrid.m_scrollbar.value = 0f;
                Host.Host.Step(2);
                // Rows 3 to 8 are in view, so the first cell holds kind 3 × 8 = 24.
                Assert.Equal("$item_kind24", First());
                Input.mousePosition = mouse;
            }
        }

        // ---- STO-4 ----

        [Fact]
        public void SearchField_FiltersTheGrid_AndHoldsBackTheGamesKeys()
        {
            using (new Base(new[] { Stack("Wood", 30), Stack("Stone", 5) }))
            {
                Tab();
                StorageWindow.ScreenRect(Gui.m_container, out Rect panel);
                // The field sits right of the panel's top-right corner.
                Send(EventType.MouseDown, new Vector2(panel.xMax + 20f, Screen.height - panel.yMax + 20f));
                Assert.True(StorageWindow.SearchFocused);
                foreach (char c in "sto") Send(EventType.KeyDown, ch: c);
                Host.Host.Step(2);
                // Only stone matches "sto".
                Assert.Equal(new[] { "$item_stone" }, Plugin.Window.Virtual.GetAllItems().Select(i => i.m_shared.m_name).ToArray());
                // Tab is the game's inventory key: while typing it does not close the window.
                Press("Inventory");
                // The inventory stays open while the field has focus.
                Assert.True(InventoryGui.IsVisible());
                Send(EventType.KeyDown);
                // A click far outside the field takes the focus away.
                Send(EventType.MouseDown, new Vector2(panel.xMax + 2000f, 0f));
                Assert.False(StorageWindow.SearchFocused);
            }
        }

        // ---- STO-5 ----

        [Theory]
        [InlineData("click", 50)]
        [InlineData("split", 25)]
        [InlineData("move", 50)]
        [InlineData("ctrl-right", 25)]
        [InlineData("right", 0)]
        public void Take_ByClickSplitMoveClickRightClickAndCtrlRightClick(string how, int wood)
        {
            // The club kind is made a one-handed weapon before the base fills its chest, so it can
            // be equipped.
            var club = Prefab("Club", 1).m_itemData;
            club.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            using (var b = new Base(new[] { Stack("Wood", 30), Stack("Club", 1) }, new[] { Stack("Wood", 25) }))
            {
                Tab();
                var grid = Gui.m_containerGrid;
                // Cell's Single requires exactly one cell of that kind; the right-click case aims
                // at the club instead of the wood.
                Vector2i cell = Cell(how == "right" ? "Club" : "Wood");
                var button = grid.m_elements[cell.y * grid.m_width + cell.x].m_button;
                if (how == "click") Click(grid, cell.x, cell.y);
                if (how == "split") WithKey(KeyCode.LeftShift, () => Click(grid, cell.x, cell.y));
                // Click and split drop what was taken onto bag cell (4, 2).
                if (how == "click" || how == "split") Click(Gui.m_playerGrid, 4, 2);
                if (how == "move") WithKey(KeyCode.LeftControl, () => Click(grid, cell.x, cell.y));
                if (how == "ctrl-right") WithKey(KeyCode.LeftControl, () => grid.OnRightDown(button));
                if (how == "right") grid.OnRightDown(button);
                Host.Host.Step(2);
                // Of 55 wood, click and move take 50, split and Ctrl+right-click take 25, and a
                // plain right-click on the club takes none; the chests and the window keep 55
                // minus that.
                Assert.Equal(wood, Count(Bag, "Wood"));
                Assert.Equal(55 - wood, b.Chests.Sum(c => Count(c.GetInventory(), "Wood")));
                Assert.Equal(55 - wood, Count(Plugin.Window.Virtual, "Wood"));
                if (how == "click" || how == "split") Assert.Equal(wood, Bag.GetItemAt(4, 2).m_stack);
                // The right-clicked club is equipped from the bag.
                if (how == "right") Assert.True(Me.IsItemEquiped(Bag.GetAllItems().Single(i => i.m_shared.m_name == "$item_club")));
            }
        }

        // ---- STO-6 ----

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Deposit_ByDragOrMoveClick_GoesToTheChestThatHoldsTheItem(bool moveClick)
        {
            using (var b = new Base(new[] { Stack("Wood", 30) }, new[] { Stack("Wood", 5), Stack("Stone", 45) }))
            {
                // 10 stone in the bag; the near chest holds only wood, the far one 5 wood and 45
                // stone.
                Put(Stack("Stone", 10), 2, 1);
                Tab();
                if (moveClick) WithKey(KeyCode.LeftControl, () => Click(Gui.m_playerGrid, 2, 1));
                else
                {
                    Click(Gui.m_playerGrid, 2, 1);
                    // Dragged onto container cell (7, 5).
                    Click(Gui.m_containerGrid, 7, 5);
                }
                Host.Host.Step(2);
                // The nearer chest has free slots, but the stone goes to the one holding stone (topped up, then a new slot).
                Assert.Equal(0, Count(Bag, "Stone"));
                Assert.Equal(0, Count(b.Chests[0].GetInventory(), "Stone"));
                // 45 + 10 = 55 in the far chest: the 45 stack is topped up to 50 and the other 5
                // go into a new slot.
                Assert.Equal(55, Count(b.Chests[1].GetInventory(), "Stone"));
            }
        }

        // ---- STO-7 ----

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RefillAndTakeAll_TopUpPartialStacks_AndFetchThePiecesMaterials(bool takeAll)
        {
            using (var b = new Base(new[] { Stack("Wood", 30) }, new[] { Stack("Wood", 25), Stack("Stone", 9) }))
            {
                // A floor piece needing 3 stone, placed deep below the base and put in a piece
                // table that the equipped hammer builds from.
                var floor = b.Built("stone_floor", new Vector3(0f, -1000f, 0f));
                floor.m_resources = new[] { new Piece.Requirement { m_resItem = Prefab("Stone"), m_amount = 3 } };
                var table = floor.gameObject.AddComponent<PieceTable>();
                table.m_pieces.Add(floor.gameObject);
                var hammer = Item("망치", ItemDrop.ItemData.ItemType.Tool);
                hammer.m_shared.m_buildPieces = table;
                Put(hammer, 0, 0);
                Me.EquipItem(hammer, false);
                Put(Stack("Wood", 10), 3, 1);
                Tab();
                Assert.Equal("보충", Label("Meldador_Take"));
                // The window hides the game's take-all button; the game's take-all action is taken over.
                if (takeAll) Gui.OnTakeAll();
                else BarButton("Meldador_Take");
                Host.Host.Step(2);
                // The bag's 10 wood at (3, 1) is topped up to the stack limit of 50 from the
                // chests' 55, taking 40.
                Assert.Equal(50, Count(Bag, "Wood"));
                Assert.Equal(50, Bag.GetItemAt(3, 1).m_stack);
                // The hammer's piece needs 3 stone, taken from the far chest's 9, which leaves 6.
                Assert.Equal(3, Count(Bag, "Stone"));
                Assert.Equal(6, Count(b.Chests[1].GetInventory(), "Stone"));
            }
        }

        // ---- STO-8 ----

        [Fact]
        public void DepositAll_SkipsEquippedHotbarAndLockedItems_AndTakeBackUndoesIt()
        {
            using (var b = new Base(new[] { Stack("Wood", 30), Stack("Stone", 5) }))
            {
                // Wood in row 0, stone in row 1, resin in a slot that gets locked, and the club
                // equipped.
                Put(Stack("Wood", 10), 0, 0);
                Put(Stack("Stone", 7), 1, 1);
                Put(Stack("Resin", 4), 2, 1);
                var club = Put(Item("몽둥이", ItemDrop.ItemData.ItemType.OneHandedWeapon), 3, 1);
                Me.EquipItem(club, false);
                SlotLocks.Toggle(2, 1);
                try
                {
                    Tab();
                    Assert.Equal("전부 넣기", Label("Meldador_Deposit"));
                    BarButton("Meldador_Deposit");
                    Assert.Equal(0, Count(Bag, "Stone"));
                    // Only the 7 stone leave, making 5 + 7 = 12 in the chest; the row-0 wood, the
                    // locked resin and the equipped club stay.
                    Assert.Equal(12, Count(b.Chests[0].GetInventory(), "Stone"));
                    Assert.Equal(10, Count(Bag, "Wood"));
                    Assert.Equal(4, Count(Bag, "Resin"));
                    Assert.True(Bag.ContainsItem(club));
                    // The same button's label changes, and the next press takes the deposit back.
                    Assert.Equal("다시 꺼내기", Label("Meldador_Deposit"));

                    BarButton("Meldador_Deposit");
                    // The 7 stone come back to their old slot (1, 1), and the chest is back to 5.
                    Assert.Equal(7, Bag.GetItemAt(1, 1).m_stack);
                    Assert.Equal(5, Count(b.Chests[0].GetInventory(), "Stone"));
                    Assert.Equal("전부 넣기", Label("Meldador_Deposit"));
                }
                finally { SlotLocks.Toggle(2, 1); }
            }
        }

        // ---- STO-9 ----

        [Fact]
        public void StackAll_DepositsOnlyIntoChestsAlreadyHoldingTheItem()
        {
            using (var b = new Base(new[] { Stack("Wood", 30) }, new[] { Stack("Stone", 5) }))
            {
                // 3 stone in row 0, 10 in row 1 and 4 resin; only the far chest holds stone.
                Put(Stack("Stone", 3), 0, 0);
                Put(Stack("Stone", 10), 1, 1);
                Put(Stack("Resin", 4), 2, 1);
                Tab();
                // The window hides the game's stack-all button; the game's stack-all action is taken over.
                Gui.OnStackAll();
                Host.Host.Step(2);
                // 5 + 10 = 15 stone in the far chest; the row-0 stone and the resin, which no
                // chest holds, stay in the bag.
                Assert.Equal(15, Count(b.Chests[1].GetInventory(), "Stone"));
                Assert.Equal(3, Count(Bag, "Stone"));
                Assert.Equal(4, Count(Bag, "Resin"));
                Assert.Equal(0, Count(b.Chests[0].GetInventory(), "Stone") + Count(b.Chests[0].GetInventory(), "Resin"));
            }
        }

        // ---- STO-10 ----

        [Fact]
        public void SortButton_MergesStacks_AndGivesEachKindItsChest()
        {
            // 30 wood and 3 stone in the near chest, 15 wood and 4 stone in the far one.
            using (var b = new Base(new[] { Stack("Wood", 20), Stack("Stone", 3), Stack("Wood", 10) },
                                    new[] { Stack("Stone", 4), Stack("Wood", 15) }))
            {
                Tab();
                Assert.Equal("상자 정리", Label("Meldador_Sort"));
                BarButton("Meldador_Sort");
                var near = b.Chests[0].GetInventory().GetAllItems();
                var far = b.Chests[1].GetInventory().GetAllItems();
                // All 45 wood merge into one stack in the near chest, and the 7 stone go into the
                // far one.
                Assert.Equal(new[] { "$item_wood:45" }, near.Select(i => i.m_shared.m_name + ":" + i.m_stack).ToArray());
                Assert.Equal(new[] { "$item_stone:7" }, far.Select(i => i.m_shared.m_name + ":" + i.m_stack).ToArray());
                // The merged wood starts at the top-left cell.
                Assert.Equal(new Vector2i(0, 0), near[0].m_gridPos);
            }
        }

        // ---- the sorter's rules ----

        private static Inventory Chest(int w, int h, params ItemDrop.ItemData[] items)
        {
            // A bare inventory tied to no chest, filled row-major.
            var inv = new Inventory("chest", null, w, h);
            for (int k = 0; k < items.Length; k++) inv.AddItem(items[k], new Vector2i(k % w, k / w));
            return inv;
        }

        /// <summary>
        /// Lists items by row, then by column, each as its name without the first six characters
        /// plus its stack.
        /// </summary>
        private static string Contents(Inventory inv) =>
            string.Join(" ", inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => i.m_shared.m_name.Substring(6) + i.m_stack));

        [Fact]
        public void Sorter_HomesEachChestsLargestKind_AndGivesTheOverflowToTheChestHoldingMoreOfIt()
        {
            // Wood (120) needs 3 slots: a is its home (2 slots); the third goes to c, which holds more wood than d.
            var a = Chest(2, 1, Stack("Wood", 50), Stack("Stone", 2));
            var c = Chest(2, 1, Stack("Stone", 3), Stack("Wood", 50));
            var d = Chest(3, 1, Stack("Wood", 20), Stack("Resin", 1));
            // The bag has room for two stacks.
            var r = Sorter.Run(new List<Inventory> { a, c, d }, new Inventory("bag", null, 2, 1));
            Assert.Equal("wood50 wood20", Contents(a));
            // c ends with 2 + 3 = 5 stone and one 50 wood, in either order.
            Assert.Equal(new[] { "stone5", "wood50" }, Contents(c).Split(' ').OrderBy(x => x).ToArray());
            Assert.Equal("resin1", Contents(d));
            Assert.False(r.Partial);
            // Three kinds: wood, stone and resin.
            Assert.Equal(3, r.Types);
        }

        [Fact]
        public void Sorter_FullChests_ParkInTheBag_ToUnblock_AndBringEverythingBack()
        {
            // Each chest is full of the other's kind: nothing can move until a stack is parked in the bag.
            var a = Chest(2, 1, Stack("Wood", 50), Stack("Stone", 50));
            var c = Chest(2, 1, Stack("Stone", 50), Stack("Wood", 50));
            a.GetAllItems()[0].m_stack = 40; // wood is largest in c, stone in a
            var bag = new Inventory("bag", null, 2, 2);
            // A 2 by 2 bag to park stacks in.
            var r = Sorter.Run(new List<Inventory> { a, c }, bag);
            // a ends with both stone stacks and c with both wood stacks, a swap that needed a
            // stack parked in the bag.
            Assert.Equal("stone50 stone50", Contents(a));
            Assert.Equal("wood50 wood40", Contents(c));
            Assert.Empty(bag.GetAllItems());
            // Everything parked has come back: the bag is empty and nothing stays with the player.
            Assert.Equal(0, r.LeftInPlayer);
            Assert.False(r.Partial);
        }

        [Fact]
        public void Sorter_NoRoomToUnblock_LeavesTheRestAndSaysPartial()
        {
            var a = Chest(2, 1, Stack("Wood", 40), Stack("Stone", 50));
            var c = Chest(2, 1, Stack("Stone", 50), Stack("Wood", 50));
            // A 0 by 0 bag leaves nowhere to park.
            var r = Sorter.Run(new List<Inventory> { a, c }, new Inventory("bag", null, 0, 0));
            Assert.True(r.Partial);
            // Nothing is lost: 40 + 50 + 50 + 50 = 190 pieces are still in the two chests.
            Assert.Equal(190, a.GetAllItems().Concat(c.GetAllItems()).Sum(i => i.m_stack));
        }

        // ---- STO-11 and the ownership wait ----

        /// <summary>Two chests with wood; the far one's ZDO is held by another player, whose calls are recorded.</summary>
        private static void WithFarChestHeldElsewhere(Action<Base, List<string>> act)
        {
            var net = ZNet.instance;
            var peer = new ZNetPeer { m_uid = OtherPeer, m_playerName = "다른 사람" };
            net.m_peers.Add(peer);
            var rpc = ZRoutedRpc.instance;
            var old = rpc.m_remote;
            var sent = new List<string>();
            // Routed calls are recorded as "target method" instead of being sent.
            rpc.m_remote = (to, method, args) => sent.Add(to + " " + method);
            try
            {
                // The online list is rebuilt every 2 s.
                Host.Host.Wait(2.1f);
                using (var b = new Base(new[] { Stack("Wood", 20) }, new[] { Stack("Wood", 30) }))
                {
                    ZDO far = b.Chests[1].m_nview.GetZDO();
                    try
                    {
                        Tab();
                        // The far chest is handed to the peer only after the window is open.
                        far.SetOwner(OtherPeer);
                        act(b, sent);
                    }
                    finally { far.SetOwner(ZDOMan.GetSessionID()); }
                }
            }
            finally
            {
                // The hook and the peer are put back even when the case fails.
                rpc.m_remote = old;
                net.m_peers.Remove(peer);
            }
        }

        private static void MoveClickWood()
        {
            // Ctrl+click moves the combined wood cell to the bag.
            Vector2i cell = Cell("Wood");
            WithKey(KeyCode.LeftControl, () => Click(Gui.m_containerGrid, cell.x, cell.y));
        }

        /// <summary>The holder hands the chest over and says yes.</summary>
        private static void Answer(Container c, bool granted)
        {
            // On a grant, the chest's ZDO comes back to this session before the answer; a refusal
            // leaves it with the peer.
            if (granted) c.m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
            c.m_nview.InvokeRPC(ZDOMan.GetSessionID(), "RPC_OpenResponse", granted);
        }

        [Fact]
        public void TakingFromAChestHeldByAnother_WaitsForItToBeHandedOver()
        {
            WithFarChestHeldElsewhere((b, sent) =>
            {
                MoveClickWood();
                Host.Host.Wait(0.5f);
                // The holder has been asked to open the far chest, and no wood has moved yet, not
                // even the near chest's 20.
                Assert.Contains(OtherPeer + " RPC_RequestOpen", sent);
                Assert.Equal(0, Count(Bag, "Wood"));
                Answer(b.Chests[1], true);
                Host.Host.Step(2);
                // After the grant, 20 + 30 = 50 wood are in the bag and the far chest is empty.
                Assert.Equal(50, Count(Bag, "Wood"));
                Assert.Equal(0, Count(b.Chests[1].GetInventory(), "Wood"));
            });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ARefusedOrSilentChest_IsSkipped_OnRefusalAtOnce_OtherwiseAfterOnePointFiveSeconds(bool refused)
        {
            WithFarChestHeldElsewhere((b, sent) =>
            {
                MoveClickWood();
                if (refused) Answer(b.Chests[1], false);
                else
                {
                    // The holder stays silent for 1.4 s, and still nothing is taken.
                    Host.Host.Wait(1.4f);
                    Assert.Equal(0, Count(Bag, "Wood"));
                }
                // 1.4 + 0.15 = 1.55 s passes the 1.5 s limit; after a refusal, the 0.15 s alone is
                // enough.
                Host.Host.Wait(0.15f);
                // Only the near chest's 20 wood were taken, and the far chest keeps its 30.
                Assert.Equal(20, Count(Bag, "Wood"));
                Assert.Equal(30, Count(b.Chests[1].GetInventory(), "Wood"));
            });
        }

        // ---- STO-12 ----

        [Fact]
        public void Panel_SlidesInFromTheLeft_ToTheRestPositionKeptInPlayerPrefs()
        {
            // Holds the panel's rest position; finally puts the old value back.
            const string key = "Meldador.ChestPanelRest";
            string before = PlayerPrefs.GetString(key, "");
            var corners = new Vector3[4];
            try
            {
                using (new Base(new[] { Stack("Wood", 30) }))
                {
                    Tab();
                    Gui.m_container.GetWorldCorners(corners);
                    // The panel's top-left corner, since GetWorldCorners gives bottom-left,
                    // top-left, top-right and bottom-right.
                    Vector3 rest = corners[1];
                    // Kept per screen size and UI scale, as fractions of the screen.
                    string saved = PlayerPrefs.GetString(key, "");
                    string[] f = saved.Split(',');
                    // The first field is the screen width x height with @ and the UI scale of 1,
                    // followed by x and y as fractions of the screen.
                    Assert.Equal(Screen.width + "x" + Screen.height + "@1", f[0]);
                    Assert.Equal(rest.x, float.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture) * Screen.width, 2);
                    Assert.Equal(rest.y, float.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture) * Screen.height, 2);

                    // This closes the window, and the key held for one frame reopens it.
                    Tab();
                    ZInput.SetButton("Inventory", true);
                    Host.Host.Step(1);
                    ZInput.SetButton("Inventory", false);
                    Gui.m_container.GetWorldCorners(corners);
                    // Right after opening, even the top-right corner is left of the screen.
                    Assert.True(corners[2].x < 0f, "the panel starts off the screen's left edge");
                    Host.Host.Wait(0.5f);
                    Gui.m_container.GetWorldCorners(corners);
                    // After half a second the panel rests where it did before, and the saved value
                    // is unchanged.
                    Assert.Equal(rest, corners[1]);
                    Assert.Equal(saved, PlayerPrefs.GetString(key, ""));
                }
            }
            finally { PlayerPrefs.SetString(key, before); }
        }
    }
}
