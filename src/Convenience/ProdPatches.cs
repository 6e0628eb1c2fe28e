/*
 * Pushes configured values onto fireplaces, wisp spawners and turrets, and restores the copies
 * from ProdOrig when settings are off. The fireplace postfix ORs the original infinite-fuel flag
 * with the fire setting. The WispSpawner prefix copies the original spawn values, scaled when
 * wisps are on, and hands pyres to ProdPyre. A Start postfix also resets pyre state. The turret
 * transpiler replaces the zero in the ammo comparison with ProdTurret.AmmoThreshold.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// 화로 무한 연료(Fireplace.Awake / UpdateFireplace). 불 설정이 켜져 있으면 m_infiniteFuel 을 켜고, 꺼지면 원본 값으로 되돌린다.
    /// </summary>
    [HarmonyPatch]
    internal static class ProdPatch_Fireplace
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Fireplace), "Awake");
            yield return AccessTools.Method(typeof(Fireplace), "UpdateFireplace");
        }

        static void Postfix(Fireplace __instance)
        {
            try
            {
                Fireplace o = ProdOrig.Of(__instance);
                bool orig = o != null ? o.m_infiniteFuel : __instance.m_infiniteFuel;
                bool on = ProdCfg.FireOn.Value;
                // With no stored original, the current flag is taken as the original, and nothing
                // is written while the setting is off.
                if (o != null || on) __instance.m_infiniteFuel = orig || on;
            }
            catch (Exception e) { ProdSmelter.LogOnce("Fireplace", e); }
        }
    }

    /// <summary>
    /// 도깨비불 생성기(WispSpawner). 켜면 원본 값에 확률·간격 배율을 곱하고 낮 생성 여부를 정한다. 끄면 원본 값.
    /// 장작더미는 ProdPyre 가 맡는다.
    /// </summary>
    [HarmonyPatch]
    internal static class ProdPatch_WispSpawner
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(WispSpawner), "Start");
            yield return AccessTools.Method(typeof(WispSpawner), "TrySpawn");
        }

        static void Prefix(WispSpawner __instance)
        {
            try
            {
                WispSpawner o = ProdOrig.Of(__instance);
                // A spawner without a stored original is left unchanged.
                if (o == null) return;
                if (ProdPyre.Is(__instance))
                {
                    ProdPyre.Apply(__instance, o);
                    return;
                }
                if (ProdCfg.WispOn.Value)
                {
                    __instance.m_maxSpawned = o.m_maxSpawned;
                    __instance.m_onlySpawnAtNight = !ProdCfg.WispDay.Value;
                    // For example, an original chance of 0.2 with multiplier 1.5 gives 0.3. An
                    // interval of 10 with multiplier 0.02 gives 0.2, which is raised to the 0.5
                    // floor.
                    __instance.m_spawnChance = o.m_spawnChance * Mathf.Max(0f, ProdCfg.WispChance.Value);
                    __instance.m_spawnInterval = Mathf.Max(0.5f, o.m_spawnInterval * Mathf.Max(0f, ProdCfg.WispInterval.Value));
                    // The interval multiplier, floored at 0.01, also goes to ProdPyre.Rearm. When
                    // wisps are off, Rearm gets 1.
                    ProdPyre.Rearm(__instance, Mathf.Max(0.01f, ProdCfg.WispInterval.Value));
                }
                else
                {
                    __instance.m_maxSpawned = o.m_maxSpawned;
                    __instance.m_onlySpawnAtNight = o.m_onlySpawnAtNight;
                    __instance.m_spawnChance = o.m_spawnChance;
                    __instance.m_spawnInterval = o.m_spawnInterval;
                    ProdPyre.Rearm(__instance, 1f);
                }
            }
            catch (Exception e) { ProdSmelter.LogOnce("WispSpawner", e); }
        }
    }

    [HarmonyPatch(typeof(WispSpawner), "Start")]
    internal static class ProdPatch_WispSpawner_PyreStart
    {
        static void Postfix(WispSpawner __instance)
        {
            try
            {
                // ProdPyre.Forget is called for every spawner before it is sorted into pyre or
                // plain spawner.
                ProdPyre.Forget(__instance);
                if (ProdPyre.Is(__instance))
                {
                    WispSpawner o = ProdOrig.Of(__instance);
                    if (o != null) ProdPyre.Apply(__instance, o);
                }
                else
                {
                    ProdPyre.Rearm(__instance, ProdCfg.WispOn.Value ? Mathf.Max(0.01f, ProdCfg.WispInterval.Value) : 1f);
                }
            }
            catch (Exception e) { ProdSmelter.LogOnce("WispSpawner.Start(장작더미)", e); }
        }
    }

    [HarmonyPatch(typeof(Turret), "ShootProjectile")]
    internal static class ProdPatch_Turret_ShootProjectile
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo fAmmo = AccessTools.Field(typeof(Turret), "m_maxAmmo");
            MethodInfo mThr = AccessTools.Method(typeof(ProdTurret), "AmmoThreshold");
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            bool done = false;

            for (int i = 0; i + 2 < list.Count; i++)
            {
                // It looks for the sequence: load m_maxAmmo, push 0, conditional branch, which is
                // a comparison of the ammo limit with zero.
                if (!list[i].LoadsField(fAmmo) || list[i + 1].opcode != OpCodes.Ldc_I4_0 || list[i + 2].opcode.FlowControl != FlowControl.Cond_Branch) continue;
                // Only the constant is swapped, so the call's result takes the zero's place in the
                // same comparison. Labels are kept, and only the first match is changed.
                list[i + 1] = new CodeInstruction(OpCodes.Call, mThr).MoveLabelsFrom(list[i + 1]);
                done = true;
                break;
            }
            if (!done) Plugin.Log.LogWarning("[생산] 발리스타 '탄약 무한'을 적용하지 못했습니다 (ShootProjectile 모양이 다름).");
            return list;
        }
    }

}
