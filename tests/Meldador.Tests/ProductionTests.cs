/*
 * Integration tests for the production stations: smelters, kilns, windmills, fermenters, beehives,
 * sap collectors, cooking stations, fuel users, wisp spawners, ballistas, taming, breeding and
 * crop growth. Each test builds a private Base, which registers prefabs and item kinds with
 * ObjectDB and ZNetScene and places player-built chests and stations around a workbench. The test
 * then advances the shared host clock with Host.Host.Wait and checks chest contents, dropped items
 * or ZDO values. Settings are changed through With or a try/finally and always restored. Dispose
 * unregisters and destroys everything near the base, so later tests in the serial "Host"
 * collection start clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meldador.Convenience;
using UnityEngine;
using Xunit;
using static Meldador.Tests.World;
using Object = UnityEngine.Object;

namespace Meldador.Tests
{
    /// <summary>
    /// Tests in the "Host" collection run one after another, so the static base counter, the shared
    /// host clock and the config entries these tests change are never touched by two tests at once.
    /// </summary>
    [Collection("Host")]
    public class ProductionTests
    {
        /// <summary>
        /// Incremented once per Base; it places each new base further along the x axis.
        /// </summary>
        private static int _bases;

        /// <summary>A base of its own, far from the player and from other tests' bases: a workbench
        /// the player built, with what the test puts in it; Dispose takes it all away again.</summary>
        private sealed class Base : IDisposable
        {
            /// <summary>
            /// Pre-increment, so the first base sits at (400,0,300) and the second at (500,0,300).
            /// Bases are 100 apart, so Near's 60 unit radius never reaches a neighbouring base's
            /// items.
            /// </summary>
            public readonly Vector3 At = new Vector3(300f + 100f * ++_bases, 0f, 300f);
            /// <summary>
            /// Everything created here, including the prefab holder; Dispose destroys the whole
            /// list.
            /// </summary>
            private readonly List<GameObject> _made = new List<GameObject>();
            // Prefabs sit under an inactive holder, so they wake only as the clones made of them.
            private readonly GameObject _prefabs = new GameObject("prefabs");

            /// <summary>
            /// The holder is deactivated before any prefab is parented to it, so no prefab's
            /// components wake up. It goes into _made first, so Dispose destroys it only after
            /// walking its children.
            /// </summary>
            public Base()
            {
                _prefabs.SetActive(false);
                _made.Add(_prefabs);
                // A player-built crafting station at the base's origin, which every other offset
                // is measured from.
                Built("workbench", Vector3.zero).AddComponent<CraftingStation>();
            }

            /// <summary>A networked object the player built, at an offset from the bench.</summary>
            public GameObject Built(string name, Vector3 offset)
            {
                // Net places the object and tracks it for cleanup. The Piece records the local
                // player as creator, which the output-routing test uses to tell built chests from
                // unbuilt ones.
                var go = Net(name, offset);
                go.AddComponent<Piece>().SetCreator(Me.GetPlayerID());
                return go;
            }

            /// <summary>
            /// A networked object that is not marked as player-built, placed at At plus the offset
            /// and destroyed on Dispose.
            /// </summary>
            public GameObject Net(string name, Vector3 offset)
            {
                var go = new GameObject(name);
                go.transform.position = At + offset;
                go.AddComponent<ZNetView>();
                _made.Add(go);
                return go;
            }

            /// <summary>A prefab the scene knows by name.</summary>
            public GameObject Prefab(string name)
            {
                // Parented under the inactive holder and added to ZNetScene's prefab list, so
                // lookups by name find it. Dispose removes it from that list again.
                var go = new GameObject(name);
                go.transform.SetParent(_prefabs.transform);
                ZNetScene.instance.m_prefabs.Add(go);
                return go;
            }

            /// <summary>A networked object made from its prefab (whose component <typeparamref name="T"/> is set up first).</summary>
            public T Placed<T>(string name, Vector3 offset, Action<T> setup = null) where T : Component
            {
                // The prefab gets its ZNetView and component, and setup runs on the prefab's
                // component before cloning, so the clone starts with the values setup gave. Only
                // the clone is added to _made; the prefab goes away with its holder.
                var prefab = Prefab(name);
                prefab.AddComponent<ZNetView>();
                setup?.Invoke(prefab.AddComponent<T>());
                var go = Object.Instantiate(prefab, At + offset, Quaternion.identity);
                _made.Add(go);
                return go.GetComponent<T>();
            }

            /// <summary>An item kind the world knows: in the object database and the scene's prefabs.</summary>
            public ItemDrop Kind(string prefab, string token, int maxStack = 50)
            {
                // The drop prefab points back to itself through m_dropPrefab, and it is listed in
                // ObjectDB's items so an item with this token can be spawned or stacked like any
                // other.
                var drop = Prefab(prefab).AddComponent<ItemDrop>();
                drop.m_itemData = Item(token, maxStack: maxStack);
                drop.m_itemData.m_dropPrefab = drop.gameObject;
                ObjectDB.instance.m_items.Add(drop.gameObject);
                return drop;
            }

            /// <summary>
            /// Chests are Private and player-built by default, the kind the tests expect output to
            /// go into. Each (kind, n) pair becomes one added stack.
            /// </summary>
            public Container Chest(Vector3 offset, params (ItemDrop kind, int n)[] items)
            {
                var box = Built("chest", offset).AddComponent<Container>();
                box.m_privacy = Container.PrivacySetting.Private;
                foreach (var (kind, n) in items) Add(box, kind, n);
                return box;
            }

            /// <summary>
            /// Clones the kind's item data so the chest owns its own stack. Adding 50 and 49 of a
            /// kind with max stack 50 gives two stacks, 99 in all.
            /// </summary>
            public static void Add(Container box, ItemDrop kind, int n)
            {
                var it = kind.m_itemData.Clone();
                it.m_stack = n;
                box.GetInventory().AddItem(it);
            }

            /// <summary>
            /// Cleanup runs in a fixed order.
            /// </summary>
            public void Dispose()
            {
                // Prefabs are unregistered while the holder still exists, because the next line
                // destroys the holder and its children.
                foreach (Transform t in _prefabs.transform) { ObjectDB.instance.m_items.Remove(t.gameObject); ZNetScene.instance.m_prefabs.Remove(t.gameObject); }
                foreach (var go in _made) Object.DestroyImmediate(go);
                // Loose drops are not in _made, so any ItemDrop within 60 units is destroyed too.
                // ToList copies the matches first, so destroying them cannot disturb the walk over
                // s_instances.
                foreach (var d in ItemDrop.s_instances.Where(d => Near(this, d)).ToList()) Object.DestroyImmediate(d.gameObject);
                // One step lets the host process the destruction before the next test runs.
                Host.Host.Step(1);
            }
        }

        /// <summary>
        /// Within 60 units of the base origin; bases 100 apart never overlap.
        /// </summary>
        private static bool Near(Base b, Component c) => (c.transform.position - b.At).magnitude < 60f;

        /// <summary>
        /// Counts by the shared item name, so every stack of that kind in the chest is summed.
        /// </summary>
        private static int Count(Container box, ItemDrop kind) => box.GetInventory().CountItems(kind.m_itemData.m_shared.m_name);

        /// <summary>
        /// The total stack size of loose drops of this kind around the base, so it counts items
        /// rather than drop objects.
        /// </summary>
        private static int Dropped(Base b, ItemDrop kind) =>
            ItemDrop.s_instances.Where(d => d.m_itemData.m_shared.m_name == kind.m_itemData.m_shared.m_name && Near(b, d))
                .Sum(d => d.m_itemData.m_stack);

        /// <summary>
        /// Every station made here sits 3 units east of the bench and is not player-built. The null
        /// fuel passed for the kiln, the windmill and OneOre leaves m_fuelItem null.
        /// </summary>
        private static Smelter NewSmelter(Base b, string name, ItemDrop fuel, params (ItemDrop from, ItemDrop to)[] conv)
        {
            var s = b.Net("smelter", new Vector3(3f, 0f, 0f)).AddComponent<Smelter>();
            s.m_name = name;
            s.m_fuelItem = fuel;
            foreach (var (from, to) in conv) s.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
            return s;
        }

        // PRD-1
        [Fact]
        public void Smelter_BesideAChestOfOreAndCoal_FillsItself_AndItsBarsLandInTheChest()
        {
            // The chest sits 3 units north of the bench, so the smelter at (3,0,0) is about 4.24
            // units from it.
            using var b = new Base();
            var ore = b.Kind("CopperOre", "$item_copperore");
            var coal = b.Kind("Coal", "$item_coal");
            var bar = b.Kind("Copper", "$item_copper");
            var box = b.Chest(new Vector3(0f, 0f, 3f), (ore, 4), (coal, 20));
            var s = NewSmelter(b, "$piece_smelter", coal, (ore, bar));

            // After 2 seconds all 4 ores must have left the chest, and the effective time per bar,
            // m_secPerProduct times AllSpeed, must be 30 seconds to two decimals.
            Host.Host.Wait(2f);
            Assert.Equal(0, Count(box, ore));
            Assert.Equal(30f, s.m_secPerProduct * ProdCfg.AllSpeed.Value, 2);

            // 13 more seconds, 15 in total, must be enough for all 4 bars to be stored in the
            // chest, with none left on the ground.
            Host.Host.Wait(13f);
            Assert.Equal(4, Count(box, bar));
            Assert.Equal(0, Dropped(b, bar));
        }

        // PRD-1: the kiln stops at its stock of charcoal; the windmill skips a flour it has enough of.
        [Theory]
        [InlineData(ProdSmelter.N_Kiln, 99, true)]
        [InlineData(ProdSmelter.N_Kiln, 100, false)]
        [InlineData(ProdSmelter.N_Windmill, 100, false)]
        public void KilnAndWindmill_TakeNoMoreInput_OnceTheChestsHoldTheirStock(string station, int stock, bool takes)
        {
            // Case values: with stock 99 the chest holds 50 + 49 products and the station is
            // expected to take wood. At 100 (50 + 50) it is expected to take none.
            using var b = new Base();
            var input = b.Kind("Wood", "$item_wood");
            var output = b.Kind("Product", "$item_product");
            // Output is added as two stacks because the kind's max stack is 50; stock - 50 is the
            // second stack.
            var box = b.Chest(new Vector3(0f, 0f, 3f), (input, 10), (output, 50), (output, stock - 50));
            NewSmelter(b, station, null, (input, output));

            Host.Host.Wait(2f);
            // Any wood leaving the chest means the station took input.
            Assert.Equal(takes, Count(box, input) < 10);
        }

        /// <summary>A smelter with one ore put in by hand, and what it makes of it.</summary>
        private static ItemDrop OneOre(Base b)
        {
            // The ore is delivered by RPC_AddOre, not from a chest, so these tests see only where
            // the single bar goes.
            var ore = b.Kind("CopperOre", "$item_copperore");
            var bar = b.Kind("Copper", "$item_copper");
            var s = NewSmelter(b, "$piece_smelter", null, (ore, bar));
            s.GetComponent<ZNetView>().InvokeRPC("RPC_AddOre", "CopperOre", false);
            return bar;
        }

        // Output goes to a chest that holds the same item first, else to the nearest; only public chests the player built count.
        [Theory]
        [InlineData("plain", false)]
        [InlineData("far holds the bar", true)]
        [InlineData("near is public", true)]
        [InlineData("near is not built", true)]
        public void Output_GoesToTheChestHoldingTheItem_ElseTheNearestUsable(string how, bool toFar)
        {
            // The smelter is at (3,0,0). The far chest at (-6,0,0) is 9 units from it; the near
            // chest at (4,0,1) is about 1.41 units away.
            using var b = new Base();
            var bar = OneOre(b);
            var far = b.Chest(new Vector3(-6f, 0f, 0f));
            if (how == "far holds the bar") Base.Add(far, bar, 1);
            // In this case the near chest has a ZNetView but no Piece, so it is not marked as
            // player-built.
            var near = how == "near is not built"
                ? b.Net("chest", new Vector3(4f, 0f, 1f)).AddComponent<Container>()
                : b.Chest(new Vector3(4f, 0f, 1f));
            // The near chest is set to Public here; in this case the test expects the bar to go to
            // the far chest instead.
            if (how == "near is public") near.m_privacy = Container.PrivacySetting.Public;

            Host.Host.Wait(5f);
            Assert.Equal(toFar ? 0 : 1, Count(near, bar));
            // The far chest's count includes the one bar pre-seeded in the "far holds the bar"
            // case, so that case expects 2 there.
            Assert.Equal((toFar ? 1 : 0) + (how == "far holds the bar" ? 1 : 0), Count(far, bar));
        }

        /// <summary>The base's only chest belongs to another peer (played by the test, which records what is sent to it).</summary>
        private static void WithRemoteChest(Action<Base, Container, ItemDrop, List<string>> body)
        {
            // Only calls routed to peer 2 are recorded. The previous handler is saved so the
            // finally block can put it back even if the body throws.
            var sent = new List<string>();
            var old = ZRoutedRpc.instance.m_remote;
            ZRoutedRpc.instance.m_remote = (peer, method, args) => { if (peer == 2L) sent.Add(method); };
            try
            {
                // Base is inside try, so it is disposed before the RPC handler is restored and the
                // window is hidden.
                using var b = new Base();
                var box = b.Chest(new Vector3(0f, 0f, 3f));
                // The chest's ZDO is owned by peer 2, so the station sees the base's only chest as
                // held by another peer.
                box.m_nview.GetZDO().SetOwner(2L);
                var bar = OneOre(b);
                body(b, box, bar, sent);
            }
            finally
            {
                ZRoutedRpc.instance.m_remote = old;
                Gui.Hide();
            }
        }

        /// <summary>Peer 2 hands the chest over and answers.</summary>
        private static void Grant(Container box)
        {
            // Ownership is taken first, so the response arrives for a chest the local peer now
            // owns.
            box.m_nview.GetZDO().SetOwner(ZNet.GetUID());
            box.m_nview.InvokeRPC(ZNet.GetUID(), "RPC_OpenResponse", true);
        }

        // PRD-1/PRD-9: output for a chest another peer holds waits while the chest is asked for; the answer goes to the station, not to the window.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Output_ForAnotherPeersChest_IsHeldWhileAsked_ThenStoredOnTheAnswer_OrDropped(bool answered) =>
            WithRemoteChest((b, box, bar, sent) =>
            {
                // After 4 seconds the bar must be held back and the chest requested from peer 2,
                // with nothing on the ground yet.
                Host.Host.Wait(4f);
                Assert.Contains("RPC_RequestOpen", sent);
                Assert.Equal(0, Dropped(b, bar));
                if (!answered)
                {
                    // With no answer, 31 seconds in all must end with the bar dropped near the
                    // base.
                    Host.Host.Wait(27f);
                    Assert.Equal(1, Dropped(b, bar));
                    return;
                }
                Grant(box);
                Host.Host.Wait(2f);
                // An answer the station asked for must store the bar and must not open the
                // inventory window on that chest.
                Assert.NotSame(box, Gui.m_currentContainer);
                Assert.Equal(1, Count(box, bar));
                Assert.Equal(0, Dropped(b, bar));
            });

        // PRD-9: a chest the player opened by hand while it was asked for opens in the window.
        [Fact]
        public void OpenResponse_ForAChestThePlayerOpenedMeanwhile_OpensTheWindow() =>
            WithRemoteChest((b, box, bar, sent) =>
            {
                Host.Host.Wait(2f);
                // The player interacts with the chest themselves before the grant, so this answer
                // is expected to open the window.
                box.Interact(Me, false, false);
                Grant(box);
                Assert.True(InventoryGui.IsVisible());
                Assert.Same(box, Gui.m_currentContainer);
            });

        /// <summary>Runs the test body with a setting changed, then puts it back.</summary>
        private static void With<T>(BepInEx.Configuration.ConfigEntry<T> e, T value, Action body)
        {
            // The old value is read before the change and written back in finally, so a failed
            // assertion cannot leave the setting changed for later tests.
            T old = e.Value;
            e.Value = value;
            try { body(); }
            finally { e.Value = old; }
        }

        // PRD-2
        [Fact]
        public void Fermenter_FillsFromTheChest_ShowsTheTimeLeft_AndItsDrinksLandInTheChest()
        {
            using var b = new Base();
            var mead = b.Kind("MeadBase", "$item_meadbase");
            // Max stack 10, so all 6 drinks from one mead base fit one stack.
            var drink = b.Kind("Mead", "$item_mead", 10);
            var box = b.Chest(new Vector3(0f, 0f, 3f), (mead, 1));
            var f = b.Net("fermenter", new Vector3(3f, 0f, 0f)).AddComponent<Fermenter>();
            f.m_outputPoint = f.transform;
            f.m_conversion.Add(new Fermenter.ItemConversion { m_from = mead, m_to = drink, m_producedItems = 6 });
            // Nested With calls raise the speed to 100 and turn the hover display on, restoring
            // both in reverse order.
            With(ProdCfg.AllSpeed, 100f, () => With(ProdCfg.AllShow, true, () =>
            {
                Host.Host.Wait(3f);
                Assert.Equal(0, Count(box, mead));
                // After 3 seconds the hover text must show the time left, beginning with 2.
                Assert.Contains("(남은 시간: 2", f.GetHoverText());

                Host.Host.Wait(25f);
                Assert.Equal(6, Count(box, drink));
                Assert.Equal(0, Dropped(b, drink));
            }));
        }

        // PRD-3
        [Theory]
        [InlineData(false, 50f, 4)]
        [InlineData(true, 10.5f, 10)]
        public void BeehiveAndSapCollector_WhenFull_EmptyIntoTheChest(bool sap, float seconds, int full)
        {
            // The same honey kind is used for both stations; only the station component changes.
            using var b = new Base();
            var item = b.Kind("Honey", "$item_honey");
            var box = b.Chest(new Vector3(0f, 0f, 3f));
            var go = b.Net("station", new Vector3(3f, 0f, 0f));
            Func<int> level;
            if (sap)
            {
                var s = go.AddComponent<SapCollector>();
                (s.m_spawnItem, s.m_spawnPoint, level) = (item, s.transform, s.GetLevel);
            }
            else
            {
                var h = go.AddComponent<Beehive>();
                (h.m_honeyItem, h.m_spawnPoint, level) = (item, h.transform, h.GetHoneyLevel);
            }
            // At speed 100 the beehive case waits 50 seconds and expects 4 in the chest; the sap
            // case waits 10.5 seconds and expects 10. Both stations must end at level 0.
            With(ProdCfg.AllSpeed, 100f, () =>
            {
                Host.Host.Wait(seconds);
                Assert.Equal(full, Count(box, item));
                Assert.Equal(0, level());
            });
        }

        // PRD-4
        [Fact]
        public void CookingStation_PopsTheCookedMeatOut_BeforeItBurns()
        {
            using var b = new Base();
            var raw = b.Kind("RawMeat", "$item_meat_raw");
            var cooked = b.Kind("CookedMeat", "$item_meat_cooked");
            var coal = b.Kind("Coal", "$item_coal");
            // One slot at the station's own transform. Coal is the over-cooked result, so coal on
            // the ground would mean the meat burned.
            var cs = b.Net("cookingstation", new Vector3(3f, 0f, 0f)).AddComponent<CookingStation>();
            cs.m_slots = new[] { cs.transform };
            cs.m_overCookedItem = coal;
            cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = cooked, m_cookTime = 5f });
            // Raw meat starts in slot 0 at cook time 0. After 14 seconds, with a cook time of 5,
            // exactly one cooked meat must be on the ground and the slot must be empty.
            cs.SetSlot(0, "RawMeat", 0f, CookingStation.Status.NotDone, false, 0L);

            Host.Host.Wait(14f);
            Assert.Equal(1, Dropped(b, cooked));
            Assert.Equal(0, Dropped(b, coal));
            cs.GetSlot(0, out string left, out _, out _, out _);
            Assert.Equal("", left);
        }

        // PRD-5
        [Fact]
        public void Fireplace_ShieldGenerator_AndOven_KeepTheirFuel()
        {
            using var b = new Base();
            var fire = b.Net("fire_pit", new Vector3(3f, 0f, 0f)).AddComponent<Fireplace>();
            // Fuel is written straight to the ZDO at 5 and must still be 5 after 10 seconds.
            fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 5f);
            var shield = b.Net("shieldgenerator", new Vector3(-3f, 0f, 0f)).AddComponent<ShieldGenerator>();
            shield.SetFuel(shield.m_maxFuel);
            // The oven is cloned from a prefab, with its name and fuel use set on the prefab
            // first, and must still hold m_maxFuel at the end.
            var oven = b.Placed<CookingStation>("piece_oven", new Vector3(0f, 0f, 3f), c => { c.m_name = ProdCooking.N_Oven; c.m_useFuel = true; });

            Host.Host.Wait(10f);
            // Two projectile hits must leave the shield's fuel at its maximum.
            shield.OnProjectileHit();
            shield.OnProjectileHit();
            Assert.Equal(5f, fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
            Assert.Equal(shield.m_maxFuel, shield.GetFuel());
            Assert.Equal(oven.m_maxFuel, oven.GetFuel());
        }

        // PRD-6
        [Theory]
        [InlineData("Wisp")]
        [InlineData("FaderEmber")]
        public void WispSpawner_AndPyre_SpawnAtEveryTry(string kind)
        {
            using var b = new Base();
            var wisp = b.Prefab(kind).AddComponent<LuredWisp>();
            // Assigned inside the With body so the cleanup below it can reach the spawned objects
            // after the setting is restored.
            WispSpawner w = null;
            With(ProdCfg.WispDay, true, () =>
            {
                w = b.Placed<WispSpawner>("spawner_" + kind, new Vector3(3f, 0f, 0f), s => s.m_wispPrefab = wisp.gameObject);
                Host.Host.Wait(31f);
                // 31 seconds must yield exactly 3 spawns.
                Assert.Equal(3, w.m_spawned.Count);
                // Lured wisps stay by day; embers are left as they are.
                Assert.All(w.m_spawned, x => Assert.Equal(kind == "FaderEmber", x.GetComponent<LuredWisp>().m_despawnInDaylight));
            });
            // Spawned objects are not tracked by Base, so they are destroyed here.
            foreach (var x in w.m_spawned) Object.DestroyImmediate(x);
        }

        // PRD-7
        [Fact]
        public void Ballista_ShootsOnWithoutUsingAmmo_AndIgnoresPlayers()
        {
            using var b = new Base();
            var bolt = b.Kind("TurretBolt", "$item_turretbolt");
            var t = b.Placed<Turret>("turret", new Vector3(3f, 0f, 0f), x => x.m_projectile = bolt.gameObject);
            // Ammo is written to the ZDO as 2. After at least 4 bolts have been fired it must
            // still be 2.
            t.GetComponent<ZNetView>().GetZDO().Set("ammo", 2);
            // A plain Character beside the turret serves as a target.
            var boar = b.Net("boar", new Vector3(5f, 0f, 0f)).AddComponent<Character>();

            Host.Host.Wait(6f);
            Assert.False(t.m_targetPlayers);
            Assert.True(Dropped(b, bolt) >= 4);
            Assert.Equal(2, t.GetComponent<ZNetView>().GetZDO().GetInt("ammo", 0));
        }

        // PRD-8
        [Fact]
        public void Taming_AndBreeding_GoFaster()
        {
            using var b = new Base();
            var boar = b.Net("boar", new Vector3(-3f, 0f, 0f)).AddComponent<Tameable>();
            // One second of taming must take 10 seconds off the ZDO's remaining time.
            boar.DecreaseRemainingTime(1f);
            Assert.Equal(boar.m_tamingTime - 10f, boar.GetComponent<ZNetView>().GetZDO().GetFloat("TameTimeLeft", 0f));

            var chick = b.Prefab("Chicken").AddComponent<Growup>();
            var egg = b.Prefab("ChickenEgg").AddComponent<EggGrow>();
            egg.m_grownPrefab = chick.gameObject;
            // Pregnancy chance 1 with an egg as the no-partner offspring, so the hen lays without
            // a mate.
            b.Placed<Procreation>("Hen", new Vector3(3f, 0f, 0f), h => { h.m_pregnancyChance = 1f; h.m_noPartnerOffspring = egg.gameObject; });
            // Finds live components within the base's radius, so objects made in other bases are
            // not counted.
            List<T> Here<T>() where T : Component => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(x => Near(b, x)).ToList();
            try
            {
                Host.Host.Wait(5f);
                var eggs = Here<EggGrow>();
                Assert.NotEmpty(eggs);
                Host.Host.Wait(11f);
                // Destroyed Unity objects compare equal to null, so each egg must have hatched
                // within 11 seconds, and each chick below must have grown up.
                Assert.All(eggs, x => Assert.True(x == null));
                var chicks = Here<Growup>();
                Assert.NotEmpty(chicks);
                Host.Host.Wait(11f);
                Assert.All(chicks, x => Assert.True(x == null));
            }
            finally
            {
                // Eggs and chicks are clones not tracked by Base, so they are destroyed even when
                // an assertion fails.
                foreach (var x in Here<EggGrow>()) Object.DestroyImmediate(x.gameObject);
                foreach (var x in Here<Growup>()) Object.DestroyImmediate(x.gameObject);
            }
        }

        // PRD-8
        [Fact]
        public void PlantGrowth_TheSpeedSetting_GrowsAPlantedCropSooner()
        {
            using var b = new Base();
            var grown = b.Prefab("Pickable_TestTurnip");
            var crop = b.Placed<Plant>("sapling_testturnip", new Vector3(3f, 0f, 0f), p => { p.m_growTime = 100f; p.m_grownPrefabs = new[] { grown }; });
            // Instantiate appends "(Clone)" to the prefab's name, which is how the grown crop is
            // found.
            List<Transform> Grown() => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "Pickable_TestTurnip(Clone)").ToList();
            float speed = ProdCfg.PlantGrowMult.Value;
            // The current multiplier is saved for the finally block, and the first phase runs at
            // 1.
            ProdCfg.PlantGrowMult.Value = 1f;
            try
            {
                // With a grow time of 100, 11 seconds at multiplier 1 must leave the sapling
                // standing.
                Host.Host.Wait(11f);
                Assert.True(crop != null);
                // 10 more seconds at multiplier 10 must turn it into exactly one grown crop.
                ProdCfg.PlantGrowMult.Value = 10f;
                Host.Host.Wait(10f);
                Assert.True(crop == null);
                Assert.Single(Grown());
            }
            finally
            {
                // The grown crop is not tracked by Base, so it is removed here along with
                // restoring the setting.
                ProdCfg.PlantGrowMult.Value = speed;
                foreach (var t in Grown()) Object.DestroyImmediate(t.gameObject);
            }
        }
    }
}
