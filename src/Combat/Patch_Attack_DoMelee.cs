using HarmonyLib;
using System;
using System.Reflection;

namespace Meldador.Combat {
    // ---- 야생 몹의 근접·범위 공격이 다른 몹도 맞히게 -------------------
    // 공격자가 야생 몹이면 m_hitFriendly 를 켜서 같은 편 검사를 넘긴다.
    [HarmonyPatch(typeof(Attack))]
    static class TK_AttackPatch {
        internal static readonly FieldInfo F_char = AccessTools.Field(typeof(Attack), "m_character");
        /// <summary>
        /// If the compiled getter could not be built, G_char is null and Apply reads the field by
        /// reflection instead.
        /// </summary>
        internal static readonly Func<Attack, Humanoid> G_char = Fast.Getter<Attack, Humanoid>(F_char);

        [HarmonyPrefix]
        [HarmonyPatch("DoMeleeAttack")]
        static void MeleePrefix(Attack __instance) => Apply(__instance);

        [HarmonyPrefix]
        [HarmonyPatch("DoAreaAttack")]
        static void AreaPrefix(Attack __instance) => Apply(__instance);

        static void Apply(Attack attack) {
            if (!Plugin.TK_Enabled.Value) return;
            // A non-Character value becomes null here, and IsWildMob returns false for null, so
            // such attacks are left alone.
            var by = G_char == null ? F_char.GetValue(attack) as Character : G_char(attack);
            if (TK.IsWildMob(by)) attack.m_hitFriendly = true;
        }
    }

    // ---- 투사체 — 몹 발사체가 몹을 맞추게 ------------------------------
    [HarmonyPatch(typeof(Projectile), "Setup")]
    static class TK_ProjectilePatch {
        /// <summary>
        /// As a postfix this overrides whatever Setup assigned. A null owner fails IsWildMob and
        /// changes nothing.
        /// </summary>
        static void Postfix(Projectile __instance, Character owner) {
            if (Plugin.TK_Projectiles.Value && TK.IsWildMob(owner)) {
                __instance.m_hitFriendly = true;
                // Both flags are changed so the projectile can hit same-side targets and also deal
                // damage to them.
                __instance.m_noDamageFriendly = false;
            }
        }
    }

    // ---- 원한 ----------------------------------------------------------
    // - 야생 몹끼리 맞았을 때, 때린 쪽이 이미 나에게 원한이 있으면 바로 보복한다
    // - 아니면 설정한 확률로 원한을 새로 기억하고 때린 쪽을 타깃으로 잡는다
    //   (이미 적대 관계면 건드리지 않는다)
    [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
    static class TK_GrudgePatch {
        /// <summary>
        /// This runs after vanilla OnDamaged, so the target set below replaces the one vanilla
        /// picked.
        /// </summary>
        static void Postfix(MonsterAI __instance, Character attacker) {
            if (!Plugin.TK_Enabled.Value || attacker == null) return;
            var me = __instance.GetComponent<Character>();
            if (!TK.IsWildMob(me) || !TK.IsWildMob(attacker)) return;
            // Retaliation ignores TK_GrudgeOn and the chance. An existing grudge the attacker
            // holds against me is always answered.
            if (Grudges.HatesMe(attacker, me)) {
                Grudges.Retaliate(me, attacker);
                return;
            }
            if (!Plugin.TK_GrudgeOn.Value || Plugin.TK_GrudgeChance.Value <= 0f || BaseAI.IsEnemy(me, attacker)) return;
            // The chance is a percent. At 25, Random.value (0..1) must be below 0.25. At 100 or
            // more no roll is made.
            if (Plugin.TK_GrudgeChance.Value < 100f && UnityEngine.Random.value >= Plugin.TK_GrudgeChance.Value / 100f) return;
            Grudges.Add(me, attacker);
            // If the setter is null, the grudge is still stored but the target is not forced.
            if (Grudges.SetTarget != null) Grudges.SetTarget(__instance, attacker);
        }
    }
}
