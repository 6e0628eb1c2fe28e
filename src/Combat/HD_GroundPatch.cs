/*
 * Applies custom fall damage to characters that HD.Active covers, before the game's own
 * ground-contact update. While a character is airborne its state is flagged; on the first grounded
 * call after that, the fall is measured from HD.MaxAirAltitude down to the current height. Exempt
 * characters and landings inside the flying grace window are skipped, and the rest are hurt
 * through Damage with HD.OurHit set. For players, HD.SuppressVanilla is set while the original
 * runs, and the Finalizer clears it.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat;

[HarmonyPatch(typeof(Character), "UpdateGroundContact")]
internal static class HD_GroundPatch
{
    private static void Prefix(Character __instance)
    {
        if (!(HD.Active(__instance) && !__instance.IsDead()))
        {
            return;
        }
        bool isPlayer = __instance.IsPlayer();
        if (!HD.GroundContact(__instance))
        {
            HD.Get(__instance).WasAirborne = true;
            return;
        }
        if (!HD.TryGet(__instance, out var st))
        {
            return;
        }
        bool wasAirborne = st.WasAirborne;
        st.WasAirborne = false;
        if (!wasAirborne)
        {
            // A jump record older than 0.5 s while the character stays grounded is discarded, so a
            // jump that never left the ground cannot cap a later fall.
            if (st.JumpStartY.HasValue && Time.time - st.JumpRecordedAt > 0.5f)
            {
                st.JumpStartY = null;
            }
            return;
        }
        if (isPlayer)
        {
            HD.SuppressVanilla = __instance;
        }
        float y = __instance.transform.position.y;
        float b = HD.MaxAirAltitude(__instance);
        if (Plugin.HD_Except(Plugin.HD_IgnoreJumpAscent) && st.JumpStartY.HasValue)
        {
            // Example: a jump from y=10 that peaks at 11.2 and lands at 10 counts as a fall of 0,
            // not 1.2.
            b = Mathf.Min(b, st.JumpStartY.Value);
        }
        float fall = Mathf.Max(0f, b - y);
        if (st.Name == null)
        {
            st.Name = __instance.gameObject.name;
        }
        if (HD.IsExempt(__instance, st))
        {
            st.JumpStartY = null;
            return;
        }
        if (Plugin.HD_Except(Plugin.HD_IgnoreFlyingLandings) && Time.time < st.FlyingGraceUntil)
        {
            st.JumpStartY = null;
            return;
        }
        st.JumpStartY = null;
        float minHeight = Plugin.HD_MinHeight.Value;
        if (!(fall <= minHeight))
        {
            // Example: fall 12, minimum 4, interval 2, 5 per interval gives (8 / 2) × 5 = 20,
            // which is then capped if MaxDamage is above 0.
            float damage = (fall - minHeight) / Plugin.HD_Interval.Value * Plugin.HD_PerInterval.Value;
            if (Plugin.HD_MaxDamage.Value > 0f)
            {
                damage = Mathf.Min(damage, Plugin.HD_MaxDamage.Value);
            }
            // SEMan may lower the amount; damage is passed both as input and as the ref output.
            __instance.GetSEMan()?.ModifyFallDamage(damage, ref damage);
            if (damage > 0f)
            {
                HitData hitData = new HitData();
                hitData.m_damage.m_damage = damage;
                hitData.m_point = (Vector3)HD.F_contactPoint.GetValue(__instance);
                hitData.m_dir = (Vector3)HD.F_contactNormal.GetValue(__instance);
                hitData.m_hitType = HitData.HitType.Fall;
                // OurHit is true only during this Damage call, and the finally block resets it
                // even if Damage throws.
                HD.OurHit = true;
                try
                {
                    __instance.Damage(hitData);
                }
                finally
                {
                    HD.OurHit = false;
                }
            }
        }
    }

    /// <summary>
    /// Runs after the original even when it throws, so SuppressVanilla lasts only for this one
    /// contact update.
    /// </summary>
    private static void Finalizer()
    {
        HD.SuppressVanilla = null;
    }
}
