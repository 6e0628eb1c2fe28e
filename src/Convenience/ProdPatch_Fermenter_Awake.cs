using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
// Fermenter: applies the production settings on Awake; failures are logged once.
[HarmonyPatch(typeof(Fermenter), "Awake")]
internal static class ProdPatch_Fermenter_Awake
{
    private static void Prefix(Fermenter __instance)
    {
        // The exception is caught so it never escapes into Fermenter.Awake, and it is logged only
        // once.
        try { ProdFermenter.Apply(__instance); }
        catch (Exception e) { ProdSmelter.LogOnce("Fermenter.Awake", e); }
    }
}
}
