/*
 * Patches for production buildings. ProdSap reaches SapCollector's private members through
 * compiled delegates with a reflection fallback, applies or restores the tick speed, and deposits
 * a full level into nearby chests. The Procreation Awake patch scales the update interval of egg
 * layers and keeps a live list so Reapply can reschedule them. The beehive and sap patches share
 * one shape. Their prefix applies speed and lets ProdChests.Gate decide whether the vanilla tick
 * runs; their postfix deposits when the building is full or passes nearby chests to
 * ProdChests.Warm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Meldador.Storage;
using UnityEngine;

namespace Meldador.Convenience
{
    internal static class ProdSap
    {
        public static readonly FieldInfo F_nview = AccessTools.Field(typeof(SapCollector), "m_nview");
        private static readonly MethodInfo M_level = AccessTools.Method(typeof(SapCollector), "GetLevel");
        private static readonly MethodInfo M_inc = AccessTools.Method(typeof(SapCollector), "IncreseLevel", new[] { typeof(int) });
        private static readonly Func<SapCollector, ZNetView> G_nview = Fast.Getter<SapCollector, ZNetView>(F_nview);
        private static readonly Func<SapCollector, int> D_level = Fast.Method<Func<SapCollector, int>>(M_level);

        /// <summary>
        /// A null compiled getter falls back to FieldInfo.GetValue.
        /// </summary>
        public static ZNetView NView(SapCollector s) { return G_nview != null ? G_nview(s) : F_nview.GetValue(s) as ZNetView; }

        public static int Level(SapCollector s) { return D_level != null ? D_level(s) : (int)M_level.Invoke(s, null); }

        public static void Apply(SapCollector s)
        {
            var p = ProdCfg.Sap;
            // When enabled, the speed has a floor of 0.1 seconds per unit. When disabled, the
            // recorded original is restored, so turning the option off undoes the change.
            if (p.On) { s.m_secPerUnit = Mathf.Max(0.1f, p.Speed.Value); return; }
            var o = ProdOrig.Of<SapCollector>(s);
            if (o != null) s.m_secPerUnit = o.m_secPerUnit;
        }

        public static int Deposit(SapCollector s, ZNetView nv, int level)
        {
            // With no spawn item nothing is deposited; otherwise the count comes from
            // DepositLevels.
            if (s.m_spawnItem == null) return 0;
            // Level changes go through the collector's own IncreseLevel via reflection, with the
            // amount that DepositLevels supplies.
            int done = ProdHive.DepositLevels(s, level, s.m_spawnItem.gameObject, s.m_spawnItem.m_itemData, ProdCfg.Sap.R,
                d => M_inc.Invoke(s, new object[] { d }), s.m_spawnPoint.position);
            if (done > 0)
            {
                // The effect and the RPC run only when something was deposited; the RPC goes to
                // everybody.
                s.m_spawnEffect.Create(s.m_spawnPoint.position, Quaternion.identity, null, 1f, -1, new ZDOID());
                nv.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
            }
            return done;
        }
    }

    [HarmonyPatch(typeof(Procreation), "Awake")]
    internal static class Patch_Procreation_Awake_EggLay
    {
        private sealed class Orig
        {
            public float Interval;
        }

        private static readonly ConditionalWeakTable<Procreation, Orig> _orig = new ConditionalWeakTable<Procreation, Orig>();
        private static readonly List<Procreation> _live = new List<Procreation>();

        private static float Interval(Procreation p)
        {
            // The first interval seen is the baseline, so repeated calls never compound.
            if (!_orig.TryGetValue(p, out var o))
            {
                o = new Orig { Interval = p.m_updateInterval };
                _orig.Add(p, o);
            }
            float m = ProdGrowth.Mult(ProdCfg.EggLayMult);
            // A multiplier of exactly 1 returns the original. Otherwise the original is divided by
            // it with a 1 s floor: 600 with a multiplier of 4 gives 150, and with 1000 it gives 1.
            return m == 1f ? o.Interval : Mathf.Max(1f, o.Interval / m);
        }

        private static void Prefix(Procreation __instance)
        {
            // Animals that are not egg layers are neither changed nor tracked.
            if (!ProdGrowth.IsEggLayer(__instance)) return;
            __instance.m_updateInterval = Interval(__instance);
            // Destroyed Unity objects compare equal to null, so pruning here drops them before the
            // new one is added.
            _live.RemoveAll(x => x == null);
            _live.Add(__instance);
        }

        /// 배율/끔을 바꾸면 남아있는 부화기에 바로 건다
        public static void Reapply()
        {
            _live.RemoveAll(x => x == null);
            foreach (var p in _live)
                try
                {
                    float v = Interval(p);
                    // Only changed intervals are rescheduled. The old repeating invoke is
                    // cancelled, and a new one starts after a random delay between v and 2v.
                    if (Mathf.Approximately(v, p.m_updateInterval)) continue;
                    p.m_updateInterval = v;
                    p.CancelInvoke("Procreate");
                    p.InvokeRepeating("Procreate", UnityEngine.Random.Range(v, v * 2f), v);
                }
                catch
                {
                }
        }
    }

    [HarmonyPatch(typeof(Beehive), "UpdateBees")]
    internal static class ProdPatch_Beehive_UpdateBees
    {
        private static bool Prefix(Beehive __instance)
        {
            // Returning false skips vanilla UpdateBees until the world is ready.
            if (!Shared.WorldReady) return false;
            try
            {
                ProdBeehive.Apply(__instance);
                if (!ProdCfg.Beehive.Dep) return true;
                var nv = ProdBeehive.NView(__instance);
                // Only the owner of the network object gates and deposits; all others run vanilla.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;
                return ProdChests.Gate(__instance, ProdCfg.Beehive.R);
            }
            catch (Exception ex)
            {
                // Exceptions are logged through LogOnce and vanilla runs.
                ProdSmelter.LogOnce("Beehive.UpdateBees", ex);
                return true;
            }
        }

        private static void Postfix(Beehive __instance)
        {
            if (!Shared.WorldReady) return;
            try
            {
                if (!ProdCfg.Beehive.Dep) return;
                var nv = ProdBeehive.NView(__instance);
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || !ProdChests.Gate(__instance, ProdCfg.Beehive.R)) return;
                int level = ProdBeehive.Level(__instance);
                if (level <= 0) return;
                // At the honey cap the whole level is deposited. Below it, ProdChests.Every with 5
                // s gates a call that passes the chests found within range to Warm.
                if (level >= __instance.m_maxHoney)
                    ProdBeehive.Deposit(__instance, level);
                else if (ProdChests.Every(__instance, 5f))
                    ProdChests.Warm(ProdChests.Find(__instance.transform.position, ProdCfg.Beehive.R, true), 2);
            }
            catch (Exception ex)
            {
                ProdSmelter.LogOnce("Beehive.UpdateBees", ex);
            }
        }
    }

    [HarmonyPatch(typeof(SapCollector), "UpdateTick")]
    internal static class ProdPatch_Sap_UpdateTick
    {
        private static bool Prefix(SapCollector __instance)
        {
            // This prefix matches the beehive one step for step, with the sap collector's config
            // and accessors.
            if (!Shared.WorldReady) return false;
            try
            {
                ProdSap.Apply(__instance);
                if (!ProdCfg.Sap.Dep) return true;
                var nv = ProdSap.NView(__instance);
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;
                return ProdChests.Gate(__instance, ProdCfg.Sap.R);
            }
            catch (Exception ex)
            {
                ProdSmelter.LogOnce("SapCollector.UpdateTick", ex);
                return true;
            }
        }

        private static void Postfix(SapCollector __instance)
        {
            if (!Shared.WorldReady) return;
            try
            {
                if (!ProdCfg.Sap.Dep) return;
                var nv = ProdSap.NView(__instance);
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || !ProdChests.Gate(__instance, ProdCfg.Sap.R)) return;
                int level = ProdSap.Level(__instance);
                if (level <= 0) return;
                // Full means m_maxLevel here; the deposit gets the net view so it can send the
                // effects RPC.
                if (level >= __instance.m_maxLevel)
                    ProdSap.Deposit(__instance, nv, level);
                else if (ProdChests.Every(__instance, 5f))
                    ProdChests.Warm(ProdChests.Find(__instance.transform.position, ProdCfg.Sap.R, true), 2);
            }
            catch (Exception ex)
            {
                ProdSmelter.LogOnce("SapCollector.UpdateTick", ex);
            }
        }
    }
}
