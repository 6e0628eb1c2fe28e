// Stand-in for the game's object data manager: the ZDOs that exist, by id and by sector, portal links and sending to peers.
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    public static ZDOMan instance;

    // Sectors -Half..Half-1 on both axes sit in the array; the rest in the outside dictionary.
    private const int Width = 64, Half = Width / 2;

    public List<ZDO>[] m_objectsBySector = new List<ZDO>[Width * Width];
    public Dictionary<Vector2s, List<ZDO>> m_objectsByOutsideSector = new Dictionary<Vector2s, List<ZDO>>();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<long, Dictionary<ZDOID, uint>> m_sent = new Dictionary<long, Dictionary<ZDOID, uint>>();
    private uint m_nextUid = 1;
    private float m_portalTimer;

    public ZDOMan() => instance = this;

    public static long GetSessionID() => ZNet.GetUID();

    /// <summary>A new object owned by this session.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(GetSessionID(), m_nextUid++), prefabHash, position, GetSessionID());
        m_objectsByID[zdo.m_uid] = zdo;
        Bucket(zdo.m_sector, true).Add(zdo);
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo)
    {
        if (!zdo.m_valid) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        Bucket(zdo.m_sector, false)?.Remove(zdo);
    }

    internal void MoveToSector(ZDO zdo, Vector2s sector)
    {
        Bucket(zdo.m_sector, false)?.Remove(zdo);
        zdo.m_sector = sector;
        if (zdo.m_valid) Bucket(sector, true).Add(zdo);
    }

    private List<ZDO> Bucket(Vector2s s, bool create)
    {
        int x = s.x + Half, y = s.y + Half;
        if (x >= 0 && x < Width && y >= 0 && y < Width)
        {
            int i = y * Width + x;
            return m_objectsBySector[i] ?? (create ? m_objectsBySector[i] = new List<ZDO>() : null);
        }
        if (m_objectsByOutsideSector.TryGetValue(s, out var list) || !create) return list;
        return m_objectsByOutsideSector[s] = new List<ZDO>();
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    /// <summary>Every object whose prefab is a portal (a prefab with TeleportWorld).</summary>
    public List<ZDO> GetPortalList()
    {
        var hashes = new HashSet<int>();
        if (ZNetScene.instance != null)
            foreach (var p in ZNetScene.instance.m_prefabs)
                if (p != null && p.GetComponent<TeleportWorld>() != null) hashes.Add(Utils.GetPrefabName(p).GetStableHashCode());
        var list = new List<ZDO>();
        foreach (var zdo in m_objectsByID.Values) if (hashes.Contains(zdo.GetPrefab())) list.Add(zdo);
        return list;
    }

    /// <summary>Collects the objects of one prefab a few sectors per call; true once every sector was seen.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index >= m_objectsBySector.Length)
        {
            foreach (var list in m_objectsByOutsideSector.Values) Collect(list, hash, zdos);
            index = 0;
            return true;
        }
        int end = Mathf.Min(index + 400, m_objectsBySector.Length);
        for (; index < end; index++) Collect(m_objectsBySector[index], hash, zdos);
        return false;
    }

    private static void Collect(List<ZDO> from, int hash, List<ZDO> into)
    {
        if (from != null) foreach (var zdo in from) if (zdo.GetPrefab() == hash) into.Add(zdo);
    }

    /// <summary>The objects in the sectors around <paramref name="sector"/>: near ones, and those out to the far distance.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance simDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int near = simDistance.NearSimulationDistance;
        int far = Mathf.Max(near, simDistance.FarSimulationDistance);
        for (int dy = -far; dy <= far; dy++)
            for (int dx = -far; dx <= far; dx++)
            {
                var list = Bucket(new Vector2s(sector.x + dx, sector.y + dy), false);
                if (list == null) continue;
                bool isNear = Mathf.Abs(dx) <= near && Mathf.Abs(dy) <= near;
                if (isNear) sectorObjects.AddRange(list);
                else distantSectorObjects?.AddRange(list);
            }
    }

    public void Update(float dt)
    {
        if (ZNet.instance == null) return;
        m_portalTimer += dt;
        if (ZNet.instance.IsServer() && m_portalTimer >= 1f) { m_portalTimer = 0f; ConnectPortals(); }
        foreach (var peer in ZNet.instance.GetPeers()) SendZDOs(peer, false);
    }

    /// <summary>Links each portal to the other portal with the same tag (the server does this).</summary>
    private void ConnectPortals()
    {
        var portals = GetPortalList();
        foreach (var zdo in portals)
        {
            string tag = zdo.GetString(ZDOVars.s_tag, "");
            ZDO linked = GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (tag.Length > 0 && linked != null && linked.GetString(ZDOVars.s_tag, "") == tag) continue;
            ZDO match = tag.Length == 0 ? null : portals.Find(o => o != zdo && o.GetString(ZDOVars.s_tag, "") == tag
                && GetZDO(o.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) == null);
            zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, match != null ? match.m_uid : ZDOID.None);
            match?.SetConnection(ZDOExtraData.ConnectionType.Portal, zdo.m_uid);
        }
    }

    /// <summary>Sends the objects the peer has not seen in their latest state, up to the per-send byte budget.</summary>
    public bool SendZDOs(ZNetPeer peer, bool flush)
    {
        if (!m_sent.TryGetValue(peer.m_uid, out var seen)) m_sent[peer.m_uid] = seen = new Dictionary<ZDOID, uint>();
        var pkg = new ZPackage();
        int count = 0;
        foreach (var zdo in m_objectsByID.Values)
        {
            if (seen.TryGetValue(zdo.m_uid, out uint rev) && rev == zdo.m_dataRevision) continue;
            if (!flush && pkg.Size() >= 10240) break;
            pkg.Write(zdo.m_uid.UserID);
            pkg.Write((long)zdo.m_uid.ID);
            pkg.Write(zdo.GetPrefab());
            pkg.Write(zdo.GetOwner());
            pkg.Write(zdo.GetPosition());
            pkg.Write(zdo.GetRotation());
            seen[zdo.m_uid] = zdo.m_dataRevision;
            count++;
        }
        if (count == 0) return false;
        ZRoutedRpc.instance?.m_remote?.Invoke(peer.m_uid, "ZDOData", new object[] { pkg });
        return true;
    }
}
