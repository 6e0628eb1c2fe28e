/*
 * Builds small bases of benches, chests and recipes in the live game host, far out at (3000, 0,
 * 3000). It then drives the inventory window by clicks and buttons to check base crafting, pulling
 * materials from chests, repair, the recipe list and its search, deposit, the spawn picker and
 * slot locks. The constructor moves the player to the site and empties the bag. Every object and
 * recipe a case makes is recorded in _made and _recipes, so Dispose can take it out of the object
 * database and restore the known recipes, the player's position and the craft duration. Cases go
 * through Tab, Row and Craft, which wait game time so the window sees what was just built.
 */
using System;
using System.Collections.Generic;
using Meldador.Storage;
using UnityEngine;
using Xunit;
using static Meldador.Tests.World;

namespace Meldador.Tests
{
    /// <summary>
    /// Classes in the "Host" collection never run in parallel, so each case has the shared game
    /// host and local player to itself.
    /// </summary>
    [Collection("Host")]
    public class StorageTests : IDisposable
    {
        // Each test builds its base far from the others' and takes it down again.
        private static readonly Vector3 Site = new Vector3(3000f, 0f, 3000f);
        /// <summary>
        /// Everything created here; Dispose removes these from ObjectDB's items before destroying
        /// them, and dropped item objects are added as well.
        /// </summary>
        private readonly List<UnityEngine.Object> _made = new List<UnityEngine.Object>();
        private readonly List<Recipe> _recipes = new List<Recipe>();
        /// <summary>
        /// Where the player stood before the constructor moved them to Site; Dispose puts them back
        /// there.
        /// </summary>
        private readonly Vector3 _home;

        public StorageTests()
        {
            Gui.Hide();
            ClearBag();
            _home = Me.transform.position;
            Me.transform.position = Site;
        }

        /// <summary>
        /// The window is hidden before its benches and chests are destroyed, and the craft duration
        /// is set back to 2 because one case shortens it.
        /// </summary>
        public void Dispose()
        {
            Gui.Hide();
            Gui.m_craftDuration = 2f;
            ClearBag();
            ObjectDB.instance.m_items.RemoveAll(go => _made.Contains(go));
            foreach (var o in _made) if (o != null) UnityEngine.Object.Destroy(o);
            foreach (var r in _recipes)
            {
                ObjectDB.instance.m_recipes.Remove(r);
                Me.m_knownRecipes.Remove(r.m_item.m_itemData.m_shared.m_name);
            }
            Me.transform.position = _home;
            ZNet.instance.m_peers.RemoveAll(p => p.m_uid == Remote);
            // Lets over two seconds of game time pass after the fake peer is removed, before the
            // next case starts.
            Host.Host.Wait(2.1f);
        }

        /// <summary>
        /// Uid of the fake remote peer; the RPC hook records only calls aimed at it, and Dispose
        /// removes any peer with it.
        /// </summary>
        private const long Remote = 77L;

        /// <summary>An item kind the world knows (its prefab in the object database, so chests keep it).</summary>
        private ItemDrop Kind(string name, int maxStack = 50, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            // The object is inactive from the start, so the prefab never acts in the scene, and
            // FindObjectsByType with FindObjectsInactive.Exclude never returns it.
            var go = new GameObject(name.TrimStart('$'));
            go.SetActive(false);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = maxStack };
            // The drop prefab is the object itself, which the next line registers in the object
            // database.
            drop.m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
            _made.Add(go);
            return drop;
        }

        private static ItemDrop.ItemData Of(ItemDrop kind, int stack)
        {
            // Cloned so that every stack is its own ItemData, and setting m_stack leaves the
            // kind's template alone.
            var it = kind.m_itemData.Clone();
            it.m_stack = stack;
            return it;
        }

