/*
 * Harmony patches that hook game classes and hand work to the mod's helpers. Production stations
 * get their settings applied around Awake and route output or fuel through nearby chests, and most
 * of those patches catch exceptions and log them once under a fixed key. Several prefixes return
 * false until Shared.WorldReady, so the original method is skipped meanwhile. Transpilers rewrite
 * crafting, repair and map-pin code by swapping call or field-load instructions for static
 * replacements, while the rest adjust egg hatching, rested time, floating drops and the map tab
 * check.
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
    // 수액 채집기 — 안내문에 다음 수액까지 남은 시간 표시.
    [HarmonyPatch(typeof(SapCollector), "GetHoverText")]
    internal static class ProdPatch_Sap_GetHoverText
    {
        /// <summary>
        /// Adds the remaining time only below m_maxLevel. s_product holds seconds accumulated
        /// toward the next unit, so m_secPerUnit 60 and product 45 show 15 seconds.
        /// </summary>
        static void Postfix(SapCollector __instance, ref string __result)
        {
            try
            {
                if (!ProdCfg.Sap.On || !ProdCfg.SapShow.Value || string.IsNullOrEmpty(__result)) return;
                ZNetView nview = ProdSap.NView(__instance);
                if (nview == null || !nview.IsValid() || ProdSap.Level(__instance) >= __instance.m_maxLevel) return;
                float product = nview.GetZDO().GetFloat(ZDOVars.s_product, 0f);
                __result += "\n(다음 수액까지: " + ProdCfg.FormatTime(__instance.m_secPerUnit - product) + ")";
            }
            catch (Exception e) { ProdSmelter.LogOnce("SapCollector.GetHoverText", e); }
        }
    }

    // 알 부화 시간 배율 — 원래 값을 기억해 두고 매번 그 값에서 다시 계산한다.
    [HarmonyPatch(typeof(EggGrow), "GrowUpdate")]
    internal static class Patch_EggGrow_GrowUpdate
    {
        sealed class Orig { public float Time; }

        static readonly ConditionalWeakTable<EggGrow, Orig> _orig = new ConditionalWeakTable<EggGrow, Orig>();

        /// <summary>
        /// Returning false skips GrowUpdate until the world is ready. The first m_growTime seen per
        /// egg is kept in a weak table, so with Mult returning 2 an 1800 stays 900 on every call
        /// instead of halving again; the entry goes away with the egg.
        /// </summary>
        static bool Prefix(EggGrow __instance)
        {
            if (!Shared.WorldReady) return false;
            Orig orig;
            if (!_orig.TryGetValue(__instance, out orig))
            {
                orig = new Orig { Time = __instance.m_growTime };
                _orig.Add(__instance, orig);
            }
            __instance.m_growTime = orig.Time / ProdGrowth.Mult(ProdCfg.EggHatchMult);
            return true;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class Patch_InventoryGui_DoCrafting
    {
        /// <summary>
        /// Hands the whole instruction stream to CraftChests.Replace and returns what it yields as
        /// the new body of DoCrafting.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i)
        {
            return CraftChests.Replace(i, "InventoryGui.DoCrafting", false, false, false, true);
        }
    }

    // 수액 수확 직전에 쌓인 수액을 상자로 반입.
    [HarmonyPatch(typeof(SapCollector), "RPC_Extract")]
    internal static class ProdPatch_Sap_RPC_Extract
    {
        /// <summary>
        /// Runs before the original extract, so Level reads the count as it stands before
        /// extraction. Only the ZDO owner deposits, and a level of 0 does nothing.
        /// </summary>
        static void Prefix(SapCollector __instance)
        {
            try
            {
                if (!ProdCfg.Sap.Dep) return;
                ZNetView nview = ProdSap.NView(__instance);
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                int level = ProdSap.Level(__instance);
                if (level > 0) ProdSap.Deposit(__instance, nview, level);
            }
            catch (Exception e) { ProdSmelter.LogOnce("SapCollector.RPC_Extract", e); }
        }
    }

    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class ShipRemoveScope
    {
        static void Prefix() { ShipRemoveSelf.InRemove = true; }

        /// <summary>
        /// A finalizer runs even when RemovePiece or another patch throws, so the flag never stays
        /// set; returning __exception unchanged lets Harmony rethrow it, or nothing when null.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            ShipRemoveSelf.InRemove = false;
            return __exception;
        }
    }

    // 벌통 꿀 수확 직전에 쌓인 꿀을 상자로 반입.
    [HarmonyPatch(typeof(Beehive), "RPC_Extract")]
    internal static class ProdPatch_Beehive_RPC_Extract
    {
        /// <summary>
        /// Same owner-only, pre-extract pattern as the sap collector; here Deposit takes no net
        /// view.
        /// </summary>
        static void Prefix(Beehive __instance)
        {
            try
            {
                if (!ProdCfg.Beehive.Dep) return;
                ZNetView nview = ProdBeehive.NView(__instance);
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                int level = ProdBeehive.Level(__instance);
                if (level > 0) ProdBeehive.Deposit(__instance, level);
            }
            catch (Exception e) { ProdSmelter.LogOnce("Beehive.RPC_Extract", e); }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "Awake")]
    internal static class ProdPatch_CookingStation_Awake
    {
        /// <summary>
        /// Runs before the original Awake, so whatever Apply changes on the instance is in place
        /// when Awake runs.
        /// </summary>
        static void Prefix(CookingStation __instance)
        {
            try { ProdCooking.Apply(__instance); }
            catch (Exception e) { ProdSmelter.LogOnce("CookingStation.Awake", e); }
        }

        // 무한 연료 화덕은 소유자가 연료를 가득 채워 둔다.
        static void Postfix(CookingStation __instance)
        {
            try
            {
                // After Awake only the owner writes s_fuel, set to m_maxFuel; errors share the
                // prefix's log key.
                if (!ProdCooking.OvenInfinite(__instance)) return;
                ZNetView nview = ProdCooking.NView(__instance);
                if (nview != null && nview.IsValid() && nview.IsOwner())
                    nview.GetZDO().Set(ZDOVars.s_fuel, (float)__instance.m_maxFuel);
            }
            catch (Exception e) { ProdSmelter.LogOnce("CookingStation.Awake", e); }
        }
    }

    // 로컬 플레이어가 상자를 직접 열었을 때 알림.
    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class Patch_Container_Interact_Manual
    {
        static void Prefix(Container __instance, Humanoid character, bool hold)
        {
            // Skips hold interactions and any character other than the local player.
            if (hold || character == null || character != Player.m_localPlayer) return;
            // Errors are swallowed so the chest still opens; a throw in the first handler skips
            // the second.
            try { ProdChestsManual(__instance); }
            catch { }
        }

        static void ProdChestsManual(Container c)
        {
            ProdChests.OnManualOpen(c);
            Meldador.Storage.ContainerAccess.OnManualOpen(c);
        }
    }

    // 범위 수리 중에는 수리 메시지를 세기만 하고, 효과는 한 번만 재생한다.
    [HarmonyPatch(typeof(Player), "Repair")]
    internal static class Patch_Player_Repair
    {
        /// <summary>
        /// Resolved by exact parameter lists; the replacements below take the instance as an extra
        /// first parameter, so swapping in a static call keeps the stack layout.
        /// </summary>
        static readonly MethodInfo M_msg = AccessTools.Method(typeof(Character), "Message",
            new[] { typeof(MessageHud.MessageType), typeof(string), typeof(int), typeof(Sprite), typeof(bool) });
        static readonly MethodInfo M_effect = AccessTools.Method(typeof(EffectList), "Create",
            new[] { typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int), typeof(ZDOID) });

        /// <summary>
        /// Replaces the first message call: during an area repair it only counts, otherwise it
        /// shows the message as before.
        /// </summary>
        public static void Repaired(Character c, MessageHud.MessageType t, string msg, int amount, Sprite icon, bool log)
        {
            if (AreaRepairState.Active) { AreaRepairState.Count++; return; }
            c.Message(t, msg, amount, icon, log);
        }

        /// <summary>
        /// Replaces every later message call; silent during an area repair.
        /// </summary>
        public static void NotNeeded(Character c, MessageHud.MessageType t, string msg, int amount, Sprite icon, bool log)
        {
            if (!AreaRepairState.Active) c.Message(t, msg, amount, icon, log);
        }

        /// <summary>
        /// During an area repair only the first effect is created and later calls return null.
        /// </summary>
        public static GameObject[] Effect(EffectList list, Vector3 pos, Quaternion rot, Transform parent, float scale, int variant, ZDOID owner)
        {
            if (AreaRepairState.Active)
            {
                if (AreaRepairState.EffectPlayed) return null;
                AreaRepairState.EffectPlayed = true;
            }
            return list.Create(pos, rot, parent, scale, variant, owner);
        }

        // 첫 메시지 호출은 수리 완료, 이후 호출은 수리 불필요 안내로 바꿔 끼운다.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo first = AccessTools.Method(typeof(Patch_Player_Repair), "Repaired");
            MethodInfo other = AccessTools.Method(typeof(Patch_Player_Repair), "NotNeeded");
            MethodInfo effect = AccessTools.Method(typeof(Patch_Player_Repair), "Effect");
            // n counts rewritten message calls: the first gets Repaired, any later NotNeeded. If
            // M_effect did not resolve, effect calls stay untouched.
            int n = 0;
            foreach (var ins in instructions)
            {
                if (ins.Calls(M_msg))
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = n != 0 ? other : first;
                    n++;
                }
                else if (M_effect != null && ins.Calls(M_effect))
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = effect;
                }
                yield return ins;
            }
            // Being an iterator, this warning runs only after every instruction has been consumed.
            if (n == 0) Plugin.Log.LogWarning("범위 수리: Player.Repair 에서 메시지 호출을 찾지 못했습니다.");
        }
    }

    // 발효기 — 상자에서 재료 투입, 완성품 자동 수거.
    [HarmonyPatch(typeof(Fermenter), "SlowUpdate")]
    internal static class ProdPatch_Fermenter_SlowUpdate
    {
        /// <summary>
        /// When neither deposit nor fuel is on, or this client is not the owner, the original runs;
        /// otherwise ProdChests.Gate decides. Any exception lets the original run.
        /// </summary>
        static bool Prefix(Fermenter __instance)
        {
            if (!Shared.WorldReady) return false;
            try
            {
                ProdFermenter.Apply(__instance);
                ProdStation cfg = ProdCfg.Fermenter;
                if (!cfg.Dep && !cfg.Fuel) return true;
                ZNetView nview = ProdFermenter.NView(__instance);
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return true;
                return ProdChests.Gate(__instance, cfg.R);
            }
            catch (Exception e)
            {
                ProdSmelter.LogOnce("Fermenter.SlowUpdate", e);
                return true;
            }
        }

        static void Postfix(Fermenter __instance)
        {
            if (!Shared.WorldReady) return;
            try
            {
                ProdStation cfg = ProdCfg.Fermenter;
                ZNetView nview = ProdFermenter.NView(__instance);
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

                // With deposit off, any deferred amount is dropped above the fermenter, even while
                // fuel is on.
                Vector3 pos = __instance.transform.position;
                // 반입이 꺼졌는데 보류분이 남아 있으면 바닥에 내려 둔다
                if (!cfg.Dep && ProdDefer.Amount(nview.GetZDO()) > 0)
                    ProdDefer.DropAll(nview.GetZDO(), pos + Vector3.up);
                if (!cfg.Dep && !cfg.Fuel) return;
                if (!ProdChests.Gate(__instance, cfg.R)) return;

                // Deferred items are retried toward chests in range, falling back to a drop 0.3
                // above the output point when it exists.
                if (ProdDefer.Amount(nview.GetZDO()) > 0)
                {
                    Vector3 drop = __instance.m_outputPoint != null
                        ? __instance.m_outputPoint.position + Vector3.up * 0.3f
                        : pos + Vector3.up;
                    ProdDefer.Retry(nview.GetZDO(), pos, cfg.R, cfg.CheckWard, drop);
                }

                // One action per tick: Ready taps via RPC when deposit is on, Empty refuels when
                // fuel is on, and Fermenting warms the chest search at most once per 5 seconds.
                int status = ProdFermenter.Status(__instance);
                if (status == (int)Fermenter.Status.Ready && cfg.Dep)
                    nview.InvokeRPC("RPC_Tap");
                else if (status == (int)Fermenter.Status.Empty && cfg.Fuel)
                    ProdFermenter.AutoFuel(__instance, nview);
                else if (status == (int)Fermenter.Status.Fermenting && cfg.Dep && ProdChests.Every(__instance, 5f))
                    ProdChests.Warm(ProdChests.Find(pos, cfg.R, cfg.CheckWard), 2);
            }
            catch (Exception e) { ProdSmelter.LogOnce("Fermenter.SlowUpdate", e); }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "UpdateFuel")]
    internal static class ProdGate_CookingStation_UpdateFuel
    {
        /// <summary>
        /// First priority puts this gate ahead of other prefixes; false skips UpdateFuel until the
        /// world is ready.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix() { return Shared.WorldReady; }
    }

    // 큰 지도 핀 크기를 설정값으로 바꾼다.
    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    internal static class Patch_Minimap_UpdatePins_ZoomSize
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo f = AccessTools.Field(typeof(Minimap), "m_pinSizeLarge");
            MethodInfo repl = AccessTools.Method(typeof(MapPinSize), "LargeSize");
            // Every load of m_pinSizeLarge becomes a call to MapPinSize.LargeSize; with no match
            // the method stays vanilla and a warning is logged.
            int n = 0;
            foreach (var ins in instructions)
            {
                if (ins.LoadsField(f))
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = repl;
                    n++;
                }
                yield return ins;
            }
            if (n == 0) Plugin.Log.LogWarning("지도 핀 크기: UpdatePins 에서 큰 지도 핀 크기를 찾지 못했습니다 (바닐라 그대로).");
        }
    }

    // 편안함 단계당 휴식 시간 — 꺼지면 바닐라 값으로 되돌린다.
    [HarmonyPatch(typeof(SE_Rested), "UpdateTTL")]
    internal static class Patch_SERested_UpdateTTL
    {
        /// <summary>
        /// -1 means not yet captured; the first instance's value is kept as the vanilla time.
        /// </summary>
        static float _vanilla = -1f;

        static void Prefix(SE_Rested __instance)
        {
            if (_vanilla < 0f) _vanilla = __instance.m_TTLPerComfortLevel;
            // Written on every UpdateTTL call, so toggling PlayerOn applies on the next update.
            __instance.m_TTLPerComfortLevel = PlayerModule.PlayerOn.Value ? PlayerModule.RestedPerComfort.Value : _vanilla;
        }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class Patch_Minimap_Update_Tab
    {
        /// <summary>
        /// Runs first on every map update; a throw in MapTab.Check is swallowed so the update
        /// continues.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix()
        {
            try { MapTab.Check(); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Turret), "Awake")]
    internal static class ProdPatch_Turret_Awake
    {
        /// <summary>
        /// Applies turret settings before Awake; failures are logged once and Awake still runs.
        /// </summary>
        static void Prefix(Turret __instance)
        {
            try { ProdTurret.Apply(__instance); }
            catch (Exception e) { ProdSmelter.LogOnce("Turret.Awake", e); }
        }
    }

    [HarmonyPatch(typeof(SapCollector), "Awake")]
    internal static class ProdPatch_Sap_Awake
    {
        static void Prefix(SapCollector __instance)
        {
            try { ProdSap.Apply(__instance); }
            catch (Exception e) { ProdSmelter.LogOnce("SapCollector.Awake", e); }
        }
    }

    // 떨어진 아이템이 물에 뜨도록 Floating 부착.
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class Patch_ItemDrop_Awake
    {
        static void Prefix(ItemDrop __instance)
        {
            if (!PlayerModule.ItemsFloat.Value) return;
            GameObject go = __instance.gameObject;
            // Only networked drops with a Rigidbody qualify, and an existing Floating is left
            // alone so none is added twice.
            if (go.GetComponent<ZNetView>() == null || go.GetComponent<Floating>() != null || go.GetComponent<Rigidbody>() == null) return;
            go.AddComponent<Floating>().m_waterLevelOffset = 0.5f;
        }
    }
}
