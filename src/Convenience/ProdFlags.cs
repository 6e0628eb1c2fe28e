/*
 * Groups separate hooks: a tamed-animal food lookup, and patches on player saving, taming time,
 * container creation, ObjectDB copying, food burn time and food totals. NearTamedEater looks
 * through all characters for a non-player tamed one within 30 units whose MonsterAI consume list
 * holds an item with the same shared name. The EatFood transpiler passes each m_foodBurnTime load
 * that feeds a store into m_time through BurnTime. The GetTotalFoodValue postfix can replace the
 * game's totals with base stats plus each food's full values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    internal static class AnimalFood
    {
        private const float Range = 30f;

        /// <summary>
        /// 드롭 주변 반경 안에 이 아이템을 먹는 길들인 동물이 있으면 true.
        /// </summary>
        public static bool NearTamedEater(ItemDrop item)
        {
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return false;
            string name = item.m_itemData.m_shared.m_name;
            Vector3 p = item.transform.position;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer() || !c.IsTamed()) continue;
                // Squared distances are compared, so the 30-unit radius is checked against 900.
                if ((c.transform.position - p).sqrMagnitude > Range * Range) continue;
                MonsterAI ai = c.GetBaseAI() as MonsterAI;
                if (ai == null || ai.m_consumeItems == null) continue;
                for (int k = 0; k < ai.m_consumeItems.Count; k++)
                {
                    ItemDrop ci = ai.m_consumeItems[k];
                    if (ci != null && ci.m_itemData != null && ci.m_itemData.m_shared != null && ci.m_itemData.m_shared.m_name == name) return true;
                }
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    internal static class Patch_Player_Save_Buffs
    {
        static void Prefix(Player __instance)
        {
            try { BuffKeep.Store(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("버프 저장: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
    internal static class Patch_Tameable_DecreaseRemainingTime
    {
        static void Prefix(ref float time)
        {
            if (!Shared.WorldReady)
            {
                // No taming time is subtracted before the world is ready.
                time = 0f;
                return;
            }
            // Only positive time is scaled by the configured taming multiplier.
            if (time > 0) time *= ProdGrowth.Mult(ProdCfg.TameMult);
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ProdPatch_Container_Awake
    {
        static void Postfix(Container __instance)
        {
            // Each container is handed to ProdChests as it wakes. A failure is logged without
            // breaking Awake.
            try { ProdChests.Register(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("[생산] 상자 등록 실패: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class Patch_ObjectDB_CopyOtherDB_Mead
    {
        static void Postfix()
        {
            ResistMead.ApplyAll();
        }
    }

    [HarmonyPatch(typeof(Player), "EatFood")]
    internal static class Patch_Player_EatFood
    {
        static readonly FieldInfo F_burn = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_foodBurnTime");

        public static float BurnTime(float t)
        {
            if (!PlayerModule.FoodOn.Value) return t;
            // The multiplier is floored at 0.01. For example, a burn time of 1200 with 1.5 gives
            // 1800.
            return t * Mathf.Max(0.01f, PlayerModule.FoodDurationPct.Value);
        }

        /// <summary>
        /// m_foodBurnTime 을 읽어 m_time 에 넣는 곳마다 BurnTime 을 끼워 지속 시간에 배율을 곱한다.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo bt = AccessTools.Method(typeof(Patch_Player_EatFood), "BurnTime");
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            int n = 0;
            // The loop stops one short of the end because each match inspects the following
            // instruction.
            for (int i = 0; i < list.Count - 1; i++)
            {
                if (list[i].LoadsField(F_burn)
                    && list[i + 1].opcode == OpCodes.Stfld
                    && list[i + 1].operand is FieldInfo
                    && ((FieldInfo)list[i + 1].operand).Name == "m_time")
                {
                    // Inserting the call between the load and the store makes BurnTime transform
                    // the value in place. The extra increment skips over the inserted call.
                    list.Insert(i + 1, new CodeInstruction(OpCodes.Call, bt));
                    n++;
                    i++;
                }
            }
            if (n == 0) Plugin.Log.LogWarning("음식 지속 시간: Player.EatFood 에서 m_foodBurnTime 을 찾지 못했습니다.");
            return list;
        }
    }

    /// <summary>
    /// 음식 효과 감소 끄기. 켜져 있으면 먹은 음식의 체력·스태미나·에이트르를 시간에 따라 줄이지 않고 전부 더한다.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class Patch_Player_GetTotalFoodValue
    {
        static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (!PlayerModule.FoodOn.Value || !PlayerModule.NoFoodDegrade.Value) return;
            hp = __instance.m_baseHP;
            stamina = __instance.m_baseStamina;
            // Eitr has no base value here and starts from zero.
            eitr = 0f;
            foreach (Player.Food food in __instance.GetFoods())
            {
                if (food == null || food.m_item == null) continue;
                // Each food adds its full values, however much of its time has passed.
                hp += food.m_item.m_shared.m_food;
                stamina += food.m_item.m_shared.m_foodStamina;
                eitr += food.m_item.m_shared.m_foodEitr;
            }
        }
    }
}
