using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat
{
    /// <summary>
    /// Meldador Combat: 스폰 방지 구역 안의 몬스터 자연 스폰을 막는다(이벤트 스폰은 그대로).
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    static class BaseNoSpawn_SpawnSystem
    {
        /// <summary>
        /// Event spawns and non-monster prefabs always pass. Any exception lets the spawn go ahead.
        /// </summary>
        static bool Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
        {
            try
            {
                if (eventSpawner) return true;
                if (critter != null && !BaseNoSpawn.IsMonster(critter.m_prefab)) return true;
                return !BaseNoSpawn.SpawnBlocked(spawnPoint);
            }
            catch { return true; }
        }
    }
}