        /// <summary>A piece the player has built at an offset from the site.</summary>
        private GameObject Build(string name, float dx, float dz)
        {
            var go = new GameObject(name);
            go.transform.position = Site + new Vector3(dx, 0f, dz);
            go.AddComponent<ZNetView>();
            // The creator is the local player's ID, as for a piece the player built.
            go.AddComponent<Piece>().SetCreator(Me.GetPlayerID());
            _made.Add(go);
            return go;
        }

        private CraftingStation Bench(float dx, float dz, string name = "$piece_workbench")
        {
            var st = Build("bench", dx, dz).AddComponent<CraftingStation>();
            st.m_name = name;
            return st;
        }

        private Container Chest(float dx, float dz, params ItemDrop.ItemData[] items)
        {
            var c = Build("chest", dx, dz).AddComponent<Container>();
            // AddItem without a position puts each stack wherever the chest's inventory finds
            // room.
            foreach (var it in items) c.GetInventory().AddItem(it);
            return c;
        }

        private Recipe Recipe(ItemDrop makes, CraftingStation station, params (ItemDrop kind, int n)[] needs)
        {
            // Each recipe goes into ObjectDB's recipes and, by item name, into the player's known
            // recipes; Dispose takes it out of both.
            var r = new Recipe { m_item = makes, m_craftingStation = station };
            r.m_resources = Array.ConvertAll(needs, x => new Piece.Requirement { m_resItem = x.kind, m_amount = x.n });
            ObjectDB.instance.m_recipes.Add(r);
            _recipes.Add(r);
            Me.m_knownRecipes.Add(makes.m_itemData.m_shared.m_name);
            return r;
        }

        /// <summary>Tab inside the base: the inventory with the combined chest window (after the base's benches,
        /// looked at each second, include the ones just built).</summary>
        private static void Tab()
        {
            // More than a second of game time passes first, since the base's benches are looked at
            // once a second and a bench just built would otherwise be missed.
            Host.Host.Wait(1.1f);
            OpenInventory();
        }

        private static InventoryGui.RecipeRow Row(Recipe r) => Gui.m_availableRecipes.Find(x => x.Recipe == r);

        /// <summary>Clicks the recipe's row, then the craft button, and lets the craft time run.</summary>
        private static void Craft(Recipe r)
        {
            // The row's button selects the recipe, then the craft button starts the craft, which
            // only finishes after m_craftDuration.
            Row(r).InterfaceElement.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Gui.m_craftButton.onClick.Invoke();
            Host.Host.Wait(Gui.m_craftDuration + 0.1f);
        }

        private static int Count(Inventory inv, ItemDrop kind) => inv.CountItems(kind.m_itemData.m_shared.m_name);

        [Fact]
        public void BaseCrafting_TheBestBenchOfTheBaseIsLentForRecipesNeedingItsLevel()
        {
            // Two benches: the one at (0, 5) has no extension, the one at (10, 0) gets one
            // attached.
            Bench(0f, 5f);
            var best = Bench(10f, 0f);
            best.m_attachedExtensions.Add(Build("extension", 11f, 0f));
            Chest(2f, 2f);
            var wood = Kind("$item_wood");
            var bow = Kind("$item_bow", 1);
            var r = Recipe(bow, best, (wood, 3));
            // Only a bench at station level 2 serves this recipe, so the plain bench would not do.
            r.m_minStationLevel = 2;
            Put(Of(wood, 3), 0, 1);

            Tab();
            Assert.True(Plugin.Window.IsOpen);
            // The player stands at no bench, yet the recipe is offered through the base's best
            // bench.
            Assert.Null(Me.GetCurrentCraftingStation());
            Assert.True(Row(r).CanCraft);
            Craft(r);

            Assert.Equal(1, Count(Bag, bow));
            Assert.Equal(0, Count(Bag, wood));
        }

