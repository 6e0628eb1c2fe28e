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
    [Collection("Host")]
    public class ProductionTests
    {
        private static int _bases;

        /// <summary>A base of its own, far from the player and from other tests' bases: a workbench
        /// the player built, with what the test puts in it; Dispose takes it all away again.</summary>
        private sealed class Base : IDisposable
        {
            public readonly Vector3 At = new Vector3(300f + 100f * ++_bases, 0f, 300f);
            private readonly List<Object> _made = new List<Object>();

            public Base() => Built("workbench", Vector3.zero).AddComponent<CraftingStation>();

            /// <summary>A networked object the player built, at an offset from the bench.</summary>
            public GameObject Built(string name, Vector3 offset)
            {
                var go = Net(name, offset);
                go.AddComponent<Piece>().SetCreator(Me.GetPlayerID());
                return go;
            }

            public GameObject Net(string name, Vector3 offset)
            {
                var go = new GameObject(name);
                go.transform.position = At + offset;
                go.AddComponent<ZNetView>();
                _made.Add(go);
                return go;
            }

            /// <summary>An item kind the world knows: in the object database and the scene's prefabs.</summary>
            public ItemDrop Kind(string prefab, string token, int maxStack = 50)
            {
                var drop = new GameObject(prefab).AddComponent<ItemDrop>();
                drop.m_itemData = Item(token, maxStack: maxStack);
                drop.m_itemData.m_dropPrefab = drop.gameObject;
                ObjectDB.instance.m_items.Add(drop.gameObject);
                ZNetScene.instance.m_prefabs.Add(drop.gameObject);
                _made.Add(drop.gameObject);
                return drop;
            }

            public Container Chest(Vector3 offset, params (ItemDrop kind, int n)[] items)
            {
                var box = Built("chest", offset).AddComponent<Container>();
                foreach (var (kind, n) in items) Add(box, kind, n);
                return box;
            }

            public static void Add(Container box, ItemDrop kind, int n)
            {
                var it = kind.m_itemData.Clone();
                it.m_stack = n;
                box.GetInventory().AddItem(it);
            }

            public void Dispose()
            {
                foreach (var o in _made)
                {
                    if (o is GameObject go) { ObjectDB.instance.m_items.Remove(go); ZNetScene.instance.m_prefabs.Remove(go); }
                    Object.DestroyImmediate(o);
                }
                foreach (var d in ItemDrop.s_instances.Where(d => (d.transform.position - At).magnitude < 60f).ToList())
                    Object.DestroyImmediate(d.gameObject);
                Host.Host.Step(1);
            }
        }

        private static int Count(Container box, ItemDrop kind) => box.GetInventory().CountItems(kind.m_itemData.m_shared.m_name);

        private static int Dropped(Base b, ItemDrop kind) =>
            ItemDrop.s_instances.Where(d => d.m_itemData.m_shared.m_name == kind.m_itemData.m_shared.m_name && (d.transform.position - b.At).magnitude < 60f)
                .Sum(d => d.m_itemData.m_stack);

        private static Smelter Smelter(Base b, string name, ItemDrop fuel, params (ItemDrop from, ItemDrop to)[] conv)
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
            using var b = new Base();
            var ore = b.Kind("CopperOre", "$item_copperore");
            var coal = b.Kind("Coal", "$item_coal");
            var bar = b.Kind("Copper", "$item_copper");
            var box = b.Chest(new Vector3(0f, 0f, 3f), (ore, 4), (coal, 20));
            var s = Smelter(b, "$piece_smelter", coal, (ore, bar));

            Host.Host.Wait(2f);
            Assert.Equal(0, Count(box, ore));
            Assert.Equal(30f, s.m_secPerProduct * ProdCfg.AllSpeed.Value, 2);

            Host.Host.Wait(13f);
            Assert.Equal(4, Count(box, bar));
            Assert.Equal(0, Dropped(b, bar));
        }
    }
}
