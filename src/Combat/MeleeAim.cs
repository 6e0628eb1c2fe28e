/*
 * Holds the vertical melee-aim settings and the target search used by the GetMeleeAttackDir patch.
 * The settings are a toggle that defaults to on and a maximum pitch that defaults to 45 with a
 * range of 0–89, registered with sync.Add. FindTarget flattens the forward vector and sphere-casts
 * along it. It picks the nearest qualifying character and returns the unit direction to the
 * midpoint between that character's top and center points.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Meldador.Combat;

internal static class MeleeAim
{
    public static ConfigEntry<bool> MeleeOn;

    public static ConfigEntry<float> MaxPitch;

    public static void Init(ConfigFile config, ServerSync sync)
    {
        string p = Shared.P("Meldador.Combat", "9. 근접 공격");
        MeleeOn = config.Bind(p, "사용", true,
            "근접 공격이 앞쪽 가까운 몬스터의 높이를 따라 위아래로 휘두릅니다(좌우 방향은 그대로). 끄면 바닐라.");
        MaxPitch = config.Bind(p, "최대 각도(도)", 45f,
            new ConfigDescription("위아래로 따라가는 최대 각도입니다. 0 = 따라가지 않음.", new AcceptableValueRange<float>(0f, 89f)));
        sync.Add(MeleeOn, MaxPitch);
    }

    /// <summary>
    /// Searches layer 13 first. Layer 9 is tried only when the first search finds nothing.
    /// </summary>
    internal static bool FindTarget(Humanoid owner, Vector3 pivot, Vector3 fwd, float range, float halfAngle, out Vector3 dir)
    {
        dir = default(Vector3);
        if (owner == null)
        {
            return false;
        }
        // Only the horizontal part decides the cone; a forward vector pointing straight up or down
        // yields no target.
        Vector3 hFwd = new Vector3(fwd.x, 0f, fwd.z);
        if (hFwd.sqrMagnitude < 1E-06f)
        {
            return false;
        }
        hFwd.Normalize();
        if (FindOnLayer(owner, pivot, fwd, hFwd, range, halfAngle, 1 << 13, ref dir))
        {
            return true;
        }
        return FindOnLayer(owner, pivot, fwd, hFwd, range, halfAngle, 1 << 9, ref dir);
    }

    private static bool FindOnLayer(Humanoid owner, Vector3 pivot, Vector3 fwd, Vector3 hFwd, float range, float halfAngle, int layerMask, ref Vector3 dir)
    {
        // The cast follows the full forward vector with a radius of 0.35, not the flattened one.
        RaycastHit[] hits = Physics.SphereCastAll(pivot, 0.35f, fwd, range, layerMask);
        if (hits == null || hits.Length == 0)
        {
            return false;
        }
        bool result = false;
        float nearest = float.MaxValue;
        Vector3 bestDir = default(Vector3);
        foreach (RaycastHit raycastHit in hits)
        {
            Collider collider = raycastHit.collider;
            if (collider == null)
            {
                continue;
            }
            Character target = collider.GetComponentInParent<Character>();
            // A hit counts only if it is on a living non-player character, is not the owner, is
            // outside the owner's group, and has a horizontal bearing within halfAngle. Example:
            // with halfAngle 30, a hit 40° to the side is rejected.
            if (!(target == null) && !(target == owner) && !target.IsDead() && !target.IsPlayer() && !BaseAI.IsSameGroup(target, owner) && !(Vector3.Angle(hFwd, new Vector3(raycastHit.point.x - pivot.x, 0f, raycastHit.point.z - pivot.z)) > halfAngle))
            {
                // Distance and direction are measured to the midpoint between the top and center
                // points, not to the ray hit point.
                Vector3 toTarget = (target.GetTopPoint() + target.GetCenterPoint()) * 0.5f - pivot;
                float magnitude = toTarget.magnitude;
                if (magnitude < nearest)
                {
                    nearest = magnitude;
                    // Dividing by at least 0.0001 keeps a target at the pivot from producing
                    // infinities.
                    bestDir = toTarget / Mathf.Max(magnitude, 0.0001f);
                    result = true;
                }
            }
        }
        if (result)
        {
            dir = bestDir;
        }
        return result;
    }
}
