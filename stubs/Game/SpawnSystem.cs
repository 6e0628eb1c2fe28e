// Stand-in for the game's natural spawning: spawn lists and the system that spawns from them near players.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SpawnSystem : MonoBehaviour
{
    public static List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public static List<Player> m_tempNearPlayers = new List<Player>();

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    private const float UpdateInterval = 4f, PlayerRange = 64f, MinDistance = 30f, MaxDistance = 60f, CountRange = 100f;
    private float m_timer;
    private readonly Dictionary<SpawnData, DateTime> m_lastSpawn = new Dictionary<SpawnData, DateTime>();
    private readonly List<GameObject> m_spawned = new List<GameObject>();

    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < UpdateInterval) return;
        m_timer = 0f;
        m_tempNearPlayers.Clear();
        Player.GetPlayersInRange(transform.position, PlayerRange, m_tempNearPlayers);
        if (m_tempNearPlayers.Count == 0) return;
        DateTime now = ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.Now;
        foreach (var list in m_spawnLists)
            if (list != null) UpdateSpawnList(list.m_spawners, now, false);
    }

    /// <summary>Each entry whose interval has passed rolls its chance and spawns a group near a player,
    /// where the biome and global key fit and fewer than its maximum are around.</summary>
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        foreach (SpawnData d in spawners)
        {
            if (!d.m_enabled || d.m_prefab == null || m_tempNearPlayers.Count == 0) continue;
            if (m_lastSpawn.TryGetValue(d, out var last) && (currentTime - last).TotalSeconds < d.m_spawnInterval) continue;
            m_lastSpawn[d] = currentTime;
            // Only enabled, interval, chance, global key, biome and the nearby count are checked.
            // The day and night, altitude, ocean depth, forest, environment, biome area, level and
            // distance-from-centre fields of SpawnData are never read here, whereas the game
            // filters and levels spawns by them.
            if (UnityEngine.Random.Range(0f, 100f) > d.m_spawnChance) continue;
            if (!string.IsNullOrEmpty(d.m_requiredGlobalKey) && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(d.m_requiredGlobalKey))) continue;
            Player p = m_tempNearPlayers[Mathf.Min(m_tempNearPlayers.Count - 1, (int)UnityEngine.Random.Range(0f, m_tempNearPlayers.Count))];
            float angle = UnityEngine.Random.Range(0f, 6.2831855f), dist = UnityEngine.Random.Range(MinDistance, MaxDistance);
            Vector3 point = p.transform.position + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
            if ((Heightmap.FindBiome(point) & d.m_biome) == 0) continue;
            m_spawned.RemoveAll(g => g == null);
            string name = d.m_prefab.name;
            if (m_spawned.FindAll(g => Utils.GetPrefabName(g) == name && (g.transform.position - point).magnitude < CountRange).Count >= d.m_maxSpawned) continue;
            point.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
            int count = Mathf.Max(1, (int)UnityEngine.Random.Range(d.m_groupSizeMin, d.m_groupSizeMax + 1f));
            for (int i = 0; i < count; i++) Spawn(d, point + new Vector3(i, 0f, 0f), eventSpawners);
        }
    }

    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject go = Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        if (!go.activeSelf) go.SetActive(true);
        m_spawned.Add(go);
    }

    [Serializable]
    public partial class SpawnData
    {
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Edge | Heightmap.BiomeArea.Median;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public bool m_spawnAtDay = true;
        public bool m_spawnAtNight = true;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public int m_maxSpawned = 1;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_overrideLevelupChance = -1f;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public float m_minDistanceFromCenter;
        public float m_maxDistanceFromCenter;
    }
}

public partial class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