        [Fact]
        public void CraftFromChests_WaitsForTheChestOwnersAnswer_ThenTakesTheBagFirst()
        {
            // A fake peer is registered, and every routed call aimed at it is recorded instead of
            // being sent.
            ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = Remote });
            var asked = new List<string>();
            var remote = ZRoutedRpc.instance.m_remote;
            ZRoutedRpc.instance.m_remote = (target, method, args) => { if (target == Remote) asked.Add(method); };
            try
            {
                Bench(0f, 0f);
                var wood = Kind("$item_wood");
                var club = Kind("$item_club", 1);
                var chest = Chest(3f, 0f, Of(wood, 5));
                chest.m_nview.GetZDO().SetOwner(Remote);
                // Needs 4 wood: 2 are in the bag and 5 are in the chest owned by the remote peer.
                var r = Recipe(club, null, (wood, 4));
                Put(Of(wood, 2), 0, 1);

                Tab();
                Assert.True(Row(r).CanCraft);
                // The craft time runs out before the owner answers: the craft waits.
                Gui.m_craftDuration = 0.5f;
                Craft(r);
                // Nothing is made and the bag still holds its 2 wood, while the chest's owner has
                // been asked to open it.
                Assert.Equal(0, Count(Bag, club));
                Assert.Equal(2, Count(Bag, wood));
                Assert.Contains("RPC_RequestOpen", asked);

                // The owner hands the chest over and answers.
                chest.m_nview.GetZDO().SetOwner(ZNet.GetUID());
                chest.m_nview.InvokeRPC(ZNet.GetUID(), "RPC_OpenResponse", true);
                Host.Host.Step(2);
                Assert.Equal(1, Count(Bag, club));
                // The 4 wood came first from the bag (2), then from the chest (2), leaving 5 − 2 =
                // 3 in the chest.
                Assert.Equal(0, Count(Bag, wood));
                Assert.Equal(3, Count(chest.GetInventory(), wood));
            }
            finally { ZRoutedRpc.instance.m_remote = remote; }
        }

        [Fact]
        public void MaterialPool_TakesTheBagFirst_ThenTheNearestChest_SkippingLockedSlots()
        {
            Bench(0f, 0f);
            var stone = Kind("$item_stone");
            var wall = Kind("$item_wall", 1);
            // The far chest is made before the near one, so taking from the near chest first
            // follows distance (2 m against 8 m), not the order of creation.
            var far = Chest(8f, 0f, Of(stone, 3));
            var near = Chest(2f, 0f, Of(stone, 3));
            var r = Recipe(wall, null, (stone, 6));
            Put(Of(stone, 2), 0, 1);
            Put(Of(stone, 5), 4, 2);
            // Locks the slot at (4, 2); Toggle flips the lock, so the finally flips it back.
            SlotLocks.Toggle(4, 2);
            try
            {
                Tab();
                Craft(r);

                // 6 stone: 2 from the bag's unlocked slot, 3 from the near chest and 1 from the
                // far chest, leaving 2 in the far chest and the locked 5 in the bag.
                Assert.Equal(1, Count(Bag, wall));
                Assert.Equal(5, Count(Bag, stone));
                Assert.Equal(0, Count(near.GetInventory(), stone));
                Assert.Equal(2, Count(far.GetInventory(), stone));
            }
            finally { SlotLocks.Toggle(4, 2); }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Repair_AtTheBaseBench_OnOpenOrByTheButton(bool autoRepair)
        {
            var bench = Bench(0f, 0f);
            Chest(2f, 2f);
            var axe = Kind("$item_axe", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // The axe wears, has its recipe at the base's bench, and starts at durability 10.
            axe.m_itemData.m_shared.m_useDurability = true;
            Recipe(axe, bench, (Kind("$item_flint"), 1));
            var worn = Put(Of(axe, 1), 0, 0);
            worn.m_durability = 10f;
            // The player module's auto-repair setting is set for this case and put back in
            // finally.
            var auto = Meldador.Convenience.PlayerModule.AutoRepair;
            bool was = auto.Value;
            auto.Value = autoRepair;
            try
            {
                Tab();
                // With auto-repair off, opening changes nothing, so the repair button must be
                // visible and clicked; with it on, opening alone has to bring durability to 100.
                if (!autoRepair)
                {
                    Assert.Equal(10f, worn.m_durability);
                    Assert.True(Gui.m_repairButton.gameObject.activeSelf);
                    Gui.m_repairButton.onClick.Invoke();
                }
                Assert.Equal(100f, worn.m_durability);
            }
            finally { auto.Value = was; }
        }

        /// <summary>
        /// The anchored position of a row's element, used to compare where rows stand.
        /// </summary>
        private static Vector2 At(Recipe r) => ((RectTransform)Row(r).InterfaceElement.transform).anchoredPosition;

        [Fact]
        public void RecipeList_IsSorted_WhatCanBeMadeFirst()
        {
            var bench = Bench(0f, 0f);
            Chest(2f, 2f);
            var wood = Kind("$item_wood");
            // Iron is never put anywhere, so the shield cannot be made while the stool can.
            var cannot = Recipe(Kind("$item_shield", 1), bench, (Kind("$item_iron"), 1));
            var can = Recipe(Kind("$item_stool", 1), bench, (wood, 1));
            Put(Of(wood, 1), 0, 1);

            Tab();
            Assert.True(Gui.m_availableRecipes.IndexOf(Row(can)) < Gui.m_availableRecipes.IndexOf(Row(cannot)));
            // The craftable row comes earlier in the list and stands higher in the panel, since a
            // larger anchored y is further up.
            Assert.True(At(can).y > At(cannot).y);
        }

        [Fact]
        public void DroppingMaterials_GreysTheRecipeRowInPlace()
        {
            var bench = Bench(0f, 0f);
            Chest(2f, 2f);
            var wood = Kind("$item_wood");
            var club = Recipe(Kind("$item_club", 1), bench, (wood, 2));
            var bow = Recipe(Kind("$item_bow", 1), bench, (wood, 3));
            // 3 wood spread over two slots: enough for the bow (3) and for the club (2).
            Put(Of(wood, 2), 0, 1);
            Put(Of(wood, 1), 1, 1);
            Tab();
            // Kept to show later that the same element is still in use.
            var row = Row(bow).InterfaceElement;
            Assert.True(Row(bow).CanCraft);
            Assert.Equal(bow, Gui.m_availableRecipes[0].Recipe);

            // One wood is picked up and dropped on the ground.
            Click(Gui.m_playerGrid, 1, 1);
            Gui.OnDropOutside();
            // The dropped wood is found among active ItemDrops (the inactive kind prefabs are left
            // out) and handed to Dispose to destroy.
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (d.m_itemData.m_shared.m_name == "$item_wood") _made.Add(d.gameObject);

            // Greyed where it stands: no rebuild, which would sort it below the club.
            Assert.Equal(bow, Gui.m_availableRecipes[0].Recipe);
            Assert.Same(row, Row(bow).InterfaceElement);
            // Two wood remain, fewer than the bow's 3.
            Assert.False(Row(bow).CanCraft);
            // The name text is no longer white, which is what marks the row as greyed.
            Assert.NotEqual(Color.white, row.transform.Find("name").GetComponent<TMPro.TMP_Text>().color);
        }

        [Fact]
        public void RecipeRows_AreCulledFarOutOfView_SkippedWhenUnchanged_AndPooled()
        {
            var bench = Bench(0f, 0f);
            Chest(2f, 2f);
            var wood = Kind("$item_wood");
            var recipes = new List<Recipe>();
            // Thirty recipes, all makeable from the one wood, so the list is longer than the panel
            // shows.
            for (int i = 0; i < 30; i++) recipes.Add(Recipe(Kind("$item_thing" + i, 1), bench, (wood, 1)));
            Put(Of(wood, 1), 0, 1);
            Tab();
            var rows = Gui.m_availableRecipes;
            Assert.True(rows[0].InterfaceElement.activeSelf);
            // The first row is active, while the last, far below the view, is culled.
            Assert.False(rows[rows.Count - 1].InterfaceElement.activeSelf);

            var before = recipes.ConvertAll(r => Row(r).InterfaceElement);
            Gui.m_tabCraft.onClick.Invoke();
            // Clicking the tab already shown leaves the list unchanged, so every recipe keeps its
            // element.
            Assert.Equal(before, recipes.ConvertAll(r => Row(r).InterfaceElement));

            Gui.m_tabUpgrade.onClick.Invoke();
            Gui.m_tabCraft.onClick.Invoke();
            var after = recipes.ConvertAll(r => Row(r).InterfaceElement);
            // Switching tabs rebuilds the rows: each recipe gets a different element than before,
            // but all come from the same set, so the elements are reused.
            Assert.NotEqual(before, after);
            Assert.Equal(new HashSet<GameObject>(before), new HashSet<GameObject>(after));
        }

        /// <summary>One OnGUI pass with the given event, then a repaint.</summary>
        private static void OnGui(Event e)
        {
            // The event is handled in one frame, then replaced by a repaint so later frames do not
            // see it again.
            Event.current = e;
            Host.Host.Step(1);
            Event.current = new Event { type = EventType.Repaint };
            Host.Host.Step(1);
        }

        [Fact]
        public void RecipeSearch_FiltersByName_AndAddsUnknownRecipesOfTheBasesStations()
        {
            var forge = Bench(0f, 0f, "$piece_forge");
            Chest(2f, 2f);
            var copper = Kind("$item_copper");
            var known = Recipe(Kind("$item_sword_bronze", 1), forge, (copper, 1));
            var club = Recipe(Kind("$item_club", 1), forge, (copper, 1));
            var unknown = Recipe(Kind("$item_sword_iron", 1), forge, (copper, 1));
            // Taken out of the known recipes, so this recipe shows up only through the search.
            Me.m_knownRecipes.Remove("$item_sword_iron");
            // The window's layout: the crafting panel with the upgrade tab at its top left.
            var crafting = Gui.m_crafting;
            var tab = (RectTransform)Gui.m_tabUpgrade.transform;
            Vector2 size = crafting.sizeDelta, tabSize = tab.sizeDelta, tabAt = tab.anchoredPosition;
            // A 600 by 600 panel, with the 100 by 40 upgrade tab at (−200, 280) from its centre;
            // finally restores all three.
            crafting.sizeDelta = new Vector2(600f, 600f);
            tab.sizeDelta = new Vector2(100f, 40f);
            tab.anchoredPosition = new Vector2(-200f, 280f);
            try
            {
                Tab();
                // Before searching, the unknown recipe has no row of its own.
                Assert.Null(Row(unknown).Recipe);
                // A click in the field right of the tab (the window's canvas covers the screen, centred), then typing.
                OnGui(new Event { type = EventType.MouseDown, mousePosition = new Vector2(Screen.width * 0.5f - 100f, Screen.height * 0.5f - 300f + 5f) });
                Assert.True(CraftSearch.Focused);
                foreach (char ch in "sword") OnGui(new Event { type = EventType.KeyDown, character = ch });

                // The club does not match "sword", so it is filtered out.
                Assert.Null(Row(club).Recipe);
                Assert.Equal(known, Row(known).Recipe);
                Assert.Contains("(미습득)", Row(unknown).InterfaceElement.transform.Find("name").GetComponent<TMPro.TMP_Text>().text);
                Assert.DoesNotContain("(미습득)", Row(known).InterfaceElement.transform.Find("name").GetComponent<TMPro.TMP_Text>().text);
            }
            finally
            {
                // Escape leaves the field before the window is hidden.
                OnGui(new Event { type = EventType.KeyDown, keyCode = KeyCode.Escape });
                Gui.Hide();
                crafting.sizeDelta = size;
                tab.sizeDelta = tabSize;
                tab.anchoredPosition = tabAt;
            }
        }

        [Fact]
        public void Requirement_OfAnUndiscoveredMaterial_IsMarked()
        {
            var bench = Bench(0f, 0f);
            Chest(2f, 2f);
            var resin = Kind("$item_resin");
            var torch = Kind("$item_torch", 1);
            Recipe(torch, bench, (resin, 2));
            // Resin is made an undiscovered material, as the torch's one requirement.
            Me.m_knownMaterial.Remove("$item_resin");

            Tab();
            // The marker is a child named Meldador_unknown under the first requirement element.
            var mark = Gui.m_recipeRequirementList[0].transform.Find("Meldador_unknown");
            Assert.True(mark.gameObject.activeSelf);
            Assert.Equal("미습득", mark.GetComponent<TMPro.TMP_Text>().text);

            Me.m_knownMaterial.Add("$item_resin");
            // One frame after resin becomes known, the marker is hidden; resin is then made
            // unknown again.
            Host.Host.Step(1);
            Assert.False(mark.gameObject.activeSelf);
            Me.m_knownMaterial.Remove("$item_resin");
        }

        [Fact]
        public void CraftTab_DropsUpgradeRows_TheUpgradeTabKeepsThem()
        {
            var bench = Bench(0f, 0f);
            Chest(2f, 2f);
            var spear = Kind("$item_spear", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // Quality goes up to 3, so a spear in the bag could be upgraded.
            spear.m_itemData.m_shared.m_maxQuality = 3;
            var r = Recipe(spear, bench, (Kind("$item_flint"), 1));
            Put(Of(spear, 1), 0, 0);

            Tab();
            // The craft tab has exactly one row for the recipe, and that row carries no item, so
            // it is the craft row rather than an upgrade.
            Assert.Equal(new ItemDrop.ItemData[] { null }, Gui.m_availableRecipes.FindAll(x => x.Recipe == r).ConvertAll(x => x.ItemData));

            Gui.m_tabUpgrade.onClick.Invoke();
            // The upgrade tab has the one row for the spear in the bag; the craft tab is selected
            // again afterwards.
            Assert.Single(Gui.m_availableRecipes.FindAll(x => x.Recipe == r && x.ItemData != null));
            Gui.m_tabCraft.onClick.Invoke();
        }

        [Fact]
        public void DepositAll_TellsTheBagOfItsChangesOnce()
        {
            Bench(0f, 0f);
            Chest(2f, 2f);
            // Three kinds in three slots of row 1, with none in row 0.
            Put(Of(Kind("$item_a"), 3), 1, 1);
            Put(Of(Kind("$item_b"), 3), 2, 1);
            Put(Of(Kind("$item_c"), 3), 3, 1);
            Tab();
            int changed = 0;
            Action was = Bag.m_onChanged;
            // The wrapper counts calls and still runs the handler that was there before; finally
            // puts that handler back.
            Bag.m_onChanged = () => { changed++; was?.Invoke(); };
            try
            {
                Bar("Meldador_Deposit").onClick.Invoke();
                Host.Host.Step(2);
                Assert.Empty(Bag.GetAllItems());
                // All three stacks leave in one pass, and the bag's change callback fires once
                // rather than once per item.
                Assert.Equal(1, changed);
            }
            finally { Bag.m_onChanged = was; }
        }

        private static UnityEngine.UI.Button Bar(string name)
        {
            // Searches inactive buttons too, and returns null when no button has the name.
            foreach (var b in Gui.GetComponentsInChildren<UnityEngine.UI.Button>(true))
                if (b.name == name) return b;
            return null;
        }

        [Fact]
        public void ChestBuiltInTheBase_IsInTheWindowAtOnce()
        {
            Bench(0f, 0f);
            Chest(2f, 2f);
            Tab();
            Assert.Equal("기지 상자 1개", Gui.m_containerName.text);
            Gui.Hide();

            // A second chest is built right after closing and opened with OpenInventory rather
            // than Tab, so without the second of waiting.
            Chest(-2f, 2f);
            OpenInventory();
            Assert.Equal("기지 상자 2개", Gui.m_containerName.text);
        }

        [Fact]
        public void WarmUp_RunsFiveSecondsAfterSpawningIntoAnotherWorld()
        {
            var old = ObjectDB.instance;
            // A fresh database copied from the old one, standing for another world; finally makes
            // the old one the instance again and destroys this one.
            var db = new GameObject("world2").AddComponent<ObjectDB>();
            db.CopyOtherDB(old);
            try
            {
                // Over five seconds pass first, then a log mark is taken, so only output from
                // after the spawn is searched.
                Host.Host.Wait(5.5f);
                int mark = HostFixture.Mark;
                Me.OnSpawned();
                Host.Host.Wait(4.5f);
                // 4.5 s after spawning the warm-up line has not been logged; by 5.5 s it has, with
                // two counts, the second at least 1.
                Assert.DoesNotContain("[통합 창 미리 준비]", HostFixture.Since(mark));
                Host.Host.Wait(1f);
                Assert.Matches(@"\[통합 창 미리 준비\] 글자 \d+개, 코드 [1-9]\d*개", HostFixture.Since(mark));
            }
            finally
            {
                ObjectDB.instance = old;
                UnityEngine.Object.Destroy(db.gameObject);
            }
        }

        /// <summary>Wild meadows far from any base, a spawn system with one monster (chance 0 %) and its trophy.</summary>
        private (ItemDrop trophy, SpawnSystem.SpawnData entry) Wilds()
        {
            // Far from the base site at (−3000, 0, 3000), with a 400-wide heightmap under the
            // player.
            var wild = new Vector3(-3000f, 0f, 3000f);
            Me.transform.position = wild;
            var ground = new GameObject("ground");
            ground.transform.position = wild;
            ground.AddComponent<Heightmap>().m_width = 400f;
            _made.Add(ground);
            var trophy = Kind("$item_trophy_lox", 1, ItemDrop.ItemData.ItemType.Trophy);
            var mob = new GameObject("Lox");
            // The monster prefab is inactive, and its only drop is the trophy.
            mob.SetActive(false);
            mob.AddComponent<Character>().m_name = "$enemy_lox";
            mob.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy.gameObject });
            _made.Add(mob);
            // With a spawn chance of 0, this monster spawns only when picked.
            var entry = new SpawnSystem.SpawnData { m_prefab = mob, m_spawnChance = 0f };
            var sys = new GameObject("spawns");
            sys.transform.position = wild;
            var list = sys.AddComponent<SpawnSystemList>();
            list.m_spawners.Add(entry);
            sys.AddComponent<SpawnSystem>().m_spawnLists.Add(list);
            _made.Add(sys);
            return (trophy, entry);
        }

        /// <summary>
        /// The pick stored on the player's ZDO; 0 means nothing is picked.
        /// </summary>
        private static int Pick => Me.GetComponent<ZNetView>().GetZDO().GetInt(SpawnPicker.KeyPick);

        [Fact]
        public void SpawnPicker_TabOutsideABase_ShowsTheBiomesTrophies_AClickPicks_AgainBiomeChangeOrDeathUnpicks()
        {
            var (trophy, _) = Wilds();
            OpenInventory();
            var grid = Gui.m_containerGrid;
            var shown = grid.GetInventory().GetAllItems();
            // Outside a base, the container grid shows one item: the trophy of the biome's only
            // monster.
            Assert.Single(shown);
            Assert.Equal("$item_trophy_lox", shown[0].m_shared.m_name);

            int mark = HostFixture.Mark;
            Click(grid, 0, 0);
            // The pick is the stable hash of the monster prefab's name, and a message is logged.
            Assert.Equal("Lox".GetStableHashCode(), Pick);
            Assert.Contains("더 자주 나옵니다", HostFixture.Since(mark));
            Host.Host.Step(1);
            Assert.Contains("(고름)", grid.m_elements[0].m_tooltip.m_topic);

            // A second click on the same trophy unpicks it.
            Click(grid, 0, 0);
            Assert.Equal(0, Pick);

            // Walking into another biome unpicks.
            Click(grid, 0, 0);
            Assert.NotEqual(0, Pick);
            var forest = new GameObject("forest");
            // 300 m north, in the black forest; the player spends one frame there and then comes
            // back.
            forest.transform.position = new Vector3(-3000f, 0f, 3300f);
            forest.AddComponent<Heightmap>().m_biome = Heightmap.Biome.BlackForest;
            _made.Add(forest);
            Vector3 wild = Me.transform.position;
            Me.transform.position = forest.transform.position;
            Host.Host.Step(1);
            Me.transform.position = wild;
            Assert.Equal(0, Pick);

            // Death unpicks too.
            Click(grid, 0, 0);
            Assert.NotEqual(0, Pick);
            float health = Me.m_health;
            // Health is set to 0 for one frame, then restored.
            Me.m_health = 0f;
            Host.Host.Step(1);
            Me.m_health = health;
            Assert.Equal(0, Pick);
        }

        [Fact]
        public void SpawnPicker_APickedMonsterSpawnsAtFullChanceNearThePlayer()
        {
            var (_, entry) = Wilds();
            int Spawned() => Character.s_characters.FindAll(c => c.m_name == "$enemy_lox").Count;
            try
            {
                OpenInventory();
                // Over four seconds pass with nothing picked, so the chance of 0 spawns nothing.
                Host.Host.Wait(4.1f);
                Assert.Equal(0, Spawned());

                Click(Gui.m_containerGrid, 0, 0);
                Host.Host.Wait(4.1f);
                Assert.Equal(1, Spawned());
                // One Lox has spawned after picking, and the entry's own chance is still 0, so
                // picking leaves the spawn data alone.
                Assert.Equal(0f, entry.m_spawnChance);
            }
            finally
            {
                // Unpicks if a pick remains, then destroys every Lox that spawned.
                if (Pick != 0) Click(Gui.m_containerGrid, 0, 0);
                foreach (var c in Character.s_characters.FindAll(c => c.m_name == "$enemy_lox")) UnityEngine.Object.Destroy(c.gameObject);
            }
        }

        [Fact]
        public void AltClick_LocksASlot_ShowsTheIcon_AndKeepsTheItemInPlace()
        {
            Gui.Hide();
            ClearBag();
            Put(Item("돌"), 2, 1);
            OpenInventory();
            var grid = Gui.m_playerGrid;
            // Cells are in row order, so (2, 1) is at index width + 2.
            var cell = grid.m_elements[1 * grid.m_width + 2];
            Input.SetKey(KeyCode.LeftAlt, true);
            try
            {
                // One frame with Alt held, so the game sees the key before the clicks.
                Host.Host.Step(1);
                grid.OnLeftDown(cell.m_button);
                grid.OnLeftClick(cell.m_button);
                Assert.True(SlotLocks.IsLocked(2, 1));
                Assert.Equal("2,1", CharStore.Get("slotlocks"));
                Assert.True(cell.transform.Find("LanremexLock").gameObject.activeSelf);
                // The lock icon shows and nothing was taken up to drag, so the item stays in its
                // slot.
                Assert.Null(Gui.m_dragGo);

                // A press alone unlocks the slot again.
                grid.OnLeftDown(cell.m_button);
                Assert.False(SlotLocks.IsLocked(2, 1));
                Assert.False(cell.transform.Find("LanremexLock").gameObject.activeSelf);
            }
            finally { Input.SetKey(KeyCode.LeftAlt, false); }
        }
    }
}
