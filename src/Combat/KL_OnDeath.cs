using System;
using HarmonyLib;

namespace Meldador.Combat
{
    /// <summary>
    /// Meldador Combat: 몬스터가 죽을 때 처치자를 기록하고, 죽으며 생긴 전리품을 표시한다.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    static class KL_OnDeath
    {
        static void Prefix(CharacterDrop __instance)
        {
            // Reset first, so a failed lookup leaves Killer at 0 and drops from an earlier death
            // are not carried over.
            KillLoot.Killer = 0L;
            KillLoot.Spawned.Clear();
            try { KillLoot.Killer = KillLoot.KillerOf(__instance); }
            catch { KillLoot.Killer = 0L; }
        }

        /// <summary>
        /// Runs even if OnDeath throws. The exception is returned unchanged, and a failed marking
        /// clears the tracking state.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            try { KillLoot.MarkSpawned(); }
            catch { KillLoot.Clear(); }
            return __exception;
        }
    }
}
