/*
 * Harmony rewrites the game method's IL as it is streamed, and the one replaced constant makes the
 * comfort radius come from Radius on every call. That lets the config take effect without patching
 * again.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience {
    /// <summary>
    ///     <see cref="SE_Rested.GetNearbyComfortPieces" /> 은 편안함 반경 10m 를 리터럴로 사용합니다.
    ///     트랜스파일러로 첫 번째 `10f` 상수를 <see cref="Radius" /> 호출로 바꿉니다.
    /// </summary>
    [HarmonyPatch(typeof(SE_Rested), "GetNearbyComfortPieces")]
    internal static class Patch_SERested_GetNearbyComfortPieces {
        public static float Radius() {
            if (!PlayerModule.BuildOn.Value) {
                return 10f;
            }

            // Out-of-range settings are limited, for example 500 becomes 300 and 0.5 becomes 1.
            return Mathf.Clamp(PlayerModule.ComfortRadius.Value, 1f, 300f);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var repl = AccessTools.Method(typeof(Patch_SERested_GetNearbyComfortPieces), nameof(Radius));
            var done = false;
            foreach (CodeInstruction i in instructions) {
                if (!done && i.opcode == OpCodes.Ldc_R4 && i.operand is float radius &&
                    Mathf.Approximately(radius, 10f)) {
                    // The instruction is edited in place, so its labels stay. The static call with
                    // no arguments pushes a float just as ldc.r4 did, so the stack stays balanced.
                    i.opcode = OpCodes.Call;
                    i.operand = repl;
                    done = true;
                }

                yield return i;
            }

            // This runs only after the whole sequence has been consumed.
            if (!done) {
                Plugin.Log.LogWarning(
                    "편안함 범위: SE_Rested.GetNearbyComfortPieces 에서 반경을 찾지 못했습니다.");
            }
        }
    }
}
