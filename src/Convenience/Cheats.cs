/*
 * Two Harmony patches that change vanilla swimming and breeding behaviour. Patch_SwimEquip sends
 * every Character.IsSwimming call inside Humanoid.EquipItem and Player.Update through its own
 * IsSwimming, which reports false for the player when the player module and the
 * keep-items-while-swimming setting are both on. Patch_Procreation_Procreate records each
 * Procreation's chance and duration the first time it sees that instance. Before every Procreate
 * it rebuilds both values from those stored originals and the configured multipliers, so repeated
 * calls never compound.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    [HarmonyPatch]
    internal static class Patch_SwimEquip
    {
        /// <summary>
        /// Targets are looked up by name, and a target that does not resolve is skipped rather than
        /// handed to Harmony.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var a = AccessTools.Method(typeof(Humanoid), "EquipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) });
            var b = AccessTools.Method(typeof(Player), "Update");
            if (a != null) yield return a;
            if (b != null) yield return b;
        }

        /// <summary>
        /// This is static and takes the Character as its only argument so it can stand in for the
        /// instance call: the receiver already on the stack becomes c. A null c returns false.
        /// </summary>
        public static bool IsSwimming(Character c)
        {
            if (c != null && c.IsPlayer() && PlayerModule.PlayerOn.Value && PlayerModule.KeepItemsSwimming.Value)
                return false;
            return c != null && c.IsSwimming();
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var repl = AccessTools.Method(typeof(Patch_SwimEquip), nameof(IsSwimming));
            int n = 0;
            foreach (var x in instructions)
            {
                // Only the opcode and operand change, so labels and exception blocks on the
                // instruction stay in place. A callvirt becomes a plain call to the static
                // replacement.
                if (x.Calls(M_swim))
                {
                    x.opcode = OpCodes.Call;
                    x.operand = repl;
                    n++;
                }
                yield return x;
            }
            // With zero replacements the target keeps vanilla behaviour, and the warning names the
            // method that was scanned.
            if (n == 0)
                Plugin.Log.LogWarning("수영 중 장비 유지: " + __originalMethod.Name + " 에서 IsSwimming 을 찾지 못했습니다.");
        }

        private static readonly MethodInfo M_swim = AccessTools.Method(typeof(Character), "IsSwimming");
    }

    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class Patch_Procreation_Procreate
    {
        private sealed class Orig
        {
            public float Chance, Duration;
        }

        private static readonly ConditionalWeakTable<Procreation, Orig> _orig = new ConditionalWeakTable<Procreation, Orig>();

        private static bool Prefix(Procreation __instance)
        {
            // Returning false skips vanilla Procreate entirely until the world is ready.
            if (!Shared.WorldReady) return false;
            // The ConditionalWeakTable keys on the instance without keeping destroyed objects
            // alive. The first values seen for an instance stay its baseline.
            if (!_orig.TryGetValue(__instance, out var o))
            {
                o = new Orig { Chance = __instance.m_pregnancyChance, Duration = __instance.m_pregnancyDuration };
                _orig.Add(__instance, o);
            }
            // Example: an original chance of 0.5 with a multiplier of 3 gives 1.5, which is
            // clamped to 1.
            __instance.m_pregnancyChance = Mathf.Clamp01(o.Chance * ProdGrowth.Mult(ProdCfg.PregChanceMult));
            float f;
            // Egg layers use the inverse of the egg-lay multiplier, so a multiplier of 2 halves
            // the duration. Other animals use the pregnancy-duration multiplier with a floor of
            // 0.01. That factor is 1 when its entry is missing or growth is turned off.
            if (ProdGrowth.IsEggLayer(__instance))
                f = 1f / ProdGrowth.Mult(ProdCfg.EggLayMult);
            else
                f = ProdCfg.PregDurationMult == null || (ProdCfg.GrowOn != null && !ProdCfg.GrowOn.Value) ? 1f : Mathf.Max(0.01f, ProdCfg.PregDurationMult.Value);
            __instance.m_pregnancyDuration = o.Duration * f;
            return true;
        }
    }
}
