using System;
using System.Collections.Generic;
using UnityEngine;

namespace Meldador.Convenience
{
    // Tuning for the ember-wisp spawner: chance and interval follow the config,
    // scaled from the values of the original spawner.
    internal static class ProdPyre
    {
        /// <summary>
        /// Base repeat rate for TrySpawn, in seconds, that the interval factor k scales.
        /// </summary>
        private const float VanillaRepeat = 10f;

        // True when the spawner's wisp prefab is the ember one.
        public static bool Is(WispSpawner w)
        {
            GameObject g = w == null ? null : w.m_wispPrefab;
            return g != null && g.name.IndexOf("FaderEmber", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // True for the ember object itself.
        public static bool IsEmber(Component c)
        {
            return c != null && c.gameObject.name.IndexOf("FaderEmber", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Drops the remembered rate so the next Apply re-arms the spawner.
        public static void Forget(WispSpawner w)
        {
            if (w != null)
                _rate.Remove(w.GetInstanceID());
        }

        // Copies the original's values, scales chance and interval from the config,
        // then re-arms TrySpawn at k * 10 s.
        public static void Apply(WispSpawner w, WispSpawner o)
        {
            // A missing config entry counts as on.
            bool on = ProdCfg.PyreOn == null || ProdCfg.PyreOn.Value;
            // k stays within 0.05 to 1, and is 1 when off. For example, k = 0.5 gives a 5 s
            // repeat.
            float k = on ? Mathf.Clamp(ProdCfg.PyreInterval == null ? 1f : ProdCfg.PyreInterval.Value, 0.05f, 1f) : 1f;
            w.m_maxSpawned       = o.m_maxSpawned;
            w.m_onlySpawnAtNight = o.m_onlySpawnAtNight;
            // A negative multiplier counts as 0, and the product is capped at 1. For example, 0.4
            // × 3 = 1.2 becomes 1.
            w.m_spawnChance      = Mathf.Clamp01(o.m_spawnChance * Mathf.Max(0f, !on || ProdCfg.PyreChance == null ? 1f : ProdCfg.PyreChance.Value));
            w.m_spawnInterval    = o.m_spawnInterval * k;
            Rearm(w, k);
        }

        // Cancels and re-arms TrySpawn only when the repeat rate changed.
        public static void Rearm(WispSpawner w, float k)
        {
            // k = 0.05 gives 10 × 0.05 = 0.5 s, the floor.
            float rep = Mathf.Max(0.5f, VanillaRepeat * k);
            int id = w.GetInstanceID();
            float stored;
            // Re-arming restarts the first delay, so calls made more often than rep would keep
            // pushing TrySpawn back.
            if (_rate.TryGetValue(id, out stored) && Mathf.Abs(stored - rep) < 0.01f)
                return;
            // After clearing, every spawner re-arms on its next call.
            if (_rate.Count > 1024)   // self-reset bound
                _rate.Clear();
            _rate[id] = rep;
            w.CancelInvoke("TrySpawn");
            w.InvokeRepeating("TrySpawn", rep, rep);
        }
        private static readonly Dictionary<int, float> _rate = new Dictionary<int, float>();   // instanceID -> rep
    }
}
