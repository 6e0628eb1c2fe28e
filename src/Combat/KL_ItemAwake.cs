/*
 * Passes every ItemDrop Awake to KillLoot.OnItemAwake; exceptions are swallowed so the item still
 * spawns.
 */
using HarmonyLib;

namespace Meldador.Combat;

[HarmonyPatch(typeof(ItemDrop), "Awake")]
internal static class KL_ItemAwake
{
    private static void Postfix(ItemDrop __instance)
    {
        try
        {
            KillLoot.OnItemAwake(__instance);
        }
        catch
        {
        }
    }
}
