/*
 * When DK_Enabled is on, the original is skipped and no tombstone is created; when it is off, the
 * original runs.
 */
using HarmonyLib;

namespace Meldador.Combat;

[HarmonyPatch(typeof(Player), "CreateTombStone")]
internal static class DeathKeep_CreateTombStone
{
    private static bool Prefix()
    {
        return !Plugin.DK_Enabled.Value;
    }
}
