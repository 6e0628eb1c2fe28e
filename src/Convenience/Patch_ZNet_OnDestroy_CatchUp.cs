/*
 * Reapplies PlayerModule's max catch-up setting after ZNet is destroyed.
 */
using HarmonyLib;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class Patch_ZNet_OnDestroy_CatchUp
    {
        static void Postfix()
        {
            PlayerModule.ApplyMaxCatchUp();
        }
    }
}
