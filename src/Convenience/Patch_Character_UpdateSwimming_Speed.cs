/*
 * Before each swim update on a player, sets swim speed and acceleration to baseline values times a
 * configured multiplier, clamped to 0.5–5, or 1 when the player module is off.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    internal static class Patch_Character_UpdateSwimming_Speed
    {
        private static float _speed = -1f;
        private static float _accel = -1f;

        private static void Prefix(Character __instance)
        {
            if (!(__instance is Player))
            {
                return;
            }

            // A value of -1 means unset: the first player seen supplies the shared baseline, so
            // repeated updates never compound the multiplier.
            if (_speed < 0f)
            {
                _speed = __instance.m_swimSpeed;
                _accel = __instance.m_swimAcceleration;
            }

            float m = PlayerModule.PlayerOn.Value ? Mathf.Clamp(PlayerModule.SwimSpeed.Value, 0.5f, 5f) : 1f;
            __instance.m_swimSpeed = _speed * m;
            __instance.m_swimAcceleration = _accel * m;
        }
    }
}
