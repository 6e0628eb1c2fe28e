// Stand-in for the game's wisps and the mist: spawner, lured wisp and demister.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WispSpawner : MonoBehaviour
{
    public GameObject m_wispPrefab;
    public int m_maxSpawned = 3;
    /// <summary>The stand-in world has no day cycle, so it is always night here.</summary>
    public bool m_onlySpawnAtNight = true;
    public float m_spawnChance = 0.5f;
    public float m_spawnInterval = 5f;
    [NonSerialized] public float m_lastSpawn = float.MinValue;
    [NonSerialized] public List<GameObject> m_spawned = new List<GameObject>();

    public void Start() => InvokeRepeating("TrySpawn", 10f, 10f);

    /// <summary>Spawns a wisp by chance, at most every m_spawnInterval and up to m_maxSpawned alive.</summary>
    public void TrySpawn()
    {
        m_spawned.RemoveAll(w => w == null);
        if (m_wispPrefab == null || m_spawned.Count >= m_maxSpawned || Time.time - m_lastSpawn < m_spawnInterval) return;
        if (UnityEngine.Random.value > m_spawnChance) return;
        m_lastSpawn = Time.time;
        m_spawned.Add(Instantiate(m_wispPrefab, transform.position + Vector3.up, Quaternion.identity));
    }
}

public partial class LuredWisp : MonoBehaviour
{
    /// <summary>The stand-in world has no daylight, so the wisp never despawns for it.</summary>
    public bool m_despawnInDaylight = true;

    public void Awake()
    {
    }
}

public partial class Demister : MonoBehaviour
{
    public static readonly List<Demister> s_demisters = new List<Demister>();

    /// <summary>The field that pushes the mist away; its endRange is the cleared radius.</summary>
    public ParticleSystemForceField m_forceField;

    public void Awake() => m_forceField = GetComponentInChildren<ParticleSystemForceField>();
    public void OnEnable() => s_demisters.Add(this);
    public void OnDisable() => s_demisters.Remove(this);

    public static List<Demister> GetDemisters() => s_demisters;
}
