/*
 * Drives the game in a stepped host to check each convenience setting end to end: build drag,
 * click guards, bench range and bases, crafting from chests, ship speed, grid snapping, inventory
 * clicks, food, map and performance. Each test builds its scene with small factories such as
 * HammerWithFloor, Bench and Chest, presses inputs through ZInput or Input, advances frames with
 * Host.Host.Step or seconds with Host.Host.Wait, and then asserts on game state. All tests share
 * one live scene and the static PlayerModule settings. That is why every test flips a setting only
 * inside try and restores it in finally, together with the bag, position and objects it made.
 * Helpers such as Look, BuiltAt, Cleanup and Destroy hold the setup and teardown that several
 * tests repeat.
 */
using System.Linq;
using Meldador.Convenience;
using UnityEngine;
using Xunit;
using static Meldador.Tests.World;

namespace Meldador.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, never in parallel. These tests
    /// rely on that, because they share the host, the scene, Me and the static settings.
    /// </summary>
    [Collection("Host")]
    public class ConvenienceTests
    {
        /// <summary>A hammer whose build table holds one floor piece that costs one wood.</summary>
        private static Piece HammerWithFloor()
        {
            // The resource prefab that the floor's requirement names; the wood added to the bag
            // later counts against it because both carry the same item name.
            var wood = new GameObject("Wood").AddComponent<ItemDrop>();
            // Stack limit 50, so the 10 wood added below fit in one slot.
            wood.m_itemData = Item("나무", maxStack: 50);
            var floor = new GameObject("wood_floor");
            // The prefab sits 1000 m below the ground, so BuiltAt's y > -1 filter never counts it
            // as a built piece.
            floor.transform.position = new Vector3(0f, -1000f, 0f);
            // A flat floor: its collider stays under the look ray.
            floor.transform.localScale = new Vector3(1f, 0.1f, 1f);
            // The collider is needed so placed copies block their cell. Later drags rely on this
            // to skip occupied cells.
            floor.AddComponent<CapsuleCollider>().radius = 0.3f;
            var piece = floor.AddComponent<Piece>();
            piece.m_name = "나무 바닥";
            // Each placement costs exactly one wood. The tests count the bag or the chest to see
            // how many pieces were really built.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 1 } };
            var table = new GameObject("HammerPieces").AddComponent<PieceTable>();
            // The only entry, so index 0 is the selected piece unless a test adds more.
            table.m_pieces.Add(floor);
            var hammer = Item("망치", ItemDrop.ItemData.ItemType.Tool);
            hammer.m_shared.m_buildPieces = table;
            Bag.AddItem(hammer);
            // Equipping the hammer is what makes a placement ghost appear for the table's selected
            // piece.
            Me.EquipItem(hammer, false);
            // Ten wood to spend, placed after equipping; the build-drag test ends with 7 left
            // after three new pieces.
            Bag.AddItem(Item("나무", stack: 10, maxStack: 50));
            // Returns the prefab piece. Callers pass it to BuiltAt and Cleanup, which match copies
            // by its m_name.
            return piece;
        }

        /// <summary>
        /// Tilts Me downward by pitch degrees about the x axis, then steps two frames so the ghost
        /// follows the new aim.
        /// </summary>
        private static void Look(float pitch)
        {
            // A rotation quaternion uses half the angle. For 45 degrees, half = 45·π/360 ≈ 0.393
            // rad, which gives (0.383, 0, 0, 0.924).
            float half = pitch * (float)System.Math.PI / 360f;
            Me.transform.rotation = new Quaternion(Mathf.Sin(half), 0f, 0f, Mathf.Cos(half));
            Host.Host.Step(2);
        }

        /// <summary>
        /// Returns the rounded z of every placed copy of prefab, sorted, so tests can compare the
        /// built row with a plain int array. It leaves out the ghost, the prefab, and anything
        /// named otherwise, such as the "기둥" post. For example, floors at z 2.0, 3.9 and 6.1 give
        /// {2, 4, 6}.
        /// </summary>
        private static int[] BuiltAt(Piece prefab) =>
            Piece.s_allPieces.Where(p => p.m_name == prefab.m_name && p.gameObject != Me.m_placementGhost && p != prefab && p.transform.position.y > -1f)
                .Select(p => Mathf.RoundToInt(p.transform.position.z)).OrderBy(z => z).ToArray();

        /// <summary>
        /// Runs once with build drag off and once with it on, so the guard must work in both modes.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PieceClickGuard_TheClickThatPicksAPiece_DoesNotPlaceOne(bool buildDrag)
        {
            Gui.Hide();
            ClearBag();
            Me.transform.position = Vector3.zero;
            var floor = HammerWithFloor();
            // Set before any input, so the press below meets the chosen mode.
            PlayerModule.BuildDrag.Value = buildDrag;
            // Any object stands in for the open piece menu here; it is destroyed in finally so
            // later tests see no menu.
            var menu = Hud.instance.m_pieceSelectionWindow = new GameObject("PieceSelection");
            try
            {
                // 45 degrees down aims the ghost 2 m ahead, the cell the second press below builds
                // on.
                Look(45f);
                ZInput.SetButton("Attack", true);
                // The piece is picked while Attack is already held. This is the same press a
                // player makes when clicking the menu.
                Hud.instance.OnLeftClickPiece();
                Host.Host.Step(3);
                ZInput.SetButton("Attack", false);
                Host.Host.Step(3);
                // After that press is released, nothing may have been placed.
                Assert.Empty(BuiltAt(floor));

                // A fresh short press with the menu gone must place one floor, at the 2 m cell the
                // ghost points to.
                ZInput.SetButton("Attack", true);
                Host.Host.Step(2);
                ZInput.SetButton("Attack", false);
                Host.Host.Step(2);
                Assert.Equal(new[] { 2 }, BuiltAt(floor));
            }
            finally
            {
                // Restores build drag to on, the state the other tests start from.
                PlayerModule.BuildDrag.Value = true;
                Object.DestroyImmediate(menu);
                Cleanup(floor);
            }
        }

        /// <summary>
        /// Shared teardown for any test that called HammerWithFloor. Attack is released first so no
        /// late press places a piece, then the bag is cleared.
        /// </summary>
        private static void Cleanup(Piece floor)
        {
            ZInput.SetButton("Attack", false);
            ClearBag();
            // StartsWith catches copies renamed with a suffix, such as the post ("… 기둥") and the
            // second grid piece ("… 2"), not just exact matches. ToList is taken first because
            // destroying while enumerating s_allPieces would change the collection.
            foreach (var p in Piece.s_allPieces.Where(p => p.m_name.StartsWith(floor.m_name)).ToList()) Object.DestroyImmediate(p.gameObject);
            // Resets the pitch set by Look; the next frames then aim straight ahead again.
            Me.transform.rotation = Quaternion.identity;
            Host.Host.Step(2);
        }

        [Fact]
        public void BuildDrag_HoldAndDrag_BuildsARow_SkippingCellsInTheWay()
        {
            Gui.Hide();
            ClearBag();
            Me.transform.position = Vector3.zero;
            var floor = HammerWithFloor();
            try
            {
                // Aims at the 2 m cell where the drag starts.
                Look(45f);
                // The head is 2 m up: 45 degrees down meets the ground 2 m ahead, 18.43 degrees 6 m ahead.
                Object.Instantiate(floor.gameObject, new Vector3(0f, 0f, 4f), Quaternion.identity);
                // Another piece in the way of the cell at 5 m.
                var post = new GameObject("stub");
                // The post stands on the 5 m cell, so the drag from 2 to 6 must leave that cell
                // empty.
                post.transform.position = new Vector3(0f, 0f, 5f);
                post.transform.localScale = new Vector3(1f, 0.1f, 1f);
                post.AddComponent<CapsuleCollider>().radius = 0.2f;
                // Its name only starts with the floor's name, so BuiltAt ignores it but Cleanup
                // still destroys it.
                post.AddComponent<Piece>().m_name = floor.m_name + " 기둥";
                ZInput.SetButton("Attack", true);
                Host.Host.Step(1);
                // After holding Attack for 0.3 s, nothing new is built yet. A held press has not
                // placed its first piece; only the floor at 4 is there.
                Host.Host.Wait(0.3f);
                Assert.Equal(new[] { 4 }, BuiltAt(floor));
                // Dragging the aim to 6 m covers the cells 2, 3, 4, 5 and 6.
                Look(18.435f);
                // All five cells count toward the drag, even the two that are blocked.
                Assert.Equal(5, BuildDrag.DragCount);
                ZInput.SetButton("Attack", false);
                // Releasing builds only the free cells: 2, 3 and 6. Cell 4 already holds a floor
                // and cell 5 holds the post.
                Host.Host.Step(2);

                Assert.Equal(new[] { 2, 3, 4, 6 }, BuiltAt(floor));
                // Three new pieces at one wood each: 10 − 3 = 7. The floor at 4 was instantiated
                // directly, so it cost nothing.
                Assert.Equal(7, Bag.CountItems("나무", -1, true));
                // The drag count resets to zero once the button is released.
                Assert.Equal(0, BuildDrag.DragCount);

                // A short press builds one piece, as the game does.
                Look(26.565f);
                ZInput.SetButton("Attack", true);
                Host.Host.Step(2);
                ZInput.SetButton("Attack", false);
                Host.Host.Step(2);
                // The short press spends one more wood: 7 − 1 = 6.
                Assert.Equal(6, Bag.CountItems("나무", -1, true));
            }
            finally { Cleanup(floor); }
        }
            // ── Benches, base and chests ──

        /// <summary>The wood the chests hold: an item prefab the object database knows, so chests save and load it.</summary>
        private static ItemDrop ChestWood()
        {
            // Returns the registered prefab if an earlier call made it. This keeps a single
            // ConvWood in ObjectDB across tests and avoids duplicate entries.
            var go = ObjectDB.instance.GetItemPrefab("ConvWood");
            if (go != null) return go.GetComponent<ItemDrop>();
            var drop = new GameObject("ConvWood").AddComponent<ItemDrop>();
            drop.m_itemData = Item("나무", maxStack: 50);
            // Points the drop prefab at itself so chest inventories can save this item and load it
            // again by prefab name.
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            ObjectDB.instance.m_items.Add(drop.gameObject);
            return drop;
        }

        /// <summary>
        /// Returns a fresh copy of the chest wood with n in its stack. Cloning keeps the shared
        /// prefab's own data untouched.
        /// </summary>
        private static ItemDrop.ItemData Wood(int n)
        {
            var it = ChestWood().m_itemData.Clone();
            it.m_stack = n;
            return it;
        }

        /// <summary>A networked object built by the player at pos.</summary>
        private static GameObject Built(string name, Vector3 pos)
        {
            var go = new GameObject(name);
            go.transform.position = pos;
            go.AddComponent<ZNetView>();
            // The creator ID ties the piece to Me; BaseArea and the chest lookups use it to find
            // what this player built.
            go.AddComponent<Piece>().SetCreator(Me.GetPlayerID());
            return go;
        }

        /// <summary>
        /// A bench is a networked piece named piece_workbench with a CraftingStation.
        /// </summary>
        private static CraftingStation Bench(Vector3 pos) => Built("piece_workbench", pos).AddComponent<CraftingStation>();

        private static Container Chest(Vector3 pos, int wood)
        {
            var c = Built("piece_chest_wood", pos).AddComponent<Container>();
            // Zero wood makes an empty chest; any other count goes in as one cloned stack.
            if (wood > 0) c.GetInventory().AddItem(Wood(wood));
            return c;
        }

        /// <summary>
        /// Destroys the given components' objects and skips nulls. It then drops BaseArea's chest
        /// cache and waits 1.1 s, the same settling wait the tests use after building benches, so
        /// the next test starts from fresh base data.
        /// </summary>
        private static void Destroy(params Component[] parts)
        {
            foreach (var c in parts) if (c != null) Object.DestroyImmediate(c.gameObject);
            BaseArea.InvalidateChests();
            Host.Host.Wait(1.1f);
        }

        [Fact]
        public void BuildInteract_UseKeyWithTheHammerOut_OpensTheChestAhead()
        {
            Gui.Hide();
            ClearBag();
            Me.transform.position = Vector3.zero;
            var floor = HammerWithFloor();
            // The chest stands 1.5 m ahead at a height of 2 m, right in the line of Me's unrotated
            // view.
            var chest = Chest(new Vector3(0f, 2f, 1.5f), 0);
            // A collider lets the use ray hit the chest.
            chest.gameObject.AddComponent<CapsuleCollider>();
            try
            {
                // One frame lets the hover target settle on the chest before Use is pressed.
                Host.Host.Step(1);
                ZInput.SetButton("Use", true);
                Host.Host.Step(2);
                ZInput.SetButton("Use", false);
                // With the hammer out, Use still opens the chest ahead, and the GUI holds that
                // exact container.
                Assert.Same(chest, Gui.m_currentContainer);

                Gui.Hide();
                // With the setting off, the same Use press must not open the inventory.
                PlayerModule.BuildInteract.Value = false;
                Host.Host.Step(1);
                ZInput.SetButton("Use", true);
                Host.Host.Step(2);
                // Use is still held from the press above, so no second release is needed before
                // the finally block.
                Assert.False(InventoryGui.IsVisible());
            }
            finally
            {
                // Restores the setting and releases Use before Destroy, so no open happens during
                // teardown.
                PlayerModule.BuildInteract.Value = true;
                ZInput.SetButton("Use", false);
                Gui.Hide();
                Destroy(chest);
                Cleanup(floor);
            }
        }

        [Fact]
        public void BenchRange_ABenchIsBuilt_ItsRangeAndRingFollowTheSetting_AndNoRoofIsNeeded()
        {
            // The bench object uses the real prefab name, and the ring is a child with a 20 m
            // projector. This lets the test read both the range and the ring's scale.
            var go = new GameObject("piece_workbench");
            var ring = new GameObject("AreaMarker");
            ring.AddComponent<CircleProjector>().m_radius = 20f;
            ring.transform.SetParent(go.transform, false);
            var bench = go.AddComponent<CraftingStation>();
            bench.m_areaMarker = ring;
            // With no roof the game would refuse the bench, so the CheckUsable asserts below test
            // the roof rule.
            bench.m_haveRoof = false;
            try
            {
                // One frame lets the new bench take the current 50 m setting.
                Host.Host.Step(1);
                Assert.Equal(50f, bench.m_rangeBuild);
                Assert.Equal(50f, ring.GetComponent<CircleProjector>().m_radius);
                // The ring scale is the range over the projector's radius of 20: 50 / 20 = 2.5.
                Assert.Equal(2.5f, ring.transform.localScale.x, 3);
                // The asserts follow this assignment with no frame step, so a changed setting
                // reaches existing benches at once. With 30, the scale becomes 30 / 20 = 1.5.
                PlayerModule.BenchRange.Value = 30f;
                Assert.Equal(30f, bench.m_rangeBuild);
                Assert.Equal(1.5f, ring.transform.localScale.x, 3);
                // Turning the feature off restores the bench's own 20 m and a scale of 1.
                PlayerModule.BenchOn.Value = false;
                Assert.Equal(20f, bench.m_rangeBuild);
                Assert.Equal(1f, ring.transform.localScale.x, 3);
                // With the feature off, the bench again needs its roof and is not usable.
                Assert.False(bench.CheckUsable(Me, false));

                PlayerModule.BenchOn.Value = true;
                // With it on, the roofless bench works.
                Assert.True(bench.CheckUsable(Me, false));
            }
            finally
            {
                PlayerModule.BenchOn.Value = true;
                // Restores 50, the range the other tests expect.
                PlayerModule.BenchRange.Value = 50f;
                Object.DestroyImmediate(go);
            }
        }

        [Theory]
        [InlineData(50f, true)]
        [InlineData(30f, false)]
        public void BaseArea_BenchesWhoseRangesTouch_FormOneBaseWithTheChestsInside(float range, bool joined)
        {
            PlayerModule.BenchRange.Value = range;
            var a = Bench(new Vector3(1000f, 0f, 0f));
            var b = Bench(new Vector3(1090f, 0f, 0f));
            // A third bench 210 m beyond b, too far to join at either range; it owns the chest
            // nearFar.
            var far = Bench(new Vector3(1300f, 0f, 0f));
            // 20 m from b, inside b's range at both 30 and 50. It belongs to a's base only when a
            // and b join.
            var nearB = Chest(new Vector3(1110f, 0f, 0f), 1);
            var nearFar = Chest(new Vector3(1300f, 0f, 10f), 1);
            try
            {
                // Gives the bases time to be rebuilt from the new benches.
                Host.Host.Wait(1.1f);
                // 10 m from a. The cluster holds the benches of that base: two when joined, only a
                // when not.
                var baseOfA = BaseArea.Cluster(new Vector3(1010f, 0f, 0f));
                Assert.Equal(joined ? 2 : 1, baseOfA.Count);
                Assert.Equal(joined, BaseArea.Chests(baseOfA).Contains(nearB));
                Assert.DoesNotContain(nearFar, BaseArea.Chests(baseOfA));
                // The point at 1200 is 110 m from b and 100 m from far, beyond any range, so it
                // belongs to no base.
                Assert.Empty(BaseArea.Cluster(new Vector3(1200f, 0f, 0f)));
            }
            finally
            {
                PlayerModule.BenchRange.Value = 50f;
                Destroy(a, b, far, nearB, nearFar);
            }
        }

        [Fact]
        public void CraftChests_BuildingWithAnEmptyBag_TakesTheWoodFromTheBaseChest()
        {
            Gui.Hide();
            ClearBag();
            Me.transform.position = Vector3.zero;
            var floor = HammerWithFloor();
            // Empties the bag's 10 wood so the only wood around is the chest's 5.
            Bag.RemoveItem("나무", 10, -1, true);
            // The bench is 3 m behind and the chest 3 m to the side. Both are near Me, and neither
            // is where the floor goes.
            var bench = Bench(new Vector3(0f, 0f, -3f));
            var chest = Chest(new Vector3(3f, 0f, 0f), 5);
            try
            {
                Look(45f);
                // Waits so the base and its chests are found before building.
                Host.Host.Wait(1.1f);
                ZInput.SetButton("Attack", true);
                Host.Host.Step(2);
                ZInput.SetButton("Attack", false);
                Host.Host.Step(2);
                Assert.Equal(new[] { 2 }, BuiltAt(floor));
                // The one wood for the floor at 2 m came from the chest: 5 − 1 = 4.
                Assert.Equal(4, chest.GetInventory().CountItems("나무", -1, true));

                // With the setting off, and with no wood in the bag, the press aimed at 4 m builds
                // nothing. The row stays {2}.
                PlayerModule.CfcOn.Value = false;
                Look(26.565f);
                ZInput.SetButton("Attack", true);
                Host.Host.Step(2);
                ZInput.SetButton("Attack", false);
                Host.Host.Step(2);
                Assert.Equal(new[] { 2 }, BuiltAt(floor));
            }
            finally
            {
                PlayerModule.CfcOn.Value = true;
                Destroy(bench, chest);
                Cleanup(floor);
            }
        }

        [Theory]
        [InlineData(6, true, 0, 1)]
        [InlineData(8, false, 2, 5)]
        public void CraftChests_CountsTheBagPlusTheChests_AndTakesFromTheBagFirst(int need, bool can, int bagLeft, int chestLeft)
        {
            ClearBag();
            // Placed far from the other tests' benches and chests, so only this base is counted.
            Me.transform.position = new Vector3(2000f, 0f, 0f);
            var bench = Bench(new Vector3(2000f, 0f, 3f));
            var chest = Chest(new Vector3(2003f, 0f, 0f), 5);
            Bag.AddItem(Wood(2));
            // The piece is never placed. It only carries the requirement that HaveRequirements and
            // ConsumeResources read.
            var piece = new GameObject("wood_wall").AddComponent<Piece>();
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = ChestWood(), m_amount = need } };
            try
            {
                // The chests around the player are looked up again every 3 s.
                Host.Host.Wait(3.1f);
                Assert.Equal(can, Me.HaveRequirements(piece, Player.RequirementMode.CanBuild));
                // Resources are consumed only when the check passes, so the false case shows that
                // the counts are left unchanged.
                if (can) Me.ConsumeResources(piece.m_resources, 0, -1, 1);
                Assert.Equal(bagLeft, Bag.CountItems("나무", -1, true));
                Assert.Equal(chestLeft, chest.GetInventory().CountItems("나무", -1, true));
            }
            finally
            {
                ClearBag();
                Me.transform.position = Vector3.zero;
                // The piece object goes too, since Destroy accepts any component.
                Destroy(bench, chest, piece);
            }
        }

        // ── Player, ships, food ──

        [Fact]
        public void SkipIntro_LoadingACharacter_SkipsTheFirstSpawnIntro()
        {
            var profile = Game.instance.GetPlayerProfile();
            try
            {
                // The profile is saved with the first-spawn flag set and then loaded. With the
                // setting on, loading clears the flag, so the intro is skipped.
                profile.m_firstSpawn = true;
                profile.SavePlayerToDisk();
                Assert.True(profile.LoadPlayerFromDisk());
                Assert.False(profile.m_firstSpawn);
                // With the setting off, the flag set in memory survives a load.
                PlayerModule.SkipIntro.Value = false;
                profile.m_firstSpawn = true;
                profile.LoadPlayerFromDisk();
                Assert.True(profile.m_firstSpawn);
            }
            finally
            {
                PlayerModule.SkipIntro.Value = true;
                // Leaves the setting on and the flag cleared, so the saved profile doesn't replay
                // the intro.
                profile.m_firstSpawn = false;
            }
        }

        [Fact]
        public void ShipSpeed_SailingForASecond_GoesFourTimesAsFar()
        {
            // The ship's prefab holds its own forces; the ship in the world is made from it.
            var prefab = new GameObject("ConvKarve");
            // The prefab is kept inactive so its own Ship never runs. ZNetScene finds it by the
            // shared name ConvKarve.
            prefab.SetActive(false);
            prefab.AddComponent<Ship>().m_sailForceFactor = 1f;
            ZNetScene.instance.m_prefabs.Add(prefab);
            var go = new GameObject("ConvKarve");
            go.AddComponent<ZNetView>();
            var ship = go.AddComponent<Ship>();
            // The world ship gets the same unit forces as its prefab.
            ship.m_sailForceFactor = 1f;
            ship.m_speed = 1f;
            try
            {
                Host.Host.Wait(1f);
                // Distance covered in one second at the current multiplier, expected to be 4,
                // which finally restores.
                float four = ship.transform.position.z;
                PlayerModule.ShipSpeed.Value = 1f;
                // The ship restarts from the origin at multiplier 1, so the second second is
                // measured on its own.
                ship.transform.position = Vector3.zero;
                Host.Host.Wait(1f);
                // The ratio of the two distances should be about four. A 5% band allows for frame
                // timing.
                Assert.InRange(four / ship.transform.position.z, 3.8f, 4.2f);
            }
            finally
            {
                PlayerModule.ShipSpeed.Value = 4f;
                ZNetScene.instance.m_prefabs.Remove(prefab);
                Object.DestroyImmediate(go);
                Object.DestroyImmediate(prefab);
            }
        }

        [Fact]
        public void ChestKnowledge_OpeningTheInventoryInABase_LearnsWhatItsChestsHold_AndTheIndexFollowsTheirChanges()
        {
            Gui.Hide();
            ClearBag();
            // Set 3000 m out so this base shares nothing with the other tests.
            Me.transform.position = new Vector3(3000f, 0f, 0f);
            var bench = Bench(new Vector3(3000f, 0f, 3f));
            var chest = Chest(new Vector3(3003f, 0f, 0f), 4);
            // A new item registered in ObjectDB under its own prefab, so the chest can hold it and
            // the game can know it as a material.
            var stone = new GameObject("ConvOddStone").AddComponent<ItemDrop>();
            stone.m_itemData = Item("이상한 돌", maxStack: 20);
            stone.m_itemData.m_dropPrefab = stone.gameObject;
            ObjectDB.instance.m_items.Add(stone.gameObject);
            var odd = stone.m_itemData.Clone();
            chest.GetInventory().AddItem(odd);
            try
            {
                // Lets the periodic chest lookup find this base's chest.
                Host.Host.Wait(3.1f);
                // Before the inventory opens, the odd stone is not yet a known material.
                Assert.DoesNotContain("이상한 돌", Me.m_knownMaterial);
                ZInput.SetButton("Inventory", true);
                Host.Host.Step(2);
                ZInput.SetButton("Inventory", false);
                Assert.True(InventoryGui.IsVisible());
                // Opening the inventory in the base reads the chests and teaches Me the stone.
                Assert.Contains("이상한 돌", Me.m_knownMaterial);

                // The index counts this chest's wood. It matches the 4 stored and follows a
                // removal at once, with no frame step: 4 − 1 = 3.
                Assert.Equal(4, ChestIndex.Count(chest.GetInventory(), "나무"));
                chest.GetInventory().RemoveItem("나무", 1, -1, true);
                Assert.Equal(3, ChestIndex.Count(chest.GetInventory(), "나무"));
            }
            finally
            {
                Gui.Hide();
                // Forgets the stone again and unregisters its prefab, so later tests see the
                // original known list and ObjectDB.
                Me.m_knownMaterial.Remove("이상한 돌");
                ObjectDB.instance.m_items.Remove(stone.gameObject);
                Me.transform.position = Vector3.zero;
                Destroy(bench, chest, stone);
            }
        }

        // ── Grid ──

        private static void Tap(KeyCode key)
        {
            Input.SetKey(key, true);
            Host.Host.Step(2);
            Input.SetKey(key, false);
            Host.Host.Step(2);
        }

        [Fact]
        public void Grid_TheToggleKey_SnapsTheGhostToTheGrid_AndKeepsItsTurnWhenThePieceChanges()
        {
            Gui.Hide();
            ClearBag();
            Me.transform.position = Vector3.zero;
            var floor = HammerWithFloor();
            // The table attached to the hammer from HammerWithFloor. A second piece is added so
            // the test can switch between pieces.
            var table = Me.GetRightItem().m_shared.m_buildPieces;
            var other = Object.Instantiate(floor.gameObject, floor.transform.position, Quaternion.identity);
            // The new name makes the second piece a different piece, while Cleanup still removes
            // it by prefix.
            other.GetComponent<Piece>().m_name = floor.m_name + " 2";
            table.m_pieces.Add(other);
            try
            {
                // 35 degrees down meets the ground 2.87 m ahead.
                Look(35f);
                // Without the grid, the ghost sits where the aim meets the ground.
                Assert.Equal(2.87f, Me.m_placementGhost.transform.position.z, 2);
                Tap(KeyCode.LeftAlt);
                // LeftAlt turns the grid on and snaps the ghost to 3.
                Assert.Equal(3f, Me.m_placementGhost.transform.position.z, 2);

                // With the grid on, changing the selected piece keeps rotation 4.
                Me.m_placeRotation = 4;
                table.m_selectedPiece = 1;
                Host.Host.Step(2);
                Assert.Equal(4, Me.m_placeRotation);

                // A second tap turns the grid off, and the ghost returns to the free aim point.
                Tap(KeyCode.LeftAlt);
                Assert.Equal(2.87f, Me.m_placementGhost.transform.position.z, 2);
                table.m_selectedPiece = 0;
                Host.Host.Step(2);
                // With the grid off, changing the piece resets the rotation to 0.
                Assert.Equal(0, Me.m_placeRotation);
            }
            finally
            {
                // Clears the static toggle so later tests start with the grid off.
                Grid.Toggled = false;
                Object.DestroyImmediate(other);
                Cleanup(floor);
            }
        }

        /// <summary>Snaps a ghost of a piece (a 0.5 m floor, or a 2 m wall with snap points at its corners) turned by yaw.</summary>
        [Theory]
        [InlineData(false, 0f, false, 1.3f, 2.2f, 1.5f, 2f)]
        [InlineData(false, 0f, true, 1.3f, 2.1f, 1f, 2f)]
        [InlineData(true, 0f, false, 0.3f, 0.6f, 1f, 1f)]
        [InlineData(true, 90f, false, 0.3f, 0.6f, 0f, 1f)]
        public void Grid_Snap_PutsTheGhostOnThePiecesOwnGrid(bool wall, float yaw, bool altPlace, float x, float z, float wantX, float wantZ)
        {
            var ghost = new GameObject(wall ? "wood_wall" : "wood_floor");
            ghost.AddComponent<Piece>();
            if (wall)
                foreach (var c in new[] { new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 2f, 0f), new Vector3(1f, 2f, 0f) })
                {
                    // The snap points are placed at the wall's four corners, 2 m wide and 2 m
                    // tall. The piece's grid is read from these.
                    var sp = new GameObject("_snappoint");
                    sp.transform.SetParent(ghost.transform, false);
                    sp.transform.localPosition = c;
                }
            // For yaw 90, half = π/4, which gives the quaternion (0, 0.707, 0, 0.707), a quarter
            // turn about y.
            float half = yaw * (float)System.Math.PI / 360f;
            ghost.transform.rotation = new Quaternion(0f, Mathf.Sin(half), 0f, Mathf.Cos(half));
            ghost.transform.position = new Vector3(x, 0.4f, z);
            // The button is held or released before Snap reads it, and finally always releases it.
            ZInput.SetButton("AltPlace", altPlace);
            try
            {
                // Called directly on the ghost; no frame step is needed.
                Grid.Snap(Me, ghost);
                Vector3 p = ghost.transform.position;
                Assert.Equal(wantX, p.x, 2);
                Assert.Equal(wantZ, p.z, 2);
                Assert.Equal(wall ? 0f : 0.4f, p.y, 2);
            }
            finally
            {
                ZInput.SetButton("AltPlace", false);
                Object.DestroyImmediate(ghost);
            }
        }

        // ── Inventory clicks ──

        private static void RightClick(InventoryGrid grid, int x, int y)
        {
            Host.Host.Step(1);
            grid.OnRightDown(grid.m_elements[y * grid.m_width + x].m_button);
        }

        [Fact]
        public void InvClicks_ShiftRightClick_PicksUpHalfTheStack()
        {
            ClearBag();
            // A stack of 9 at (2, 1), so half rounds up to 5 and leaves 4.
            var wood = Put(Item("나무", stack: 9, maxStack: 50), 2, 1);
            OpenInventory();
            try
            {
                Input.SetKey(KeyCode.LeftShift, true);
                RightClick(Gui.m_playerGrid, 2, 1);
                Input.SetKey(KeyCode.LeftShift, false);
                // Shift plus right click picks up 5 of the 9.
                Assert.Equal(5, Gui.m_dragAmount);
                Click(Gui.m_playerGrid, 5, 2);
                Assert.Equal(5, Bag.GetItemAt(5, 2).m_stack);
                // The source stack keeps the remaining 4 after the 5 are placed at (5, 2).
                Assert.Equal(4, wood.m_stack);

                PlayerModule.InvOn.Value = false;
                Input.SetKey(KeyCode.LeftShift, true);
                RightClick(Gui.m_playerGrid, 2, 1);
                // With the setting off, the same shift right click picks up nothing.
                Assert.Null(Gui.m_dragGo);
            }
            finally
            {
                PlayerModule.InvOn.Value = true;
                Input.SetKey(KeyCode.LeftShift, false);
                // Empties the hand before hiding the GUI, so no dragged item leaks into the next
                // test.
                Gui.SetupDragItem(null, null, 1);
                Gui.Hide();
                ClearBag();
            }
        }

        /// <summary>The pointer over a cell of a grid.</summary>
        private static void Hover(InventoryGrid grid, int x, int y) =>
            Input.mousePosition = grid.m_elements[y * grid.m_width + x].transform.position;

        /// <summary>A left press on a cell; a release on the same cell is the button's click.</summary>
        private static void LeftPress(InventoryGrid grid, int x, int y)
        {
            // The pointer is over the cell and the button is down before OnLeftDown runs, so code
            // that reads the mouse sees a real press on that cell.
            Hover(grid, x, y);
            Input.SetMouseButton(0, true);
            Host.Host.Step(1);
            grid.OnLeftDown(grid.m_elements[y * grid.m_width + x].m_button);
        }

        private static void LeftClickAt(InventoryGrid grid, int x, int y)
        {
            LeftPress(grid, x, y);
            // A frame passes between press and release, as in a real click.
            Host.Host.Step(1);
            Input.SetMouseButton(0, false);
            grid.OnLeftClick(grid.m_elements[y * grid.m_width + x].m_button);
        }

        /// <summary>
        /// Shared teardown for the click tests. It releases both mouse buttons and restores the
        /// pointer saved at the start, then empties the hand, closes the GUI, clears the bag, and
        /// steps a frame so the release is seen.
        /// </summary>
        private static void EndInvClicks(Vector3 mouse)
        {
            Input.SetMouseButton(0, false);
            Input.SetMouseButton(1, false);
            Input.mousePosition = mouse;
            Gui.SetupDragItem(null, null, 1);
            Gui.Hide();
            ClearBag();
            Host.Host.Step(1);
        }

        /// <summary>
        /// An empty cell reads as 0, so the tests can compare whole rows as int arrays.
        /// </summary>
        private static int StackAt(int x, int y) => Bag.GetItemAt(x, y)?.m_stack ?? 0;

        [Theory]
        [InlineData(0f, 20, 4, 0)]
        [InlineData(0.5f, 5, 16, 3)]
        public void InvClicks_DoubleClick_GathersTheSameItemSmallestStacksFirst(float pause, int first, int big, int small)
        {
            ClearBag();
            Put(Item("나무", stack: 5, maxStack: 20), 0, 1);
            Put(Item("나무", stack: 16, maxStack: 20), 1, 1);
            Put(Item("나무", stack: 3, maxStack: 20), 2, 1);
            Put(Item("돌", stack: 4, maxStack: 20), 3, 1);
            Vector3 mouse = Input.mousePosition;
            OpenInventory();
            try
            {
                LeftClickAt(Gui.m_playerGrid, 0, 1);
                Assert.Equal(5, Gui.m_dragAmount);
                Host.Host.Wait(pause);
                LeftClickAt(Gui.m_playerGrid, 0, 1);
                Assert.Equal(new[] { first, big, small, 4 }, new[] { StackAt(0, 1), StackAt(1, 1), StackAt(2, 1), StackAt(3, 1) });
            }
            finally { EndInvClicks(mouse); }
        }

        /// <summary>Ten wood picked from (0,1), pressed on cell fromX of row 1 and dragged to toX.</summary>
        [Theory]
        [InlineData(3, 5, 3, 1)]
        [InlineData(0, 1, 10, 0)]
        public void InvClicks_LeftDragWithAStack_SplitsItEvenlyOverTheCells(int fromX, int toX, int each, int left)
        {
            ClearBag();
            Put(Item("나무", stack: 10, maxStack: 50), 0, 1);
            Vector3 mouse = Input.mousePosition;
            OpenInventory();
            var grid = Gui.m_playerGrid;
            try
            {
                // Picks up the whole stack of 10.
                LeftClickAt(grid, 0, 1);
                // Slower than a double click, which would gather instead.
                Host.Host.Wait(0.4f);
                LeftPress(grid, fromX, 1);
                // Moves cell by cell, one frame each, so every crossed cell is registered.
                for (int x = fromX + 1; x <= toX; x++)
                {
                    Hover(grid, x, 1);
                    Host.Host.Step(1);
                }
                Input.SetMouseButton(0, false);
                Host.Host.Step(1);
                // Starts from cell 1 at least, so the source cell is never checked for a share.
                for (int x = System.Math.Max(1, fromX); x <= toX; x++) Assert.Equal(each, StackAt(x, 1));
                Assert.Equal(left, StackAt(0, 1));
                // The hand holds what the source cell still shows, or 0 once it is empty.
                Assert.Equal(left, Gui.m_dragItem == null ? 0 : Gui.m_dragAmount);
            }
            finally { EndInvClicks(mouse); }
        }

        [Fact]
        public void InvClicks_RightClickWithAStack_PlacesOne_AndDraggingPlacesOneACell()
        {
            ClearBag();
            Put(Item("나무", stack: 10, maxStack: 50), 0, 1);
            Vector3 mouse = Input.mousePosition;
            OpenInventory();
            var grid = Gui.m_playerGrid;
            try
            {
                LeftClickAt(grid, 0, 1);
                // Hovering first gives the right press a target cell.
                Hover(grid, 3, 1);
                Host.Host.Step(1);
                Input.SetMouseButton(1, true);
                grid.OnRightDown(grid.m_elements[1 * grid.m_width + 3].m_button);
                // A right press with a stack in hand places exactly one: 10 − 1 leaves 9.
                Assert.Equal(1, StackAt(3, 1));
                Assert.Equal(9, Gui.m_dragAmount);
                Hover(grid, 4, 1);
                Host.Host.Step(1);
                Hover(grid, 5, 1);
                Host.Host.Step(1);
                Input.SetMouseButton(1, false);
                Host.Host.Step(1);
                // Holding the right button while dragging places one more in each new cell: 9 − 2
                // = 7 left in hand and at the source.
                Assert.Equal(new[] { 7, 1, 1, 1 }, new[] { StackAt(0, 1), StackAt(3, 1), StackAt(4, 1), StackAt(5, 1) });
                // Holding the right button kept the stack in hand.
                Assert.Equal(7, Gui.m_dragAmount);
            }
            finally { EndInvClicks(mouse); }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InvClicks_HotbarKey_SwapsTheHoveredItemWithThatHotbarSlot(bool sameKind)
        {
            ClearBag();
            var wood = Put(Item("나무", stack: 5, maxStack: 50), 3, 2);
            var there = Put(sameKind ? Item("나무", stack: 20, maxStack: 50) : Item("돌", stack: 4, maxStack: 50), 1, 0);
            Vector3 mouse = Input.mousePosition;
            OpenInventory();
            try
            {
                Hover(Gui.m_playerGrid, 3, 2);
                ZInput.SetButton("Hotbar2", true);
                Host.Host.Step(2);
                Assert.Same(wood, Bag.GetItemAt(1, 0));
                Assert.Same(there, Bag.GetItemAt(3, 2));
                // The moved stack keeps its 5, so no merge took place.
                Assert.Equal(5, wood.m_stack);
            }
            finally
            {
                ZInput.SetButton("Hotbar2", false);
                EndInvClicks(mouse);
            }
        }

        [Theory]
        [InlineData(KeyCode.None, 6)]
        [InlineData(KeyCode.LeftShift, 3)]
        [InlineData(KeyCode.LeftControl, 0)]
        public void InvClicks_DropKeyOverAnItem_DropsOneHalfOrAll(KeyCode modifier, int left)
        {
            ClearBag();
            Put(Item("나무", stack: 7, maxStack: 50), 2, 1);
            Vector3 mouse = Input.mousePosition;
            OpenInventory();
            // Drops created from here on come after this index, so Skip(before) finds only this
            // test's drop.
            int before = ItemDrop.s_instances.Count;
            try
            {
                Hover(Gui.m_playerGrid, 2, 1);
                if (modifier != KeyCode.None) Input.SetKey(modifier, true);
                Input.SetKey(KeyCode.Q, true);
                Host.Host.Step(3);
                Assert.Equal(left, StackAt(2, 1));
                // Exactly one new drop appears, and it carries the amount taken out of the cell.
                var dropped = Assert.Single(ItemDrop.s_instances.Skip(before));
                Assert.Equal(7 - left, dropped.m_itemData.m_stack);
            }
            finally
            {
                Input.SetKey(KeyCode.Q, false);
                if (modifier != KeyCode.None) Input.SetKey(modifier, false);
                // ToList is taken first because destroying drops changes s_instances.
                foreach (var d in ItemDrop.s_instances.Skip(before).ToList()) Object.DestroyImmediate(d.gameObject);
                EndInvClicks(mouse);
            }
        }

        // ── Food, map data, performance ──

        [Fact]
        public void Food_EatingFromTheHotbar_LastsByTheSetting_AndKeepsItsFullValue()
        {
            Gui.Hide();
            ClearBag();
            // Clearing the foods first means Single below finds only the meal eaten here.
            Me.m_foods.Clear();
            var meat = Put(Item("구운 고기", ItemDrop.ItemData.ItemType.Consumable, stack: 2, maxStack: 20), 0, 0);
            meat.m_shared.m_food = 30f;
            meat.m_shared.m_foodBurnTime = 10f;
            // With the duration at 2×, a burn time of 10 s lasts 20 s.
            PlayerModule.FoodDurationPct.Value = 2f;
            try
            {
                ZInput.SetButton("Hotbar1", true);
                Host.Host.Step(2);
                ZInput.SetButton("Hotbar1", false);
                // The meal starts with 10 × 2 = 20 s left.
                Assert.Equal(20f, Me.m_foods.Single().m_time, 0);
                // Fifteen of the 20 seconds pass.
                Host.Host.Wait(15f);
                Me.GetTotalFoodValue(out float hp, out _, out _);
                // With the setting on, the meal still gives its full 30 health.
                Assert.Equal(Me.m_baseHP + 30f, hp, 1);
                PlayerModule.NoFoodDegrade.Value = false;
                Me.GetTotalFoodValue(out hp, out _, out _);
                // With it off, the same meal at this point gives half of its value, 15.
                Assert.Equal(Me.m_baseHP + 15f, hp, 0);
            }
            finally
            {
                // Restores 1× and the no-degrade setting, the values the other tests expect.
                PlayerModule.FoodDurationPct.Value = 1f;
                PlayerModule.NoFoodDegrade.Value = true;
                Me.m_foods.Clear();
                ClearBag();
            }
        }

        [Fact]
        public void MapData_BuiltAheadOfTheAutosave_AndDroppedWhenAMapIsLoaded()
        {
            var pin = Map.AddPin(new Vector3(-40f, 0f, 70f), Minimap.PinType.Icon4, "광산", true, false);
            // Reads the patch's private static field by reflection, since the test has no other
            // way to see whether the background build has begun.
            var job = typeof(Patch_Minimap_GetMapData_Fast).GetField("_job", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            try
            {
                // Puts the autosave 3 s away.
                Game.instance.m_saveTimer = Game.m_saveInterval - 3f;
                Host.Host.Wait(0.5f);
                // With 2.5 s left, the build has not started.
                Assert.Null(job.GetValue(null));
                Host.Host.Wait(1f);
                // With 1.5 s left, it has started ahead of the save.
                Assert.NotNull(job.GetValue(null));

                // The data includes the pin at z 70. Removing the pin and loading the data back
                // must restore it.
                byte[] data = Map.GetMapData();
                Map.RemovePin(pin);
                Map.SetMapData(data);
                // Loading map data drops the cached build, so a stale copy is never saved.
                Assert.Null(Patch_Minimap_GetMapData_Fast._cached);
                pin = Assert.Single(Map.m_pins, p => p.m_name == "광산");
                Assert.Equal(70f, pin.m_pos.z, 1);
            }
            finally
            {
                Map.RemovePin(pin);
                Game.instance.m_saveTimer = 0f;
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Performance_TheSwitch_CapsCatchUpAndSmoke_AndCalmsFireLights(bool on)
        {
            // A smoke template with a 60 s life. Forty copies put the count over the cap, so an on
            // switch must refuse new smoke.
            var smoke = new GameObject("smoke");
            smoke.AddComponent<Smoke>().m_ttl = 60f;
            for (int i = 0; i < 40; i++) Object.Instantiate(smoke, Vector3.zero, Quaternion.identity);
            var spawner = new GameObject("fire").AddComponent<SmokeSpawner>();
            spawner.m_smokePrefab = smoke;
            // A shadowed light under the spawner, standing in for a fire's flame. The Fireplace
            // added later should lose its shadows.
            var flame = new GameObject("flame").AddComponent<Light>();
            flame.shadows = LightShadows.Soft;
            flame.transform.SetParent(spawner.transform, false);
            var light = new GameObject("torch").AddComponent<Light>();
            light.intensity = 2f;
            // A flickering torch at intensity 2. With the switch on, its intensity should stay at
            // 2.
            light.gameObject.AddComponent<LightFlicker>();
            // On a client: a server keeps the engine's catch-up cap.
            ZNet.instance.m_isServer = false;
            // Set to the opposite value first so the assignment below is a real change and its
            // handler runs.
            PlayerModule.PerfOn.Value = !on;
            PlayerModule.PerfOn.Value = on;
            PlayerModule.FireNoShadows.Value = true;
            try
            {
                // Added after the settings, so the fire sees FireNoShadows with the switch in
                // place.
                spawner.gameObject.AddComponent<Fireplace>();
                Assert.Equal(on ? LightShadows.None : LightShadows.Soft, flame.shadows);
                int before = Smoke.GetTotalSmoke();
                spawner.Spawn();
                // With the switch on, spawning adds no smoke; off, it adds one.
                Assert.Equal(on ? before : before + 1, Smoke.GetTotalSmoke());
                // On caps a frame's catch-up at 0.1 s; off leaves the engine's 0.3333.
                Assert.Equal(on ? 0.1f : 0.3333f, Time.maximumDeltaTime, 3);
                Host.Host.Wait(0.7f);
                // After 0.7 s, a calmed light still reads exactly 2; a flickering one has moved.
                Assert.Equal(on, Mathf.Approximately(2f, light.intensity));
            }
            finally
            {
                // Restores the server flag and toggles the switch off and back on, so its handler
                // reapplies the on state.
                ZNet.instance.m_isServer = true;
                PlayerModule.FireNoShadows.Value = false;
                PlayerModule.PerfOn.Value = false;
                PlayerModule.PerfOn.Value = true;
                foreach (var s in Smoke.s_smoke.ToArray()) Object.DestroyImmediate(s.gameObject);
                Object.DestroyImmediate(spawner.gameObject);
                Object.DestroyImmediate(light.gameObject);
                Object.DestroyImmediate(smoke);
            }
        }

        // ── Map ──

        private static Minimap Map => Minimap.instance;

        [Fact]
        public void TabClosesMap_TabOnTheLargeMap_ClosesItWithoutOpeningTheInventory()
        {
            Gui.Hide();
            try
            {
                Map.SetMapMode(Minimap.MapMode.Large);
                ZInput.SetButton("Inventory", true);
                Host.Host.Step(2);
                // Tab on the large map shrinks it to small, and the same press does not also open
                // the inventory.
                Assert.Equal(Minimap.MapMode.Small, Map.m_mode);
                Assert.False(InventoryGui.IsVisible());

                ZInput.SetButton("Inventory", false);
                // With the setting off, Tab leaves the large map open.
                PlayerModule.TabClosesMap.Value = false;
                Map.SetMapMode(Minimap.MapMode.Large);
                ZInput.SetButton("Inventory", true);
                Host.Host.Step(2);
                Assert.Equal(Minimap.MapMode.Large, Map.m_mode);
            }
            finally
            {
                PlayerModule.TabClosesMap.Value = true;
                ZInput.SetButton("Inventory", false);
                Map.SetMapMode(Minimap.MapMode.Small);
                Gui.Hide();
                Host.Host.Step(1);
            }
        }

        [Fact]
        public void PinZoomSize_ZoomedIn_PinsGrowWithTheZoom()
        {
            var pin = Map.AddPin(new Vector3(10f, 0f, 10f), Minimap.PinType.Icon4, "집", false, false);
            // Saves the zoom so finally can put it back.
            float zoom = Map.m_largeZoom;
            try
            {
                Map.SetMapMode(Minimap.MapMode.Large);
                Map.m_largeZoom = 0.05f;
                Host.Host.Step(2);
                // At zoom 0.05 the pin is 64 wide; at 0.5 it is 12.8.
                Assert.Equal(64f, pin.m_uiElement.rect.size.x, 1);
                Map.m_largeZoom = 0.5f;
                Host.Host.Step(2);
                Assert.Equal(12.8f, pin.m_uiElement.rect.size.x, 1);

                PlayerModule.PinZoomSize.Value = false;
                // Leaving the large map and opening it again lays the pins out again with the
                // setting off, at the fixed 32.
                Map.SetMapMode(Minimap.MapMode.Small);
                Map.SetMapMode(Minimap.MapMode.Large);
                Host.Host.Step(2);
                Assert.Equal(32f, pin.m_uiElement.rect.size.x, 1);
            }
            finally
            {
                PlayerModule.PinZoomSize.Value = true;
                Map.m_largeZoom = zoom;
                Map.SetMapMode(Minimap.MapMode.Small);
                Map.RemovePin(pin);
            }
        }

        [Fact]
        public void DungeonPins_WalkingUpToAnEntrance_PinsItOnceByName()
        {
            // The location is at (600, 0, 600) and its door sits 10 m further along z, at 610. The
            // pin should land on the door.
            var loc = new GameObject("Crypt2").AddComponent<Location>();
            loc.transform.position = new Vector3(600f, 0f, 600f);
            var door = new GameObject("door").AddComponent<Teleport>();
            door.transform.SetParent(loc.transform, false);
            door.transform.localPosition = new Vector3(0f, 0f, 10f);
            // The door text is a localization key. It is mapped here so the pin's name can be
            // checked as "지하 묘지".
            door.m_enterText = "$location_crypt";
            Localization.instance.m_translations["location_crypt"] = "지하 묘지";
            int before = Map.m_pins.Count;
            try
            {
                // 70 m short of the door: too far, so no pin yet.
                Me.transform.position = new Vector3(600f, 0f, 540f);
                Host.Host.Wait(1.1f);
                Assert.Equal(before, Map.m_pins.Count);

                // 30 m from the door, close enough to pin it.
                Me.transform.position = new Vector3(600f, 0f, 580f);
                Host.Host.Wait(1.1f);
                var pin = Assert.Single(Map.m_pins.Skip(before));
                Assert.Equal("지하 묘지", pin.m_name);
                Assert.Equal(610f, pin.m_pos.z, 1);

                // After its pin is removed, the entrance is not pinned again, so each entrance is
                // pinned once.
                Map.RemovePin(pin);
                Host.Host.Wait(1.1f);
                Assert.Equal(before, Map.m_pins.Count);
            }
            finally
            {
                Object.DestroyImmediate(loc.gameObject);
                Me.transform.position = Vector3.zero;
            }
        }

        [Fact]
        public void ExploreRadius_WalkingSomewhereNew_ClearsTheMultipliedRadius()
        {
            // A map cell 250 m east of where the player stands (16 m a cell).
            bool Explored(Vector3 at) =>
                Map.m_explored[Mathf.FloorToInt(at.z / Map.m_pixelSize + Map.m_textureSize / 2f) * Map.m_textureSize + Mathf.FloorToInt((at.x + 250f) / Map.m_pixelSize + Map.m_textureSize / 2f)];
            try
            {
                var a = new Vector3(-1500f, 0f, 1500f);
                Me.transform.position = a;
                Host.Host.Step(2);
                // With the default multiplier of 3, reveal reaches the cell 250 m away.
                Assert.True(Explored(a));

                // With a multiplier of 1, a new spot 3000 m south no longer clears that far cell.
                PlayerModule.ExploreMult.Value = 1f;
                var b = new Vector3(-1500f, 0f, -1500f);
                Me.transform.position = b;
                Host.Host.Step(2);
                Assert.False(Explored(b));
            }
            finally
            {
                PlayerModule.ExploreMult.Value = 3f;
                Me.transform.position = Vector3.zero;
                Host.Host.Step(1);
            }
        }

        [Fact]
        public void DemistRange_PieceAndCarriedDemisters_ReachTheirMultipliedRange()
        {
            // Builds a demister with a child force field of range 10. A Piece component marks it
            // as a built demister; without one it is a carried one.
            Demister Make(bool piece)
            {
                var go = new GameObject(piece ? "demister_piece" : "wisp_light");
                if (piece) go.AddComponent<Piece>();
                var field = new GameObject("field").AddComponent<UnityEngine.ParticleSystemForceField>();
                field.endRange = 10f;
                field.transform.SetParent(go.transform, false);
                return go.AddComponent<Demister>();
            }
            var fountain = Make(true);
            var light = Make(false);
            try
            {
                // With both multipliers at 1.5, both demisters reach 10 × 1.5 = 15.
                Assert.Equal(15f, fountain.m_forceField.endRange, 2);
                Assert.Equal(15f, light.m_forceField.endRange, 2);
                PlayerModule.DemistItemMult.Value = 3f;
                // The item multiplier changes only the carried one: 10 × 3 = 30. The piece stays
                // at 15.
                Assert.Equal(30f, light.m_forceField.endRange, 2);
                Assert.Equal(15f, fountain.m_forceField.endRange, 2);
                PlayerModule.DemistOn.Value = false;
                // With the feature off, the piece returns to its own 10.
                Assert.Equal(10f, fountain.m_forceField.endRange, 2);
            }
            finally
            {
                PlayerModule.DemistOn.Value = true;
                // Restores 1.5, the multiplier the other tests expect.
                PlayerModule.DemistItemMult.Value = 1.5f;
                Object.DestroyImmediate(fountain.gameObject);
                Object.DestroyImmediate(light.gameObject);
            }
        }
    }
}
