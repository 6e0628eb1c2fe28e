// Stand-in for the game's effect list: prefabs spawned together at a point.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public bool HasEffects() => m_effectPrefabs != null && Array.Exists(m_effectPrefabs, p => p != null);

    /// <summary>Spawns every effect prefab at the point, under <paramref name="baseParent"/> when given.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID ownerId = default)
    {
        var spawned = new List<GameObject>();
        if (m_effectPrefabs == null) return spawned.ToArray();
        foreach (GameObject prefab in m_effectPrefabs)
        {
            if (prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent);
            spawned.Add(go);
        }
        return spawned.ToArray();
    }
}
