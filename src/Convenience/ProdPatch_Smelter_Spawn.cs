/*
 * Moves a smelter's output into nearby chests before the game spawns it. This happens only for the
 * owner of a valid station that has deposit enabled and a known conversion for the ore; in every
 * other case the original Spawn runs untouched. The stored amount is subtracted from the ref
 * stack, and the original runs only for whatever is left.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Meldador.Convenience {
    [HarmonyPatch(typeof(Smelter), "Spawn")]
    internal static class ProdPatch_Smelter_Spawn {
        private static bool Prefix(Smelter __instance, string ore, ref int stack) {
            try {
                ProdStation c = ProdSmelter.StationFor(__instance);
                if (c == null || !c.Dep || stack <= 0)
                    return true;
                ZNetView nv = ProdSmelter.NView(__instance);
                if (nv == null || !nv.IsValid() || !nv.IsOwner())
                    return true;
                Smelter.ItemConversion conv = ProdSmelter.Conversion(__instance, ore);
                if (conv == null || conv.m_to == null)
                    return true;
                // Chests are searched within the station's radius, with an optional ward check.
                List<Container> chests = ProdChests.Find(__instance.transform.position, c.R, c.CheckWard);
                if (chests.Count == 0)
                    return true;
                bool cheated = ProdChests.QueuedCheated(nv.GetZDO());
                bool blocked;
                // n counts the items actually stored. blocked reports that some chest could not be
                // written yet.
                int n = ProdChests.Deposit(chests, conv.m_to.gameObject, stack, cheated, out blocked);
                // While a remote chest has yet to answer, the remainder is queued with ProdDefer and
                // counts as stored.
                if (stack - n > 0 && blocked && ProdDefer.Add(nv.GetZDO(), conv.m_to.gameObject, stack - n, cheated))
                    n = stack;
                // If nothing was stored or queued, the full stack goes to the original.
                if (n <= 0)
                    return true;
                __instance.m_produceEffects.Create(__instance.transform.position, __instance.transform.rotation);
                stack -= n;
                // For example, a stack of 10 with 7 stored leaves 3 for the original to spawn,
                // while storing all 10 skips it.
                return stack > 0;
            }
            catch (Exception e) {
                // The error is logged through LogOnce, and the original Spawn still runs.
                ProdSmelter.LogOnce("Smelter.Spawn", e);
                return true;
            }
        }
    }
}
