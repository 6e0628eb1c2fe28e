/*
 * Keeps shield generators at full fuel while ProdCfg.FireOn is set, acting only on the ZNetView
 * owner. One postfix refills after OnProjectileHit and RPC_Attack. An Update prefix, gated by
 * ProdChests.Every with a 1-second interval, refills when fuel is below m_maxFuel. The Update
 * patch prefers delegates from Fast and falls back to reflection when they are null. Both patches
 * report exceptions through ProdSmelter.LogOnce.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Meldador.Convenience;

[HarmonyPatch]
static class ProdPatch_ShieldGenerator_Hit
{
    static readonly FieldInfo F_nview = AccessTools.Field(typeof(ShieldGenerator), "m_nview");
    static readonly MethodInfo M_setFuel = AccessTools.Method(typeof(ShieldGenerator), "SetFuel", new[] { typeof(float) });

    /// <summary>
    /// The same postfix applies to both targets, so a projectile hit and an attack RPC both trigger
    /// a refill.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ShieldGenerator), "OnProjectileHit");
        yield return AccessTools.Method(typeof(ShieldGenerator), "RPC_Attack");
    }

    static void Postfix(ShieldGenerator __instance)
    {
        try
        {
            if (!ProdCfg.FireOn.Value) return;

            var nv = F_nview.GetValue(__instance) as ZNetView;

            // Non-owners are skipped, so only the owning client writes the fuel value.
            if (nv != null && nv.IsValid() && nv.IsOwner())
                M_setFuel.Invoke(__instance, new object[] { (float)__instance.m_maxFuel });
        }
        catch (Exception e)
        {
            ProdSmelter.LogOnce("ShieldGenerator.Hit", e);
        }
    }
}

[HarmonyPatch(typeof(ShieldGenerator), "Update")]
static class ProdPatch_ShieldGenerator_Update
{
    static readonly FieldInfo F_nview = AccessTools.Field(typeof(ShieldGenerator), "m_nview");
    static readonly MethodInfo M_getFuel = AccessTools.Method(typeof(ShieldGenerator), "GetFuel");
    static readonly MethodInfo M_setFuel = AccessTools.Method(typeof(ShieldGenerator), "SetFuel", new[] { typeof(float) });
    internal static readonly Func<ShieldGenerator, ZNetView> G_nview = Fast.Getter<ShieldGenerator, ZNetView>(F_nview);
    static readonly Func<ShieldGenerator, float> D_getFuel = Fast.Method<Func<ShieldGenerator, float>>(M_getFuel);
    internal static readonly Action<ShieldGenerator, float> D_setFuel = Fast.Method<Action<ShieldGenerator, float>>(M_setFuel);

    static void Prefix(ShieldGenerator __instance)
    {
        try
        {
            if (!ProdCfg.FireOn.Value || !ProdChests.Every(__instance, 1f)) return;

            var nv = G_nview != null ? G_nview(__instance) : F_nview.GetValue(__instance) as ZNetView;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

            float fuel = D_getFuel != null ? D_getFuel(__instance) : (float)M_getFuel.Invoke(__instance, null);
            // Nothing is done when fuel is already full, so a full generator is not rewritten on
            // every check.
            if (fuel >= __instance.m_maxFuel) return;

            if (D_setFuel != null)
            {
                // The delegate path returns early; reflection is used only when the delegate could
                // not be built.
                D_setFuel(__instance, __instance.m_maxFuel);
                return;
            }

            M_setFuel.Invoke(__instance, new object[] { (float)__instance.m_maxFuel });
        }
        catch (Exception e)
        {
            ProdSmelter.LogOnce("ShieldGenerator.Update", e);
        }
    }
}
