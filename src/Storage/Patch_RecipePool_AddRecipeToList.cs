/*
 * Rewrites the IL of AddRecipeToList. The first Instantiate<GameObject>(original, parent) call
 * becomes RecipePool.Get, and the first SetActive(bool) after it becomes RecipePool.Activate. Only
 * the call targets change, so the replacements receive the same stack arguments as the original
 * calls. A warning is logged for each replacement that never matched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage
{
    // 제작 목록 줄을 새로 만드는 대신 RecipePool 에서 가져오고, 줄 켜기는 RecipePool.Activate 로 바꿉니다.
    [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
    static class Patch_RecipePool_AddRecipeToList
    {
        /// <summary>
        /// The match must be generic Object.Instantiate with the type argument GameObject and
        /// exactly two parameters, the second a Transform. Other Instantiate overloads are left
        /// alone.
        /// </summary>
        static bool IsInstantiateGo(CodeInstruction ci)
        {
            var m = ci.operand as MethodInfo;
            if (m == null || m.Name != "Instantiate" || !m.IsGenericMethod || m.DeclaringType != typeof(UnityEngine.Object)) return false;
            var ga = m.GetGenericArguments();
            var ps = m.GetParameters();
            return ga.Length == 1 && ga[0] == typeof(GameObject) && ps.Length == 2 && ps[1].ParameterType == typeof(Transform);
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo repl = AccessTools.Method(typeof(RecipePool), "Get");
            MethodInfo setActive = AccessTools.Method(typeof(GameObject), "SetActive", new Type[] { typeof(bool) });
            MethodInfo activate = AccessTools.Method(typeof(RecipePool), "Activate");
            int swapped = 0;
            int activated = 0;
            foreach (var ci in instructions)
            {
                if (swapped == 0 && IsInstantiateGo(ci))
                {
                    // The opcode is forced to Call, so the replacement is called directly whatever
                    // opcode the original call used.
                    ci.opcode = OpCodes.Call;
                    ci.operand = repl;
                    swapped++;
                }
                else if (swapped == 1 && activated == 0 && ci.Calls(setActive))
                {
                    ci.opcode = OpCodes.Call;
                    ci.operand = activate;
                    activated++;
                }
                yield return ci;
            }
            // These checks run after the loop, once Harmony has enumerated every instruction.
            if (swapped == 0)
                Debug.LogWarning("[Meldador 상자] 제작 목록 재사용: AddRecipeToList 에서 Instantiate 를 찾지 못했습니다.");
            if (activated == 0)
                Debug.LogWarning("[Meldador 상자] 제작 목록 재사용: AddRecipeToList 에서 줄 켜기(SetActive)를 찾지 못했습니다. (보이는 줄만 켜기 없이 동작)");
        }
    }
}
