/*
 * Supports smelter-type stations: identifies a station's config, sets its production speed, and
 * auto-fills fuel and ore from nearby chests. Private game members are reached through fast
 * delegates, with reflection as a fallback. The owner of the network view changes state directly,
 * while other clients send one RPC per item. Static scratch collections are shared between calls,
 * so the conversion list returned here must be used before the next auto-fill starts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    internal static class ProdSmelter
    {
        /// <summary>
        /// Public, and also used directly by the reflection fallback in NView.
        /// </summary>
        public static readonly FieldInfo F_nview = AccessTools.Field(typeof(Smelter), "m_nview");
        private static readonly MethodInfo M_queueSize = AccessTools.Method(typeof(Smelter), "GetQueueSize");
        private static readonly MethodInfo M_getFuel = AccessTools.Method(typeof(Smelter), "GetFuel");
        private static readonly MethodInfo M_conv = AccessTools.Method(typeof(Smelter), "GetItemConversion", new[] { typeof(string) });

        /// <summary>
        /// Every delegate is null-checked before use. NView, QueueSize and Fuel fall back to
        /// reflection calls, and AddFuel and AddOre fall back to RPCs.
        /// </summary>
        private static readonly Func<Smelter, ZNetView> G_nview = Fast.Getter<Smelter, ZNetView>(F_nview);
        private static readonly Func<Smelter, int> D_queueSize = Fast.Method<Func<Smelter, int>>(M_queueSize);
        private static readonly Func<Smelter, float> D_getFuel = Fast.Method<Func<Smelter, float>>(M_getFuel);
        private static readonly Action<Smelter, float> D_setFuel = Fast.Method<Action<Smelter, float>>(AccessTools.Method(typeof(Smelter), "SetFuel", new[] { typeof(float) }));
        private static readonly Action<Smelter, string, bool> D_queueOre = Fast.Method<Action<Smelter, string, bool>>(AccessTools.Method(typeof(Smelter), "QueueOre", new[] { typeof(string), typeof(bool) }));
        /// <summary>
        /// Reused buffer: it is cleared and refilled by each AutoFuelConversions call and handed
        /// back to the caller.
        /// </summary>
        private static readonly List<Smelter.ItemConversion> _convs = new List<Smelter.ItemConversion>();
        /// <summary>
        /// Per-call cache of chest item counts, cleared together with _convs.
        /// </summary>
        private static readonly Dictionary<string, int> _toCount = new Dictionary<string, int>();

        /// <summary>
        /// Matches m_name exactly against the station tokens below and returns that station's
        /// config, or null when nothing matches.
        /// </summary>
        public static ProdStation StationFor(Smelter s)
        {
            if (s == null || s.m_name == null)
            {
                return null;
            }

            string n = s.m_name;
            if (n == N_Smelter)
            {
                return ProdCfg.Smelter;
            }

            if (n == N_Furnace)
            {
                return ProdCfg.Furnace;
            }

            if (n == N_Kiln)
            {
                return ProdCfg.Kiln;
            }

            if (n == N_Windmill)
            {
                return ProdCfg.Windmill;
            }

            if (n == N_Spinning)
            {
                return ProdCfg.Spinning;
            }

            if (n == N_FrigidKiln)
            {
                return ProdCfg.FrigidKiln;
            }

            if (n == N_Eitr)
            {
                return ProdCfg.Eitr;
            }

            // Falls back to a case-insensitive prefix match on the game object name. Any exception
            // is swallowed, and the result is then null.
            try
            {
                if (s.gameObject.name.StartsWith("eitrrefinery", StringComparison.OrdinalIgnoreCase))
                {
                    return ProdCfg.Eitr;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Owner path: adds all n units to the fuel at once and plays the effect once, so fuel 3
        /// with n=2 becomes 5. Non-owner path: sends n separate RPC_AddFuel calls.
        /// </summary>
        private static void AddFuel(Smelter s, ZNetView nv, int n)
        {
            if (n <= 0)
            {
                return;
            }

            if (nv.IsOwner() && D_setFuel != null && D_getFuel != null)
            {
                D_setFuel(s, D_getFuel(s) + n);
                s.m_fuelAddedEffects.Create(s.transform.position, s.transform.rotation, s.transform);
                return;
            }

            for (int i = 0; i < n; i++)
            {
                nv.InvokeRPC("RPC_AddFuel");
            }
        }

        /// <summary>
        /// Owner path: queues n units one by one and plays the effect once. Non-owner path: sends n
        /// RPCs, each carrying the prefab name and the cheated flag.
        /// </summary>
        private static void AddOre(Smelter s, ZNetView nv, string prefabName, int n, bool cheated)
        {
            if (n <= 0)
            {
                return;
            }

            if (nv.IsOwner() && D_queueOre != null)
            {
                for (int i = 0; i < n; i++)
                {
                    D_queueOre(s, prefabName, cheated);
                }

                s.m_oreAddedEffects.Create(s.transform.position, s.transform.rotation);
                return;
            }

            for (int i = 0; i < n; i++)
            {
                nv.InvokeRPC("RPC_AddOre", prefabName, cheated);
            }
        }

        /// <summary>
        /// If the field value is not a ZNetView, the reflection fallback returns null.
        /// </summary>
        public static ZNetView NView(Smelter s)
        {
            if (G_nview != null)
            {
                return G_nview(s);
            }

            return F_nview.GetValue(s) as ZNetView;
        }

        public static int QueueSize(Smelter s)
        {
            if (D_queueSize != null)
            {
                return D_queueSize(s);
            }

            return (int)M_queueSize.Invoke(s, null);
        }

        public static float Fuel(Smelter s)
        {
            if (D_getFuel != null)
            {
                return D_getFuel(s);
            }

            return (float)M_getFuel.Invoke(s, null);
        }

        /// <summary>
        /// When enabled, the configured seconds per product is floored at 0.1. When disabled, the
        /// value is restored from the ProdOrig snapshot, or left as it is if no snapshot exists.
        /// </summary>
        public static void Apply(Smelter s, ProdStation st)
        {
            if (st.On)
            {
                s.m_secPerProduct = Mathf.Max(0.1f, st.Speed.Value);
            }
            else
            {
                Smelter o = ProdOrig.Of<Smelter>(s);
                if (o != null)
                {
                    s.m_secPerProduct = o.m_secPerProduct;
                }
            }
        }

        /// <summary>
        /// Free slots example: m_maxFuel 10 with fuel 3.2 gives 10 - ceil(3.2) = 6; m_maxOre 10
        /// with queue 7 gives 3. Partial fuel is rounded up, so the station is never overfilled.
        /// </summary>
        public static void AutoFuel(Smelter s, ZNetView nv, ProdStation st)
        {
            int oreSlot = s.m_maxOre - QueueSize(s);
            int fuelSlot = s.m_maxFuel - (int)Math.Ceiling(Fuel(s));
            bool wantFuel = s.m_fuelItem != null && fuelSlot > 0;
            if (!wantFuel && oreSlot <= 0)
            {
                return;
            }

            // The search radius and ward check come from this station's config. With no chests
            // found, nothing is taken.
            List<Container> chests = ProdChests.Find(s.transform.position, st.R, st.CheckWard);
            if (chests.Count == 0)
            {
                return;
            }

            if (wantFuel)
            {
                bool cheated = false;
                // Fuel is taken by its shared item name across all found chests, up to the free
                // fuel slots.
                int got = ProdChests.Take(chests, s.m_fuelItem.m_itemData.m_shared.m_name, fuelSlot, ref cheated);
                AddFuel(s, nv, got);
            }

            if (oreSlot <= 0)
            {
                return;
            }

            // A null result means a kiln has reached its output stop level, so no ore is added.
            List<Smelter.ItemConversion> order = AutoFuelConversions(s, chests);
            if (order == null || order.Count == 0)
            {
                return;
            }

            // Chests are the outer loop and conversions the inner loop, so earlier chests are
            // drained first. oreSlot is reduced across both loops and ends the work once it
            // reaches zero.
            for (int ci = 0; ci < chests.Count; ci++)
            {
                if (oreSlot <= 0)
                {
                    break;
                }

                // Unity's implicit bool check treats a destroyed container as missing.
                Inventory inv = chests[ci] ? chests[ci].GetInventory() : null;
                if (inv == null)
                {
                    continue;
                }

                for (int oi = 0; oi < order.Count; oi++)
                {
                    if (oreSlot <= 0)
                    {
                        break;
                    }

                    Smelter.ItemConversion c = order[oi];
                    // ChestIndex.Has is used to skip chests that lack this input before any take
                    // is attempted.
                    if (!ChestIndex.Has(inv, c.m_from.m_itemData.m_shared.m_name))
                    {
                        continue;
                    }

                    bool cheated = false;
                    int got = ProdChests.TakeFrom(chests[ci], c.m_from.m_itemData.m_shared.m_name, oreSlot, ref cheated);
                    if (got <= 0)
                    {
                        continue;
                    }

                    // Ore is queued under the input's prefab (game object) name, not its shared
                    // display name.
                    string prefab = c.m_from.gameObject.name;
                    AddOre(s, nv, prefab, got, cheated);
                    oreSlot -= got;
                }
            }
        }

        /// <summary>
        /// Caches chest totals by item name only; this is valid only because AutoFuelConversions
        /// clears the cache at the start of each call.
        /// </summary>
        private static int CountOnce(List<Container> chests, string name)
        {
            int r;
            if (!_toCount.TryGetValue(name, out r))
            {
                r = ProdChests.Count(chests, name);
                _toCount[name] = r;
            }

            return r;
        }

        /// <summary>
        /// Copies the station's conversions in their original order, skipping null or incomplete
        /// entries. For a kiln, the wood inputs can be excluded, and the whole list becomes null
        /// once chests hold enough output. For a windmill, only the conversion whose output is
        /// stocked is dropped. Example: a stop setting of 2 with a max stack of 50 gives a stop
        /// level of 100 items. A setting of 0 disables the check, and Mathf.Max guards against a
        /// zero stack size.
        /// </summary>
        private static List<Smelter.ItemConversion> AutoFuelConversions(Smelter s, List<Container> chests)
        {
            bool kiln = s.m_name == N_Kiln;
            bool wind = s.m_name == N_Windmill;
            List<Smelter.ItemConversion> dst = _convs;
            dst.Clear();
            _toCount.Clear();
            if (s.m_conversion == null)
            {
                return dst;
            }

            foreach (Smelter.ItemConversion cv in s.m_conversion)
            {
                if (cv == null || cv.m_from == null || cv.m_to == null)
                {
                    continue;
                }

                string fromName = cv.m_from.m_itemData.m_shared.m_name;
                string toName = cv.m_to.m_itemData.m_shared.m_name;
                if (kiln)
                {
                    if (ProdCfg.KilnKeepWood.Value && (fromName == FineWood || fromName == RoundLog))
                    {
                        continue;
                    }

                    int cStop = ProdCfg.KilnStopCoal.Value * Mathf.Max(1, cv.m_to.m_itemData.m_shared.m_maxStackSize);
                    if (cStop > 0 && CountOnce(chests, toName) >= cStop)
                    {
                        return null;
                    }
                }

                if (wind)
                {
                    int oStop = ProdCfg.WindStopOatFlour.Value * Mathf.Max(1, cv.m_to.m_itemData.m_shared.m_maxStackSize);
                    if (oStop > 0 && CountOnce(chests, toName) >= oStop)
                    {
                        continue;
                    }
                }

                dst.Add(cv);
            }

            return dst;
        }

        /// <summary>
        /// Any failure of the reflection call, including a missing method, returns null.
        /// </summary>
        public static Smelter.ItemConversion Conversion(Smelter s, string ore)
        {
            try
            {
                return M_conv.Invoke(s, new object[] { ore }) as Smelter.ItemConversion;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One flag is shared by every call site, so only the first error from any patch is logged
        /// and later ones are silent.
        /// </summary>
        public static void LogOnce(string where, Exception e)
        {
            if (!_errLogged)
            {
                _errLogged = true;
                Plugin.Log.LogWarning("[생산] " + where + " 오류: " + e);
            }
        }

        private static bool _errLogged;

        /// <summary>
        /// These tokens are compared with Smelter.m_name and with shared item names.
        /// </summary>
        public const string N_Smelter = "$piece_smelter";
        public const string N_Furnace = "$piece_blastfurnace";
        public const string N_Kiln = "$piece_charcoalkiln";
        public const string N_Windmill = "$piece_windmill";
        public const string N_Spinning = "$piece_spinningwheel";
        public const string N_FrigidKiln = "$piece_frostkiln";
        public const string N_HotTub = "$piece_bathtub";
        public const string N_Eitr = "$piece_eitrrefinery";
        public const string FineWood = "$item_finewood";
        public const string RoundLog = "$item_roundlog";
    }
}
