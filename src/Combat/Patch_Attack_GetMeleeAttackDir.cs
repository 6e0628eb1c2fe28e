/*
 * Tilts the local player's melee swings up or down toward a nearby monster. The prefix raises
 * Attack.m_maxYAngle to MaxPitch when the current value is lower, and keeps the old value in
 * __state, where -1 means unchanged. The postfix asks MeleeAim.FindTarget for a target and
 * replaces attackDir with a vector that keeps the player's yaw but uses the target's clamped
 * pitch. The finalizer restores m_maxYAngle even when an exception occurs.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat;

[HarmonyPatch(typeof(Attack), "GetMeleeAttackDir")]
internal static class Patch_Attack_GetMeleeAttackDir
{
    private static readonly FieldInfo F_character = AccessTools.Field(typeof(Attack), "m_character");

    private static readonly System.Func<Attack, Humanoid> G_character = Fast.Getter<Attack, Humanoid>(F_character);

    /// <summary>
    /// Uses the compiled getter, or plain reflection when it is unavailable.
    /// </summary>
    private static Humanoid Owner(Attack a)
    {
        if (G_character != null)
        {
            return G_character(a);
        }
        return F_character.GetValue(a) as Humanoid;
    }

    private static void Prefix(Attack __instance, out float __state)
    {
        __state = -1f;
        if (!MeleeAim.MeleeOn.Value || MeleeAim.MaxPitch.Value <= 0f)
        {
            return;
        }
        Humanoid humanoid = Owner(__instance);
        if (!(humanoid == null) && !(humanoid != Player.m_localPlayer))
        {
            float maxPitch = MeleeAim.MaxPitch.Value;
            if (__instance.m_maxYAngle < maxPitch)
            {
                __state = __instance.m_maxYAngle;
                __instance.m_maxYAngle = maxPitch;
            }
        }
    }

    private static void Postfix(Attack __instance, ref Transform originJoint, ref Vector3 attackDir, float __state)
    {
        try
        {
            if (!MeleeAim.MeleeOn.Value || MeleeAim.MaxPitch.Value <= 0f)
            {
                return;
            }
            Humanoid humanoid = Owner(__instance);
            if (!(humanoid == null) && !(humanoid != Player.m_localPlayer) && !(originJoint == null))
            {
                Vector3 forward = humanoid.transform.forward;
                // The search cone is never narrower than 30° on each side; an attack angle of 90
                // gives 45.
                float halfAngle = Mathf.Max(30f, __instance.m_attackAngle * 0.5f);
                if (MeleeAim.FindTarget(humanoid, originJoint.position, forward, __instance.m_attackRange, halfAngle, out var dir))
                {
                    Vector3 heading = new Vector3(forward.x, 0f, forward.z).normalized;
                    // Example: a target 1 m up and 1 m away
                    // horizontally gives 45 degrees.
                    float pitch = Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
                    float maxPitch = Mathf.Clamp(MeleeAim.MaxPitch.Value, 0f, 89f);
                    pitch = Mathf.Clamp(pitch, 0f - maxPitch, maxPitch);
                    // Example: a pitch of 30 gives 0.866 of the horizontal heading plus 0.5 up, so
                    // only the vertical angle changes.
                    attackDir = (heading * Mathf.Cos(pitch * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(pitch * Mathf.Deg2Rad)).normalized;
                }
            }
        }
        catch
        {
        }
    }

    private static System.Exception Finalizer(Attack __instance, float __state, System.Exception __exception)
    {
        // __state is 0 or more only when Prefix changed the value, so untouched attacks keep their
        // own angle.
        if (__state >= 0f && __instance != null)
        {
            __instance.m_maxYAngle = __state;
        }
        return __exception;
    }
}
