// Stand-in for the game's world layout: zones, global keys, locations and their proxies, flat biome ground, effect areas, the running event.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    /// <summary>The location prefabs that are loaded and can be placed.</summary>
    public List<GameObject> m_locations = new List<GameObject>();
    /// <summary>The world's global keys (lower case) and their values.</summary>
    public Dictionary<string, float> m_globalKeys = new Dictionary<string, float>();

    private const float ZoneSize = 64f;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(string name) => m_globalKeys.ContainsKey(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(GlobalKeys key, out float value) => m_globalKeys.TryGetValue(key.ToString().ToLowerInvariant(), out value);

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    /// <summary>Whether zone b lies within <paramref name="radius"/> zones of a, on a square or a circle.</summary>
    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool square)
    {
        int dx = a.x - b.x, dy = a.y - b.y;
        return square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) <= radius : dx * dx + dy * dy <= radius * radius;
    }

    public float GetGroundHeight(Vector3 p) => Heightmap.GetHeight(p, out float h) ? h : 0f;

    /// <summary>A location waits while its prefab is not loaded.</summary>
    public bool ShouldDelayProxyLocationSpawning(int hash) => LocationPrefab(hash) == null;

    internal GameObject LocationPrefab(int hash) => m_locations.Find(p => p != null && Utils.GetPrefabName(p).GetStableHashCode() == hash);
}

public enum GlobalKeys
{
    NoPortals,
    NoBossPortals,
    activeBosses,
}

public partial class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);
}

/// <summary>Stands where a location goes and places it (the prefab hash under "location" in its ZDO) once it may.</summary>
public partial class LocationProxy : MonoBehaviour
{
    public GameObject m_instance;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update() { if (m_instance == null) SpawnLocation(); }

    public bool SpawnLocation()
    {
        if (m_nview == null || !m_nview.IsValid() || ZoneSystem.instance == null) return false;
        int hash = m_nview.GetZDO().GetInt("location");
        if (ZoneSystem.instance.ShouldDelayProxyLocationSpawning(hash)) return false;
        m_instance = Instantiate(ZoneSystem.instance.LocationPrefab(hash), transform.position, transform.rotation);
        if (!m_instance.activeSelf) m_instance.SetActive(true);
        m_instance.transform.SetParent(transform, true);
        return true;
    }
}

/// <summary>A flat square of ground at the object's height, of one biome.</summary>
public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
    }

    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    private static Heightmap Under(Vector3 p) => s_heightmaps.Find(h => h != null
        && Mathf.Abs(p.x - h.transform.position.x) <= h.m_width / 2f && Mathf.Abs(p.z - h.transform.position.z) <= h.m_width / 2f);

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap h = Under(point);
        return h != null ? h.m_biome : Biome.None;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap h = Under(worldPos);
        height = h != null ? h.transform.position.y : 0f;
        return h != null;
    }
}

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    /// <summary>The boss event running now, empty when none.</summary>
    public string m_bossEvent = "";

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public string GetBossEvent() => m_bossEvent;
}

/// <summary>An area of the world with a kind (a player base...) reaching <see cref="m_radius"/> around the object.</summary>
public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        PlayerBase = 1,
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public float m_radius = 10f;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>The first area of the given kind within <paramref name="radius"/> of the point, or null.</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) =>
        s_allAreas.Find(a => a != null && (a.m_type & type) != 0 && (a.transform.position - p).magnitude <= a.m_radius + radius);
}
