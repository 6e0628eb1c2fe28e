using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace Meldador.Convenience
{
    /// <summary>
    /// 네트워크 전송 한도 10240(10KB) 을 설정에 따라 10~128KB 범위로 — 순정은 이 값이 박혀 있다.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
    internal static class Patch_ZDOMan_SendZDOs_Queue
    {
        /// <summary>
        /// Gives 32 KB when PerfSec is set, otherwise the game's 10 KB. The clamp keeps the result
        /// within 10–128 KB. Example: 32 → 32768 bytes.
        /// </summary>
        public static int Limit()
        {
            int kb = PlayerModule.PerfSec ? PlayerModule.NetQueueKB : 10;
            if (kb < 10) kb = 10; if (kb > 128) kb = 128;
            return kb * 1024;                   /* 1024 바이트 단위(순정과 같음) */
        }

        /// <summary>상수 10240 을 Limit() 호출로 바꾼다.</summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var repl = AccessTools.Method(typeof(Patch_ZDOMan_SendZDOs_Queue), nameof(Limit));
            int n = 0;
            foreach (CodeInstruction ci in instructions)
            {
                // Every load of the constant 10240 becomes a call that leaves an int of the same
                // type on the stack, so the surrounding IL still fits.
                if (ci.LoadsConstant(10240L)) { ci.opcode = OpCodes.Call; ci.operand = repl; n++; }
                yield return ci;
            }
            // With no match, SendZDOs runs unchanged.
            if (n == 0) Plugin.Log.LogWarning("네트워크 전송 한도: SendZDOs 에서 10240 을 찾지 못했습니다 (바닐라 그대로).");
        }
    }
}
