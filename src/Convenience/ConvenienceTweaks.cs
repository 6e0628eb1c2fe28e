/*
 * Changes production stations: smelter emptying, cooking stations, turret stats, smelter setup and
 * beehive hover text. The smelter-empty patch raises ProdDefer.NoDefer during RPC_EmptyProcessed,
 * and a finalizer lowers it again. The cooking station patch applies cook times, routes the
 * vanilla overcook check through CanOvercook, then on the owning client either pops finished items
 * or clamps their time. ProdTurret sets stats from ProdOrig's original values each time, so
 * repeated calls do not stack multipliers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>제련소 결과물 꺼내기는 미루지 않음</summary>
    [HarmonyPatch(typeof(Smelter), "RPC_EmptyProcessed")]
    internal static class ProdPatch_Smelter_EmptyNoDefer
    {
        /// <summary>
        /// The counter is a depth, not a flag, so nested or repeated calls stay balanced.
        /// </summary>
        static void Prefix() { ProdDefer.NoDefer++; }

        static Exception Finalizer(Exception __exception)
        {
            // Finalizers run even when the method throws, so the counter is always lowered. The >
            // 0 guard keeps it from going negative. Returning __exception rethrows it unchanged.
            if (ProdDefer.NoDefer > 0) ProdDefer.NoDefer--;
            return __exception;
        }
    }

    /// <summary>요리대: 조리 시간 적용, 태우지 않기, 다 익으면 자동으로 꺼내기</summary>
    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    internal static class Patch_CookingStation_UpdateCooking
    {
        static readonly FieldInfo F_overcook = AccessTools.Field(typeof(CookingStation), "m_canOvercookItems");

        static void Prefix(CookingStation __instance)
        {
            // Errors are swallowed so cooking still runs with the current times.
            try { ProdCookStation.ApplyTimes(__instance); }
            catch { }
        }

        /// <summary>m_canOvercookItems 읽기를 CanOvercook(cs) 호출로 바꿈</summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins)
        {
            int n = 0;
            foreach (var inst in ins)
            {
                // ldfld consumes the station reference already on the stack. The static
                // CanOvercook(cs) consumes the same reference and pushes a bool, so the IL stack
                // stays the same.
                if (F_overcook != null && inst.opcode == OpCodes.Ldfld && inst.operand as FieldInfo == F_overcook)
                {
                    n++;
                    // MoveLabelsFrom moves any branch targets from the replaced load to the new
                    // call.
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Patch_CookingStation_UpdateCooking), nameof(CanOvercook))).MoveLabelsFrom(inst);
                }
                else yield return inst;
            }
            if (n == 0)
                Plugin.Log.LogWarning("[생산] 요리대: 태우기 검사를 찾지 못했습니다 (게임 업데이트?)");
        }

        public static bool CanOvercook(CookingStation cs)
        {
            // A station that cannot overcook in vanilla is never made to overcook.
            if (!cs.m_canOvercookItems) return false;
            try
            {
                if (ProdCfg.CookOn.Value && (ProdCfg.CookNoBurn.Value || ProdCfg.CookAutoPop.Value) && ProdCookStation.IsFood(cs))
                    return false;
            }
            catch { }
            // If the config read throws, the vanilla value (true) is used.
            return true;
        }

        static void Postfix(CookingStation __instance)
        {
            if (!Shared.WorldReady) return;
            try
            {
                if (!ProdCfg.CookOn.Value || (!ProdCfg.CookNoBurn.Value && !ProdCfg.CookAutoPop.Value) || !ProdCookStation.IsFood(__instance)
                    || ProdCookStation.GetSlot == null || ProdCookStation.SetSlot == null || ProdCookStation.GetConv == null)
                    return;
                ZNetView nview = ProdCookStation.NView(__instance);
                // Only the owner of the network object rewrites slots, so two clients never change
                // the same slot.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                Transform[] slots = __instance.m_slots;
                if (slots == null) return;
                bool autoPop = ProdCfg.CookAutoPop.Value;
                bool noBurn = ProdCfg.CookNoBurn.Value;
                // Auto-pop needs the Spawn accessor. Without it the whole pass is skipped, and
                // no-burn is not applied either.
                if (autoPop && ProdCookStation.Spawn == null) return;
                for (int slot = 0; slot < slots.Length; slot++)
                {
                    ProdCookStation.GetSlot(__instance, slot, out string name, out float time, out int status, out bool cheated);
                    if (string.IsNullOrEmpty(name) || status != 1) continue;
                    CookingStation.ItemConversion conv = ProdCookStation.GetConv(__instance, name);
                    // A slot counts as done only when its item matches its conversion's output
                    // name. Raw items in status 1 are left alone.
                    if (conv == null || conv.m_to == null || conv.m_to.gameObject.name != name) continue;
                    if (autoPop)
                    {
                        // The item is spawned before the slot is cleared, so the slot's data is
                        // still intact when Spawn runs.
                        ProdCookStation.Spawn(__instance, name, slot, slots[slot].position, cheated);
                        ProdCookStation.SetSlot(__instance, slot, string.Empty, 0f, 0, false, 0L);
                    }
                    else if (noBurn && time > conv.m_cookTime)
                    {
                        // The time is clamped to m_cookTime, so the item never reaches burning.
                        // Status and cheated are kept.
                        ProdCookStation.SetSlot(__instance, slot, name, conv.m_cookTime, 1, cheated, 0L);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[생산] 요리대 갱신 실패: " + e.Message); }
        }
    }

    /// <summary>포탑 설정(원본 값 기준 배율)</summary>
    internal static class ProdTurret
    {
        public static void Apply(Turret t)
        {
            // Without recorded originals nothing is changed, since the multipliers have no base.
            Turret orig = ProdOrig.Of<Turret>(t);
            if (orig == null) return;
            if (ProdCfg.TurretOn.Value)
            {
                // This can only turn player targeting off. It never enables it for a turret that
                // did not target players.
                t.m_targetPlayers = !ProdCfg.TurretIgnorePlayers.Value && orig.m_targetPlayers;
                // Negative multipliers clamp to 0. Example: a base of 30 with 1.5 gives 45.
                t.m_turnRate = orig.m_turnRate * Mathf.Max(0f, ProdCfg.TurretTurnRate.Value);
                t.m_attackCooldown = orig.m_attackCooldown * Mathf.Max(0f, ProdCfg.TurretCooldown.Value);
                t.m_viewDistance = orig.m_viewDistance * Mathf.Max(0f, ProdCfg.TurretView.Value);
                return;
            }
            // With the feature off, the original values are restored, which undoes earlier
            // changes.
            t.m_targetPlayers = orig.m_targetPlayers;
            t.m_turnRate = orig.m_turnRate;
            t.m_attackCooldown = orig.m_attackCooldown;
            t.m_viewDistance = orig.m_viewDistance;
        }

        public static int AmmoThreshold()
        {
            // 0 when the feature or the option is off; int.MaxValue when unlimited ammo is on.
            if (!ProdCfg.TurretOn.Value || !ProdCfg.TurretUnlimitedAmmo.Value) return 0;
            return int.MaxValue;
        }
    }

    /// <summary>제련소 설정 적용</summary>
    [HarmonyPatch(typeof(Smelter), "Awake")]
    internal static class ProdPatch_Smelter_Awake
    {
        static void Postfix(Smelter __instance)
        {
            try
            {
                ProdStation st = ProdSmelter.StationFor(__instance);
                // Smelters with no matching station settings are left unchanged.
                if (st != null) ProdSmelter.Apply(__instance, st);
            }
            catch (Exception e) { ProdSmelter.LogOnce("Smelter.Awake", e); }
        }
    }

    /// <summary>벌통 안내문에 다음 꿀까지 남은 시간 표시</summary>
    [HarmonyPatch(typeof(Beehive), "GetHoverText")]
    internal static class ProdPatch_Beehive_GetHoverText
    {
        static void Postfix(Beehive __instance, ref string __result)
        {
            try
            {
                if (!ProdCfg.Beehive.On || !ProdCfg.BeehiveShow.Value || string.IsNullOrEmpty(__result)) return;
                ZNetView nview = ProdBeehive.NView(__instance);
                // No countdown is added when the hive is already at m_maxHoney.
                if (nview == null || !nview.IsValid() || ProdBeehive.Level(__instance) >= __instance.m_maxHoney) return;
                float product = nview.GetZDO().GetFloat(ZDOVars.s_product, 0f);
                // Example: m_secPerUnit 1200 and a stored product of 900 give 300 seconds,
                // formatted by FormatTime.
                __result = __result + "\n(다음 꿀까지: " + ProdCfg.FormatTime(__instance.m_secPerUnit - product) + ")";
            }
            catch (Exception e) { ProdSmelter.LogOnce("Beehive.GetHoverText", e); }
        }
    }
}
