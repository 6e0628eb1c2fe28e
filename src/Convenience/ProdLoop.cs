/*
 * Holds production output that nearby chests could not take, and gates and extends
 * CookingStation.UpdateCooking. ProdDefer keeps one prefab kind per ZDO, storing its name, count,
 * start time and a cheated flag under fixed keys. Retry deposits what it can and drops the rest
 * once waiting ends, and DropAll empties the hold. One prefix cancels cooking until the world is
 * ready. The other applies frost foundry settings, then, as owner, pins oven fuel at maximum or
 * refuels the foundry from chests.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// 생산물 보류. 상자가 막혀 넣지 못한 생산물을 ZDO 에 쌓아 두고 다음 기회에 다시 넣어 본다.
    /// 30초가 지나도 못 넣으면 바닥에 떨어뜨린다.
    /// </summary>
    internal static class ProdDefer
    {
        private static long Now()
        {
            // Uses network time when ZNet exists and the local clock otherwise, both in ticks.
            return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : System.DateTime.Now.Ticks;
        }

        /// <summary>
        /// 0 보다 크면 보류하지 않는다(Add 가 false 를 돌려준다).
        /// </summary>
        public static int NoDefer;

        private const string KPrefab = "MiteRia.Defer.Prefab";
        private const string KAmount = "MiteRia.Defer.Amount";
        private const string KSince = "MiteRia.Defer.Since";
        private const string KCheated = "MiteRia.Defer.Cheated";
        private const double MaxWaitSec = 30;

        public static int Amount(ZDO zdo) { return zdo != null ? zdo.GetInt(KAmount, 0) : 0; }

        public static bool Add(ZDO zdo, GameObject prefab, int amount, bool cheated)
        {
            if (NoDefer > 0) return false;
            if (zdo == null || prefab == null || amount <= 0) return false;
            int held = zdo.GetInt(KAmount, 0);
            string name = prefab.name;
            if (held > 0 && zdo.GetString(KPrefab, string.Empty) != name) return false; /// 다른 종류가 이미 보류 중
            // The start time and cheated flag reset only when the hold was empty, so later
            // additions raise the count but keep the original timer.
            if (held <= 0)
            {
                zdo.Set(KPrefab, name);
                zdo.Set(KSince, Now());
                zdo.Set(KCheated, false);
            }
            zdo.Set(KAmount, held + amount);
            // Cheated is sticky: once any added batch is cheated, the whole held amount counts as
            // cheated.
            if (cheated) zdo.Set(KCheated, true);
            return true;
        }

        /// <summary>보류 중인 생산물을 주변 상자에 다시 넣어 본다. 막혀 있고 30초가 안 지났으면 계속 보류, 아니면 남은 것을 <c>drop</c> 에 떨어뜨린다.</summary>
        public static void Retry(ZDO zdo, Vector3 center, float range, bool checkWard, Vector3 drop)
        {
            int held = Amount(zdo);
            if (held <= 0) return;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetString(KPrefab, string.Empty)) : null;
            // A prefab name that cannot be found cannot be recreated, so the hold is discarded.
            if (prefab == null) { Clear(zdo); return; }
            bool cheated = zdo.GetBool(KCheated, false);
            int put;
            bool blocked;
            put = ProdChests.Deposit(ProdChests.Find(center, range, checkWard), prefab, held, cheated, out blocked);
            held -= put;

            double age = new System.TimeSpan(Now() - zdo.GetLong(KSince, Now())).TotalSeconds;
            // It keeps waiting only while something is left, chests reported blocked, and age is
            // within 0 to 30 s. For example, 12 held with 5 deposited and blocked at 10 s stores 7
            // for later. A negative age drops at once.
            if (held > 0 && blocked && age < MaxWaitSec && age >= 0)
            {
                zdo.Set(KAmount, held);
                return;
            }
            if (held > 0) ProdChests.Drop(prefab, drop, held, cheated);
            Clear(zdo);
        }

        public static void DropAll(ZDO zdo, Vector3 pos)
        {
            int held = Amount(zdo);
            if (held > 0)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetString(KPrefab, string.Empty)) : null;
                if (prefab != null) ProdChests.Drop(prefab, pos, held, zdo.GetBool(KCheated, false));
                Clear(zdo);
            }
        }

        /// <summary>
        /// Only the amount and prefab are cleared; the next Add into an empty hold rewrites the
        /// start time.
        /// </summary>
        private static void Clear(ZDO zdo) { zdo.Set(KAmount, 0); zdo.Set(KPrefab, string.Empty); }
    }

    /// <summary>월드가 준비되기 전에는 조리를 진행하지 않는다.</summary>
    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    internal static class ProdGate_CookingStation_UpdateCooking
    {
        /// <summary>
        /// Returning false here skips the original UpdateCooking.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix()
        {
            return Shared.WorldReady;
        }
    }

    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    internal static class ProdPatch_CookingStation_UpdateCooking
    {
        static void Prefix(CookingStation __instance)
        {
            if (!Shared.WorldReady) return;
            try
            {
                ProdCooking.Apply(__instance);

                ZNetView nv = ProdCooking.NView(__instance);
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

                // An oven has its fuel pinned at maximum. Otherwise refueling is tried only for a
                // fuel-using frost foundry with auto-fuel on, and only when both ProdChests.Every
                // and ProdChests.Gate pass.
                if (ProdCooking.OvenInfinite(__instance))
                {
                    /// 가마 연료를 항상 최대로 유지한다.
                    if (ProdCooking.Fuel(__instance) < __instance.m_maxFuel)
                        nv.GetZDO().Set(ZDOVars.s_fuel, (float)__instance.m_maxFuel);
                }
                else if (__instance.m_useFuel && __instance.m_name == ProdCooking.N_FrostFoundry && ProdCfg.FrostFoundry.Fuel
                         && ProdChests.Every(__instance, 1f) && ProdChests.Gate(__instance, ProdCfg.FrostFoundry.R))
                    ProdCooking.AutoFuel(__instance, nv);
            }
            catch (System.Exception e) { ProdSmelter.LogOnce("CookingStation.UpdateCooking", e); }
        }
    }
}
