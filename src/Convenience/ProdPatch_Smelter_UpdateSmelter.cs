/*
 * Prefix on Smelter.UpdateSmelter. It skips the vanilla update before the world is ready, and
 * otherwise runs automation ahead of it. Hot tubs only get their fuel topped up to maximum. Other
 * smelters have their ProdSmelter station settings applied; then, on the owner, deferred output is
 * dropped or retried, fuel is pulled from chests, and nearby chests are warmed every 5 seconds
 * while the queue is not empty. A failed ProdChests.Gate skips the vanilla update for that tick;
 * exceptions go to LogOnce and the vanilla update still runs.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience;

[HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
static class ProdPatch_Smelter_UpdateSmelter
{
    static Vector3 OutPos(Smelter s)
    {
        if (s.m_outputPoint != null) return s.m_outputPoint.position;
        // Without an output point, items go one unit above the smelter.
        return s.transform.position + Vector3.up;
    }

    static bool Prefix(Smelter __instance)
    {
        if (!Shared.WorldReady) return false;

        try
        {
            var nv = ProdSmelter.NView(__instance);
            if (nv == null || !nv.IsValid()) return true;

            if (__instance.m_name == ProdSmelter.N_HotTub)
            {
                if (ProdCfg.FireOn.Value && nv.IsOwner() && __instance.m_maxFuel > 0)
                {
                    var zdo = nv.GetZDO();
                    // The fuel is written only when it is below m_maxFuel, which avoids a ZDO
                    // write on every update.
                    if (zdo.GetFloat(ZDOVars.s_fuel, 0f) < __instance.m_maxFuel)
                        zdo.Set(ZDOVars.s_fuel, (float)__instance.m_maxFuel);
                }

                return true;
            }

            var st = ProdSmelter.StationFor(__instance);
            if (st == null) return true;

            ProdSmelter.Apply(__instance, st);

            // Only the owner touches deferred items, chests and fuel; other clients just run
            // vanilla.
            if (!nv.IsOwner()) return true;

            // When the station or depositing is off, deferred items are dropped at the output
            // point instead of staying queued.
            if ((!st.On || !st.Dep) && ProdDefer.Amount(nv.GetZDO()) > 0)
                ProdDefer.DropAll(nv.GetZDO(), OutPos(__instance));

            if (!st.On) return true;

            // This runs only when depositing or fueling is on; a false Gate result returns false,
            // which skips vanilla UpdateSmelter for this tick.
            if ((st.Dep || st.Fuel) && !ProdChests.Gate(__instance, st.R)) return false;

            if (ProdDefer.Amount(nv.GetZDO()) > 0)
                ProdDefer.Retry(nv.GetZDO(), __instance.transform.position, st.R, st.CheckWard, OutPos(__instance));

            if (st.Fuel) ProdSmelter.AutoFuel(__instance, nv, st);

            if (st.Dep && ProdSmelter.QueueSize(__instance) > 0 && ProdChests.Every(__instance, 5f))
                ProdChests.Warm(ProdChests.Find(__instance.transform.position, st.R, st.CheckWard), 2);
        }
        catch (Exception e)
        {
            ProdSmelter.LogOnce("Smelter.UpdateSmelter", e);
        }

        return true;
    }
}
