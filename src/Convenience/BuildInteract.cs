/*
 * Makes Player.UpdateHover ask BlockHover instead of Character.InPlaceMode, so aiming at and using
 * objects keeps working in build mode when the build and build-interact options are both on.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    // 건축 중 상호작용.
    // Player.UpdateHover 의 건축 모드 검사를 BlockHover 로 바꿔, 기능이 켜져 있으면 건축 모드에서도 조준·상호작용을 허용합니다.
    [HarmonyPatch(typeof(Player), "UpdateHover")]
    static class BuildInteract
    {
        static readonly MethodInfo M_inPlace = AccessTools.Method(typeof(Character), "InPlaceMode");

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins)
        {
            int hits = 0;
            foreach (var i in ins)
            {
                // Only the first InPlaceMode call is swapped. The static replacement takes the
                // same Character from the stack, and labels are moved so branches still land here.
                if (hits == 0 && M_inPlace != null && (i.opcode == OpCodes.Callvirt || i.opcode == OpCodes.Call)
                    && i.operand as MethodInfo == M_inPlace)
                {
                    hits++;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(BuildInteract), nameof(BlockHover))).MoveLabelsFrom(i);
                    continue;
                }
                yield return i;
            }
            if (hits == 0)
                Plugin.Log.LogWarning("건축 중 상호작용: Player.UpdateHover 에서 건축 모드 검사를 찾지 못했습니다 (게임 업데이트?)");
        }

        public static bool BlockHover(Character c)
        {
            if (!c.InPlaceMode()) return false;                // 바닐라와 동일: 건축 모드가 아니면 영향 없음
            try
            {
                // True keeps hover blocked in build mode and false allows it; a failed config read
                // also blocks.
                return !PlayerModule.BuildOn.Value || !PlayerModule.BuildInteract.Value;
            }
            catch { return true; }
        }
    }
}
