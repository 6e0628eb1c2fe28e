/*
 * Exercises the portal features through the game's own placing, map and network calls. Build
 * places a portal as the player would, Enter walks into one, and PointAt turns a world point into
 * the pointer position on the large map so a click can pick a portal pin. The tests read the map's
 * pin list, the player's position and the message log to see whether a warp happened, and the
 * network tests hook the routed-call sender to capture requests and portal lists. Cleanup closes
 * the map, destroys every portal, clears the warp cooldown and the bag, and returns the player to
 * the origin.
 */
using System.Collections.Generic;
using System.Linq;
using Meldador.Portal;
using UnityEngine;
using Xunit;
using static Meldador.Tests.World;

namespace Meldador.Tests
{
    [Collection("Host")]
    public class PortalTests
    {
        /// <summary>
        /// The portal template, made once and kept for the whole run.
        /// </summary>
        private static Piece _prefab;

        /// <summary>The portal piece, kept as a template under an inactive holder and known to the net scene.</summary>
        private static Piece Prefab()
        {
            if (_prefab != null) return _prefab;
            var holder = new GameObject("PortalPrefabs");
            // The holder is inactive before the portal is parented to it, so the template's
            // components never start; only placed copies run.
            holder.SetActive(false);
            var go = new GameObject("portal_wood");
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<ZNetView>();
            _prefab = go.AddComponent<Piece>();
            _prefab.m_name = "나무 포탈";
            _prefab.m_icon = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero, 100f);
            go.AddComponent<TeleportWorld>();
            ZNetScene.instance.m_prefabs.Add(go);
            return _prefab;
        }

