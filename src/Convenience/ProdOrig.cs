/*
 * Finds, for a live component, the component of the same type on its registered prefab in
 * ZNetScene. The prefab name is taken from the object of the nearest parent ZNetView, or from the
 * component's own object if there is none. Results, including null misses, are cached twice. The
 * cache keyed by type name and prefab name lets all instances of one prefab share one lookup. The
 * cache keyed by instance ID lets repeat calls skip the name work.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Meldador.Convenience
{
    internal static class ProdOrig
    {
        // The original component is looked up by prefab name and cached per instance.
        private static readonly Dictionary<int, Component> _byInst = new Dictionary<int, Component>();
        private static readonly Dictionary<string, Component> _byName = new Dictionary<string, Component>();

        public static int Count { get { return _byInst.Count; } }

        public static void Clear() { _byInst.Clear(); _byName.Clear(); }

        public static T Of<T>(T inst) where T : Component
        {
            if (inst == null) return null;
            int id = inst.GetInstanceID();
            Component hit;
            if (_byInst.TryGetValue(id, out hit))
                return hit as T;
            // When there is no scene, nothing is cached, so a later call can still resolve the
            // original.
            if (ZNetScene.instance == null)
                return null;
            ZNetView nv = inst.GetComponentInParent<ZNetView>();
            string nm = Utils.GetPrefabName(nv == null ? inst.gameObject : nv.gameObject);
            string key = typeof(T).Name + "|" + nm;
            Component o;
            if (!_byName.TryGetValue(key, out o))
            {
                GameObject op = ZNetScene.instance.GetPrefab(nm);
                o = op == null ? null : op.GetComponentInChildren<T>(true);
                if (o == inst)
                    o = null;  // the instance is not its own original
                _byName[key] = o;
            }
            _byInst[id] = o;
            return o as T;
        }
    }
}
