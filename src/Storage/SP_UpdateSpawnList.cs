/*
 * While SpawnPicker.NearPicks holds, raises to 100 the spawn chance of the enabled, non-event
 * spawners that SpawnPicker.Wanted selects, for one UpdateSpawnList call. The prefix saves each
 * changed spawner with its old chance in __state. The finalizer writes the old chances back even
 * when the call throws, then passes the exception on.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage
{
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    internal static class SP_UpdateSpawnList
    {
        /// <summary>
        /// Keeps a reference to the spawner object, so the restore writes to the same instance the
        /// prefix changed.
        /// </summary>
        private struct Saved { public SpawnSystem.SpawnData D; public float Chance; }

        private static void Prefix(SpawnSystem __instance, List<SpawnSystem.SpawnData> spawners, bool eventSpawners, out List<Saved> __state)
        {
            __state = null;
            if (eventSpawners || spawners == null)
            {
                return;
            }
            try
            {
                if (!SpawnPicker.NearPicks())
                {
                    return;
                }
                foreach (SpawnSystem.SpawnData d in spawners)
                {
                    if (d != null && d.m_enabled && SpawnPicker.Wanted(d))
                    {
                        (__state ?? (__state = new List<Saved>())).Add(new Saved { D = d, Chance = d.m_spawnChance });
                        d.m_spawnChance = 100f;
                    }
                }
            }
            catch
            {
            }
        }

        private static Exception Finalizer(Exception __exception, List<Saved> __state)
        {
            if (__state != null)
            {
                foreach (Saved s in __state)
                {
                    s.D.m_spawnChance = s.Chance;
                }
            }
            return __exception;
        }
    }
}
