// Stand-in for the game's network scene: the prefabs by name and hash, and the scene object of each ZDO.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (var nv in FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            if (nv.IsValid()) m_instances[nv.GetZDO()] = nv;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var nv) && nv != null ? nv : null;

    // Objects whose ZDO came from elsewhere get their scene object once they are near.
    private void Update()
    {
        if (ZDOMan.instance == null || ZNet.instance == null) return;
        var near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), ZNet.instance.GetSyncedSimulationDistance(), near, null);
        near.RemoveAll(z => FindInstance(z) != null || GetPrefab(z.GetPrefab()) == null);
        int created = 0;
        if (near.Count > 0) CreateObjectsSorted(near, 10, ref created);
    }

    /// <summary>Creates the nearest objects first, at most max(queue / 100, maxCreatedPerFrame) of them.</summary>
    public void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        Vector3 center = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        currentNearObjects.Sort((a, b) => (a.GetPosition() - center).sqrMagnitude.CompareTo((b.GetPosition() - center).sqrMagnitude));
        int max = Mathf.Max(currentNearObjects.Count / 100, maxCreatedPerFrame);
        foreach (var zdo in currentNearObjects)
        {
            if (created >= max) break;
            if (FindInstance(zdo) != null) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.s_initZDO = zdo;
            var go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            if (!go.activeSelf) go.SetActive(true);   // a template kept inactive still gives a live object
            ZNetView.s_initZDO = null;
            created++;
        }
    }
}

public static partial class Utils
{
    /// <summary>The prefab name of a scene object: its name without the "(Clone)" of Instantiate.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }
}
