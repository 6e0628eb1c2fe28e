/*
 * Controls damage between non-player characters when TK_Enabled is on. Grudges make the target
 * strike back at a wild attacker. Attacks between characters that BaseAI.IsEnemy marks as enemies
 * pass unchanged. The remaining hits are friendly fire, which is cancelled for bosses (when
 * exempted) and excluded targets, rolled against the hit chance, and scaled by the damage
 * multiplier. The IsEnemy postfix also makes any pair with a grudge count as enemies.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat;

[HarmonyPatch(typeof(Character), "Damage")]
internal static class TK_DamagePatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        if (!Plugin.TK_Enabled.Value || hit == null || __instance.IsPlayer())
        {
            return true;
        }
        Character attacker = hit.GetAttacker();
        if (attacker == null || attacker == __instance || attacker.IsPlayer() || attacker.IsTamed() || TK.IsPlayerSide(attacker))
        {
            return true;
        }
        if (Grudges.Has(attacker, __instance) && TK.IsWildMob(__instance) && TK.IsWildMob(attacker))
        {
            Grudges.Retaliate(__instance, attacker);
        }
        // Because the IsEnemy postfix counts grudges, grudge pairs pass here at full damage.
        if (BaseAI.IsEnemy(attacker, __instance))
        {
            return true;
        }
        if (Plugin.TK_ExemptBosses.Value && __instance.IsBoss())
        {
            return false;
        }
        if (TK.IsExcluded(__instance))
        {
            return false;
        }
        // Example: a chance of 25 cancels the hit whenever Random.value is 0.25 or more, which is
        // about three hits in four.
        if (Plugin.TK_HitChance.Value < 100f && Random.value >= Plugin.TK_HitChance.Value / 100f)
        {
            return false;
        }
        if (Plugin.TK_DamageMultiplier.Value != 1f)
        {
            hit.ApplyModifier(Plugin.TK_DamageMultiplier.Value);
        }
        return true;
    }
}

[HarmonyPatch(typeof(BaseAI), "IsEnemy", new System.Type[] { typeof(Character), typeof(Character) })]
internal static class TK_IsEnemyPatch
{
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        if (!__result && Grudges.Has(a, b))
        {
            __result = true;
        }
    }
}
