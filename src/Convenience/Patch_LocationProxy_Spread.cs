/*
 * Spreads proxy location spawns across frames. The transpiler replaces the ZoneSystem delay check
 * inside LocationProxy.SpawnLocation with Delay, which keeps the vanilla answer but also asks for
 * a delay when a spawn already succeeded in the current frame. The postfix records the frame of
 * each call that returns true, and that record is what Delay compares against.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience;

[HarmonyPatch(typeof(LocationProxy), "SpawnLocation")]
static class Patch_LocationProxy_Spread
{
    /// <summary>
    /// -1 never equals Time.frameCount, so nothing is delayed by this rule before the first
    /// successful spawn.
    /// </summary>
    static int _spawnFrame = -1;

    static bool Delay(ZoneSystem zs, int hash)
    {
        if (zs.ShouldDelayProxyLocationSpawning(hash)) return true;
        return _spawnFrame == Time.frameCount;
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        var orig = AccessTools.Method(typeof(ZoneSystem), "ShouldDelayProxyLocationSpawning");
        var mine = AccessTools.Method(typeof(Patch_LocationProxy_Spread), "Delay");

        int n = 0;

        foreach (var ci in code)
        {
            if (orig != null && (ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call) && ci.operand as MethodInfo == orig)
            {
                n++;
                var repl = new CodeInstruction(OpCodes.Call, mine);
                // Moving labels and exception blocks onto the replacement keeps branches and try
                // regions that targeted the original call pointing at the new one.
                repl.labels.AddRange(ci.labels);
                repl.blocks.AddRange(ci.blocks);
                yield return repl;
                continue;
            }

            yield return ci;
        }

        // A count of zero means no call site matched, so the patch had no effect.
        if (n == 0)
            Plugin.Log.LogWarning("장소 생성 나누기: 바닐라 코드가 바뀌어 적용하지 못했습니다.");
    }

    static void Postfix(bool __result)
    {
        if (__result) _spawnFrame = Time.frameCount;
    }
}
