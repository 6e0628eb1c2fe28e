/*
 * Before each CookingStation's Awake runs, applies the ProdCookStation times to it, and logs a
 * warning with the exception message if that throws.
 */
using System;
using HarmonyLib;

namespace Meldador.Convenience;

[HarmonyPatch(typeof(CookingStation), "Awake")]
static class Patch_CookingStation_Awake
{
    static void Prefix(CookingStation __instance)
    {
        try
        {
            ProdCookStation.ApplyTimes(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[생산] 요리대 설정 실패: " + e.Message);
        }
    }
}
