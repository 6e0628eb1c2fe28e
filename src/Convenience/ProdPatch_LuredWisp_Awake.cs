/*
 * When the wisp option is on, each lured wisp that is not an ember gets its daylight-despawn flag
 * set before Awake, and WispDay keeps it in daylight.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(LuredWisp), "Awake")]
    internal static class ProdPatch_LuredWisp_Awake
    {
        static void Prefix(LuredWisp __instance)
        {
            try
            {
                if (ProdCfg.WispOn.Value && !ProdPyre.IsEmber(__instance)) __instance.m_despawnInDaylight = !ProdCfg.WispDay.Value;
            }
            catch (Exception e) { ProdSmelter.LogOnce("LuredWisp.Awake", e); }
        }
    }
}
