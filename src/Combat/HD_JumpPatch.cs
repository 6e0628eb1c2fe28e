/*
 * Stores the height and time of a jump for the fall-damage patch. The jump is recorded only when
 * the prefix saw the character grounded or swimming and neither knocked back nor staggering, the
 * jump-ascent exception is on, and HD covers the character.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat;

[HarmonyPatch(typeof(Character), "Jump")]
internal static class HD_JumpPatch
{
    private static void Prefix(Character __instance, out bool __state)
    {
        __state = __instance != null && (__instance.IsOnGround() || __instance.IsSwimming()) && !__instance.IsKnockedBack() && !__instance.IsStaggering();
    }

    private static void Postfix(Character __instance, bool __state)
    {
        if (__state && Plugin.HD_Except(Plugin.HD_IgnoreJumpAscent) && HD.Active(__instance))
        {
            HD.State state = HD.Get(__instance);
            state.JumpStartY = __instance.transform.position.y;
            state.JumpRecordedAt = Time.time;
        }
    }
}
