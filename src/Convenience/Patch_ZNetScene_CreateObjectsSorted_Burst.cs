/*
 * Caps how many objects ZNetScene.CreateObjectsSorted creates per frame when many arrive at once.
 * The transpiler looks for the first Mathf.Max(int,int) call after the constant 100 is loaded and
 * routes it through Budget. If no such call is found, vanilla is kept and a warning is logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(ZNetScene), "CreateObjectsSorted")]
    internal static class Patch_ZNetScene_CreateObjectsSorted_Burst
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var max = AccessTools.Method(typeof(Mathf), nameof(Mathf.Max), new Type[] { typeof(int), typeof(int) });
            var repl = AccessTools.Method(typeof(Patch_ZNetScene_CreateObjectsSorted_Burst), nameof(Budget));
            bool afterDiv = false;
            bool done = false;
            foreach (var x in instructions)
            {
                // afterDiv is checked before the constant sets it, so only calls that come after
                // the 100 are eligible.
                if (!done && afterDiv && x.Calls(max))
                {
                    x.opcode = OpCodes.Call;
                    x.operand = repl;
                    done = true;
                }
                if (x.LoadsConstant(100L)) afterDiv = true;
                yield return x;
            }
            if (!done)
                Plugin.Log.LogWarning("물체가 몰릴 때 프레임당 최대 수: CreateObjectsSorted 에서 계산을 찾지 못했습니다 (바닐라 그대로).");
        }

        /// <summary>
        /// Budget first computes the vanilla max. When perFrame is below 100 and PerfSec is on, the
        /// result is capped at the larger of perFrame and CreateBurstMax. Example: scaled 300,
        /// perFrame 10 and a cap of 50 give min(300, 50) = 50.
        /// </summary>
        public static int Budget(int scaled, int perFrame)
        {
            int s = Mathf.Max(scaled, perFrame);
            return perFrame >= 100 || !PlayerModule.PerfSec ? s : Mathf.Min(s, Mathf.Max(perFrame, PlayerModule.CreateBurstMax));
        }
    }
}
