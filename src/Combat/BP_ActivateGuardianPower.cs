/*
 * Changes guardian-power activation for the local player. With Unlimited on, the prefix zeroes the
 * cooldown and the postfix calls BP.TurnOn; otherwise, with RestMode on, the postfix applies rest
 * times. The transpiler swaps every call to GetPlayersInRange(Vector3, float, List<Player>) for
 * BP.PlayersForPower, which changes who receives the power, and logs a warning when no call was
 * found.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat;

[HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
internal static class BP_ActivateGuardianPower
{
    private static bool Prefix(Player __instance)
    {
        if (BP.Unlimited && __instance == Player.m_localPlayer)
        {
            __instance.m_guardianPowerCooldown = 0f;
        }
        return true;
    }

    private static void Postfix(Player __instance, bool __result)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }
        if (BP.Unlimited)
        {
            BP.TurnOn(__instance);
        }
        else if (BP.RestMode)
        {
            BP.ApplyRestTimes(__instance);
        }
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        MethodInfo orig = AccessTools.Method(typeof(Player), "GetPlayersInRange", new System.Type[3]
        {
            typeof(Vector3),
            typeof(float),
            typeof(List<Player>)
        });
        MethodInfo mine = AccessTools.Method(typeof(BP), "PlayersForPower");
        int swaps = 0;
        foreach (CodeInstruction inst in code)
        {
            // The arguments already on the stack are passed to the replacement unchanged, so
            // PlayersForPower must take the same parameters and return type.
            if (orig != null && inst.opcode == OpCodes.Call && inst.operand as MethodInfo == orig)
            {
                swaps++;
                CodeInstruction codeInstruction = new CodeInstruction(OpCodes.Call, mine);
                // Labels and exception blocks move to the new instruction, so branches and try
                // regions that targeted the old call still land on it.
                codeInstruction.labels.AddRange(inst.labels);
                codeInstruction.blocks.AddRange(inst.blocks);
                yield return codeInstruction;
            }
            else
            {
                yield return inst;
            }
        }
        if (swaps == 0)
        {
            Plugin.Log.LogWarning("보스의 힘: 기지 안 모든 플레이어에게 나눠 주기를 적용하지 못했습니다 (바닐라 10 m).");
        }
    }
}
