/*
 * This prefix at priority 800 skips the stamina RPC whenever Aggro.ShouldBlock rejects it for this
 * player and amount.
 */
using HarmonyLib;

namespace Meldador.Combat;

[HarmonyPatch(typeof(Player), "RPC_UseStamina")]
internal static class ST_RpcUseStaminaPatch
{
    [HarmonyPriority(800)]
    private static bool Prefix(Player __instance, float v)
    {
        return !Aggro.ShouldBlock(__instance, v, "RPC_UseStamina");
    }
}
