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
        private static Piece _prefab;

        /// <summary>The portal piece, kept as a template under an inactive holder and known to the net scene.</summary>
        private static Piece Prefab()
        {
            if (_prefab != null) return _prefab;
            var holder = new GameObject("PortalPrefabs");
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
            var tw = Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None).Single(t => t.transform.position == pos);
            if (name != null) tw.SetText(name);
            return tw;
        }

        private static Minimap Map => Minimap.instance;

        private static List<Minimap.PinData> PinsNamed(string name) => Map.m_pins.Where(p => p.m_name == name).ToList();

        /// <summary>Puts the pointer where the large map shows a world point.</summary>
        private static void PointAt(Vector3 world)
        {
            Vector3 o = Map.ScreenToWorldPoint(Vector3.zero);
            float k = Map.ScreenToWorldPoint(new Vector3(1f, 0f, 0f)).x - o.x;
            Input.mousePosition = new Vector3((world.x - o.x) / k, (world.z - o.z) / k, 0f);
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
                Assert.Empty(PinsNamed("가"));
                Assert.Single(PinsNamed("나"));
                Assert.Single(PinsNamed("다"));

                ClickMapAt(c.transform.position);
                Host.Host.Step(3);
                Assert.Equal(Minimap.MapMode.Small, Map.m_mode);
                Assert.Empty(PinsNamed("다"));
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
            Plugin.WarpAnywhere.Value = anywhere;
            try
            {
                Map.SetMapMode(Minimap.MapMode.Large);
                Host.Host.Step(2);
                Assert.Single(PinsNamed("가"));

                int mark = HostFixture.Mark;
                ClickMapAt(a.transform.position);
                Host.Host.Step(3);
                Assert.Equal(anywhere, (Me.transform.position - new Vector3(30f, 1f, 1f)).magnitude < 0.01f);
                Assert.Equal(!anywhere, HostFixture.Since(mark).Contains("가 — 포탈에 들어가야 이동할 수 있습니다"));
            }
            finally
            {
                Plugin.WarpAnywhere.Value = false;
                Cleanup();
            }
        }

        [Fact]
        public void PRT3_WhileChoosing_OnlyPortalPinsShow_AndPinsCanNeitherBeRemovedNorAdded()
        {
            var a = Build(new Vector3(30f, 0f, 0f), "가");
            Build(new Vector3(60f, 0f, 0f), "나");
            var mine = Map.AddPin(new Vector3(0f, 0f, 60f), Minimap.PinType.Icon4, "내 핀", true, false);
            try
            {
                Enter(a);
                var warp = PinsNamed("나").Single();
                Assert.NotNull(warp.m_uiElement);
                Assert.Contains(mine, Map.m_pins);
                Assert.Null(mine.m_uiElement);

                int count = Map.m_pins.Count;
                PointAt(new Vector3(60f, 0f, 0f));
                Map.RemovePinUnderPointer();
                Map.OnMapDblClick();
                Assert.Equal(count, Map.m_pins.Count);
                Assert.Null(Map.m_namePin);

                Map.SetMapMode(Minimap.MapMode.Small);
                Host.Host.Step(2);
                Assert.NotNull(mine.m_uiElement);
            }
            finally
            {
                Map.RemovePin(mine);
                Cleanup();
            }
        }
    }
}
