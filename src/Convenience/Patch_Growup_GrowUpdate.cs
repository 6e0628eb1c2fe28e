/*
 * Before each GrowUpdate, rescales the Growup's grow time by the offspring growth multiplier, and
 * skips the vanilla update entirely until the world is ready.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace Meldador.Convenience;

[HarmonyPatch(typeof(Growup), "GrowUpdate")]
static class Patch_Growup_GrowUpdate
{
    sealed class Orig
    {
        public float Time;
    }

    static readonly ConditionalWeakTable<Growup, Orig> _orig = new ConditionalWeakTable<Growup, Orig>();

    static bool Prefix(Growup __instance)
    {
        if (!Shared.WorldReady) return false;

        // The first m_growTime seen is stored, so each call divides that base value rather than an
        // already-divided one. With a base of 100 and a multiplier of 2, the result stays 50
        // instead of shrinking on every call.
        if (!_orig.TryGetValue(__instance, out var o))
        {
            o = new Orig { Time = __instance.m_growTime };
            _orig.Add(__instance, o);
        }

        __instance.m_growTime = o.Time / ProdGrowth.Mult(ProdCfg.OffspringGrowMult);
        return true;
    }
}