        /// <summary>Builds a portal as the local player places it; a name, when given, replaces the one it got.</summary>
        private static TeleportWorld Build(Vector3 pos, string name = null)
        {
            Me.PlacePiece(Prefab(), pos, Quaternion.identity);
            // Found by exact position, so each test places at most one portal at any point.
            var tw = Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None).Single(t => t.transform.position == pos);
            // SetText replaces the name given on placement. When no name is passed, the test sees
            // the automatic one.
            if (name != null) tw.SetText(name);
            return tw;
        }

        private static Minimap Map => Minimap.instance;

        private static List<Minimap.PinData> PinsNamed(string name) => Map.m_pins.Where(p => p.m_name == name).ToList();

        /// <summary>Puts the pointer where the large map shows a world point.</summary>
        private static void PointAt(Vector3 world)
        {
            // Takes the world point at the screen origin and the world distance of one pixel along
            // x; the pointer is the world offset divided by that scale. With o.x = -100 and k = 2,
            // for example, world x = 30 gives pointer x = 65. The same scale is used for z.
            Vector3 o = Map.ScreenToWorldPoint(Vector3.zero);
            float k = Map.ScreenToWorldPoint(new Vector3(1f, 0f, 0f)).x - o.x;
            Input.mousePosition = new Vector3((world.x - o.x) / k, (world.z - o.z) / k, 0f);
            // A frame so the map sees the pointer before any click.
            Host.Host.Step(1);
        }

        private static void ClickMapAt(Vector3 world)
        {
            PointAt(world);
            Map.OnMapLeftClick();
        }

        /// <summary>The player walks into the portal.</summary>
        private static void Enter(TeleportWorld tw)
        {
            Me.transform.position = tw.transform.position;
            Host.Host.Step(2);
        }

        private static void Cleanup()
        {
            Map.SetMapMode(Minimap.MapMode.Small);
            foreach (var tw in Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None)) Object.DestroyImmediate(tw.gameObject);
            Host.Host.Wait(3f);
            Me.transform.position = Vector3.zero;
            // Zero cooldown, so the next test can warp at once.
            WarpMap.CooldownUntil = 0f;
            Input.mousePosition = Vector3.zero;
            ClearBag();
            Host.Host.Step(2);
        }

        [Fact]
        public void PRT1_EnteringAPortal_ShowsTheOthersAsPins_AndAClickMovesThePlayerThere()
        {
            var a = Build(new Vector3(30f, 0f, 0f), "가");
            Build(new Vector3(60f, 0f, 0f), "나");
            var c = Build(new Vector3(30f, 0f, 40f), "다");
            try
            {
                Enter(a);
                Assert.Equal(Minimap.MapMode.Large, Map.m_mode);
                // The portal entered gets no pin; the other two get one each.
                Assert.Empty(PinsNamed("가"));
                Assert.Single(PinsNamed("나"));
                Assert.Single(PinsNamed("다"));

                ClickMapAt(c.transform.position);
                Host.Host.Step(3);
                Assert.Equal(Minimap.MapMode.Small, Map.m_mode);
                Assert.Empty(PinsNamed("다"));
                // The player arrives 1 m up and 1 m along +z from the chosen portal at (30, 0,
                // 40).
                Assert.True((Me.transform.position - new Vector3(30f, 1f, 41f)).magnitude < 0.01f);
            }
            finally { Cleanup(); }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PRT2_OpeningTheMap_ShowsThePortals_AClickWarpsOnlyWhenWarpAnywhereIsOn(bool anywhere)
        {
            var a = Build(new Vector3(30f, 0f, 0f), "가");
            // Saved and put back in finally, so the test leaves the setting as it found it.
            bool was = Plugin.WarpAnywhere.Value;
            Plugin.WarpAnywhere.Value = anywhere;
            try
            {
                Map.SetMapMode(Minimap.MapMode.Large);
                Host.Host.Step(2);
                Assert.Single(PinsNamed("가"));

                int mark = HostFixture.Mark;
                ClickMapAt(a.transform.position);
                Host.Host.Step(3);
                // With warping anywhere on, the click moves the player beside the portal; with it
                // off, only the message naming the portal appears.
                Assert.Equal(anywhere, (Me.transform.position - new Vector3(30f, 1f, 1f)).magnitude < 0.01f);
                Assert.Equal(!anywhere, HostFixture.Since(mark).Contains("가 — 포탈에 들어가야 이동할 수 있습니다"));
            }
            finally
            {
                Plugin.WarpAnywhere.Value = was;
                Cleanup();
            }
        }

        [Fact]
        public void PRT3_WhileChoosing_OnlyPortalPinsShow_AndPinsCanNeitherBeRemovedNorAdded()
        {
            var a = Build(new Vector3(30f, 0f, 0f), "가");
            Build(new Vector3(60f, 0f, 0f), "나");
            // A personal pin, which the portal chooser must hide and then show again.
            var mine = Map.AddPin(new Vector3(0f, 0f, 60f), Minimap.PinType.Icon4, "내 핀", true, false);
            try
            {
                Enter(a);
                var warp = PinsNamed("나").Single();
                Assert.NotNull(warp.m_uiElement);
                Assert.Contains(mine, Map.m_pins);
                // While choosing, the personal pin stays in the list but has no UI element.
                Assert.Null(mine.m_uiElement);

                int count = Map.m_pins.Count;
                PointAt(new Vector3(60f, 0f, 0f));
                Map.RemovePinUnderPointer();
                Map.OnMapDblClick();
                // Neither removing the pin under the pointer nor a double click changes the pin
                // count, and no pin is opened for naming.
                Assert.Equal(count, Map.m_pins.Count);
                Assert.Null(Map.m_namePin);

                Map.SetMapMode(Minimap.MapMode.Small);
                Host.Host.Step(2);
                // Going back to the small map restores the personal pin's UI.
                Assert.NotNull(mine.m_uiElement);
            }
            finally
            {
                Map.RemovePin(mine);
                Cleanup();
            }
        }

        [Fact]
        public void PRT4_PortalPins_SitOnBadges_GrowWithZoom_AndWhenHovered()
        {
            var a = Build(new Vector3(30f, 0f, 0f), "가");
            var b = Build(new Vector3(60f, 0f, 0f), "나");
            // A second portal with the first one's name is its link. Its badge uses the linked
            // image and its pin reads the name with the linked suffix.
            Build(new Vector3(30f, 0f, 40f), "가");
            float zoom = Map.m_largeZoom;
            try
            {
                Enter(a);
                var icon = PinsNamed("나").Single();
                // Each portal has two pins at its position: the icon pin carrying its name and a
                // nameless badge pin.
                var badge = Map.m_pins.Single(p => p.m_name == "" && p.m_pos == b.transform.position);
                Assert.Same(Prefab().m_icon, icon.m_icon);
                Assert.Equal("Meldador_PortalBadge", badge.m_icon.name);
                Assert.Equal("Meldador_PortalBadgeLinked", Map.m_pins.Single(p => p.m_name == "" && p.m_pos.z == 40f).m_icon.name);
                Assert.Single(PinsNamed("가 (연결됨)"));
                Assert.Equal(48f, badge.m_uiElement.rect.width, 2);
                // The icon is 0.68 of the 48-unit badge, 32.64.
                Assert.Equal(48f * 0.68f, icon.m_uiElement.rect.width, 2);

                Map.m_largeZoom = 0.05f;
                Host.Host.Step(1);
                // This smaller zoom value doubles the badge to 96.
                Assert.Equal(96f, badge.m_uiElement.rect.width, 2);

                Map.m_largeZoom = zoom;
                PointAt(b.transform.position);
                Host.Host.Wait(0.2f);
                // Hovering a badge grows it by 1.3, to 62.4.
                Assert.Equal(48f * 1.3f, badge.m_uiElement.rect.width, 2);
            }
            finally
            {
                Map.m_largeZoom = zoom;
                Cleanup();
            }
        }

        [Fact]
        public void PRT5_PortalsAreLit_OnceTwoAreKnown()
        {
            var a = Build(new Vector3(30f, 0f, 0f), "가");
            try
            {
                Host.Host.Wait(1.1f);
                // Just over a second with a single portal: it is not lit and has no target.
                Assert.False(a.TargetFound());
                Assert.False(a.HaveTarget());

                Build(new Vector3(60f, 0f, 0f), "나");
                Host.Host.Wait(1.1f);
                // A second portal, known a second later, lights the first.
                Assert.True(a.TargetFound());
                Assert.True(a.HaveTarget());
            }
            finally { Cleanup(); }
        }

        /// <summary>Records what this machine sends to other peers while <paramref name="body"/> runs.</summary>
        private static void Remote(List<(long to, string method, object[] args)> calls, System.Action body)
        {
            var old = ZRoutedRpc.instance.m_remote;
            // Each call is recorded instead of sent, and the old sender comes back in finally even
            // if body throws.
            ZRoutedRpc.instance.m_remote = (to, method, args) => calls.Add((to, method, args));
            try { body(); }
            finally { ZRoutedRpc.instance.m_remote = old; }
        }

        private static ZPackage PortalList(params (Vector3 pos, string name)[] portals)
        {
            var pkg = new ZPackage();
            // The layout matches what the server writes in the next test: a leading 1, the count,
            // then each portal's position, rotation, name and prefab hash.
            pkg.Write(1);
            pkg.Write(portals.Length);
            foreach (var p in portals)
            {
                pkg.Write(p.pos);
                pkg.Write(Quaternion.identity);
                pkg.Write(p.name);
                pkg.Write("portal_wood".GetStableHashCode());
            }
            return pkg;
        }

        [Fact]
        public void PRT6_AClient_AsksTheServerEvery30s_AndShowsTheServersList()
        {
            var calls = new List<(long to, string method, object[] args)>();
            Prefab();
            ZNet.instance.m_isServer = false;
            ZRoutedRpc.instance.m_serverPeerID = 77L;
            // Start is rerun so the game takes up the client role just set; finally reruns it as
            // the server.
            Game.instance.Start();
            try
            {
                Remote(calls, () =>
                {
                    Host.Host.Step(1);
                    // The first frame sends one portal request to the server peer 77.
                    Assert.Single(calls, c => c.to == 77L && c.method == "Meldador_RequestPortals");
                    ZRoutedRpc.instance.Deliver(77L, "Meldador_PortalList", PortalList((new Vector3(500f, 0f, 0f), "서버 가"), (new Vector3(0f, 0f, 500f), "서버 나")));
                    // A list from peer 99, which is not the server, is ignored, so its portal
                    // never gets a pin.
                    ZRoutedRpc.instance.Deliver(99L, "Meldador_PortalList", PortalList((new Vector3(300f, 0f, 0f), "가짜")));
                    Map.SetMapMode(Minimap.MapMode.Large);
                    Host.Host.Step(2);
                    Assert.Single(PinsNamed("서버 가"));
                    Assert.Single(PinsNamed("서버 나"));
                    Assert.Empty(PinsNamed("가짜"));

                    Map.SetMapMode(Minimap.MapMode.Small);
                    Host.Host.Wait(30f);
                    // After 30 s a second request has gone out, two in all.
                    Assert.Equal(2, calls.Count(c => c.to == 77L && c.method == "Meldador_RequestPortals"));
                });
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                ZRoutedRpc.instance.m_serverPeerID = 0L;
                Game.instance.Start();
                Cleanup();
            }
        }

        [Fact]
        public void PRT6_TheServer_AnswersAClientWithItsPortals_OnceASecond()
        {
            var calls = new List<(long to, string method, object[] args)>();
            var a = Build(new Vector3(30f, 0f, 0f), "가");
            try
            {
                Remote(calls, () =>
                {
                    ZRoutedRpc.instance.Deliver(5L, "Meldador_RequestPortals", new ZPackage());
                    // Two requests at the same moment get one answer, since the server replies at
                    // most once a second.
                    ZRoutedRpc.instance.Deliver(5L, "Meldador_RequestPortals", new ZPackage());
                });
                var pkg = (ZPackage)calls.Single(c => c.method == "Meldador_PortalList").args[0];
                Assert.Equal(5L, calls.Single(c => c.method == "Meldador_PortalList").to);
                // Reads back the layout PortalList writes: the leading 1, a count of 1, then the
                // portal's position, rotation, name and prefab hash.
                Assert.Equal(1, pkg.ReadInt());
                Assert.Equal(1, pkg.ReadInt());
                Assert.Equal(a.transform.position, pkg.ReadVector3());
                pkg.ReadQuaternion();
                Assert.Equal("가", pkg.ReadString());
                Assert.Equal("portal_wood".GetStableHashCode(), pkg.ReadInt());
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void PRT7_ANewPortal_IsNamedAfterItsBiome_WithTheNextNumber()
        {
            var land = new GameObject("Forest").AddComponent<Heightmap>();
            // A BlackForest heightmap at z = 100 sets the biome of portals placed near it. The
            // portal at (30, 0, 0) is named for Meadows instead.
            land.transform.position = new Vector3(0f, 0f, 100f);
            land.m_biome = Heightmap.Biome.BlackForest;
            try
            {
                Assert.Equal("BlackForest-1", Build(new Vector3(10f, 0f, 100f)).GetText());
                Assert.Equal("Meadows-1", Build(new Vector3(30f, 0f, 0f)).GetText());
                // Numbers run per biome: the second BlackForest portal is 2, while Meadows started
                // its own count at 1.
                Assert.Equal("BlackForest-2", Build(new Vector3(-10f, 0f, 100f)).GetText());
            }
            finally
            {
                Object.DestroyImmediate(land.gameObject);
                Cleanup();
            }
        }

        [Fact]
        public void PRT7_NumberingGoesOnFromTheHighest_AndAnotherPlayersPortalIsLeftUnnamed()
        {
            try
            {
                Build(new Vector3(30f, 0f, 0f), "Meadows-7");
                // Numbering continues from the highest existing number, 7, not from the count of
                // portals.
                Assert.Equal("Meadows-8", Build(new Vector3(0f, 0f, 30f)).GetText());

                var other = Object.Instantiate(Prefab().gameObject, new Vector3(-30f, 0f, 0f), Quaternion.identity);
                // A copy whose creator is another player's id gets no name.
                other.GetComponent<Piece>().SetCreator(4242L);
                Assert.Equal("", other.GetComponent<TeleportWorld>().GetText());
            }
            finally { Cleanup(); }
        }

        [Theory]
        [InlineData(true, true, 0f, 0f)]
        [InlineData(true, false, 0f, 1.5f)]
        [InlineData(false, true, 2f, 8f)]
        public void PRT8_FastTeleport_DropsTheLoadingWait(bool fast, bool server, float arrive, float end)
        {
            var target = new Vector3(0f, 0f, 900f);
            bool was = Plugin.FastTeleport.Value;
            Plugin.FastTeleport.Value = fast;
            ZNet.instance.m_isServer = server;
            try
            {
                Me.TeleportTo(target, Quaternion.identity, true);
                // Fast on the server arrives and ends at once. Fast on a client arrives at once
                // but stays teleporting until 1.5 s. Slow on the server is still away at 1.9 s,
                // there at 2.1 s and teleporting until 8 s.
                if (arrive > 0f)
                {
                    Host.Host.Wait(arrive - 0.1f);
                    Assert.NotEqual(target, Me.transform.position);
                }
                Host.Host.Wait(0.2f);
                Assert.Equal(target, Me.transform.position);
                // Still teleporting only if the end falls after the 0.2 s just waited past
                // arrival. Wait(end − arrive) then brings the total just past the end.
                Assert.Equal(end > arrive + 0.2f, Me.IsTeleporting());
                Host.Host.Wait(end - arrive);
                Assert.False(Me.IsTeleporting());
            }
            finally
            {
                Plugin.FastTeleport.Value = was;
                ZNet.instance.m_isServer = true;
                Cleanup();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CanTeleport_ANonTeleportableItemInTheBag_StopsTheWarp_UnlessThePortalAllowsAll(bool allowAll)
        {
            var a = Build(new Vector3(30f, 0f, 0f), "가");
            var b = Build(new Vector3(60f, 0f, 0f), "나");
            // Only the source portal's flag is set; the destination keeps its placed value.
            a.m_allowAllItems = allowAll;
            var ore = Item("구리 광석");
            ore.m_shared.m_teleportable = false;
            Bag.AddItem(ore);
            try
            {
                Enter(a);
                int mark = HostFixture.Mark;
                ClickMapAt(b.transform.position);
                Host.Host.Step(3);
                // The player reaches the spot beside portal b only when the portal allows all
                // items; otherwise the no-teleport message key is logged.
                Assert.Equal(allowAll, (Me.transform.position - new Vector3(60f, 1f, 1f)).magnitude < 0.01f);
                Assert.Equal(!allowAll, HostFixture.Since(mark).Contains("$msg_noteleport"));
            }
            finally { Cleanup(); }
        }
    }
}
