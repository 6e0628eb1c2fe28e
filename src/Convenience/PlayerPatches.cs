/*
 * Two player-side tweaks. After a profile loads, its first-spawn flag is cleared when both the
 * player module and skip-intro settings are on. Before each ship physics tick, sail force and
 * backward force are set to the ProdOrig values times the ship speed setting.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience;

[HarmonyPatch(typeof(PlayerProfile), "LoadPlayerFromDisk")]
static class Patch_PlayerProfile_Load
{
    static void Postfix(PlayerProfile __instance)
    {
        if (PlayerModule.PlayerOn.Value && PlayerModule.SkipIntro.Value)
            __instance.m_firstSpawn = false;
    }
}

[HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
static class Patch_Ship_Speed
{
    static void Prefix(Ship __instance)
    {
        try
        {
            var orig = ProdOrig.Of(__instance);
            if (orig == null) return;

            // The multiplier is clamped to 0.5 to 10 and defaults to 1 when the setting is absent.
            // A setting of 20 gives 10, so an orig sail factor of 0.05 becomes 0.5.
            float mult = PlayerModule.ShipSpeed == null ? 1f : Mathf.Clamp(PlayerModule.ShipSpeed.Value, 0.5f, 10f);
            float sail = orig.m_sailForceFactor * mult;
            float back = orig.m_backwardForce * mult;

            // The fields are written only when the value differs.
            if (__instance.m_sailForceFactor != sail) __instance.m_sailForceFactor = sail;
            if (__instance.m_backwardForce != back) __instance.m_backwardForce = back;
        }
        catch
        {
        }
    }
}
