// Stand-in for the game's network session: this machine's role, its id, the connected peers, network time and the world id.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long _uid;

    public bool m_isServer = true;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private long m_worldUID = 1L;
    private bool m_publicReferencePosition;
    private SimulationDistance m_simulationDistance = new SimulationDistance(2, 4, false);
    private double m_netTime;
    private ZDOMan m_zdoMan;

    // The session's object data lives as long as the session.
    private void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan();
        ZSteamSocket.RegisterGlobalCallbacks();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        m_zdoMan.Update(Time.deltaTime);
    }

    public static long GetUID() => _uid;

    /// <summary>Sets this machine's peer id, as the game does when the session starts.</summary>
    public static void SetUID(long uid) => _uid = uid;

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetConnectedPeers() => new List<ZNetPeer>(m_peers);
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    /// <summary>The players in the session: the local one and one per connected peer.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer != null) list.Add(new PlayerInfo { m_characterID = Player.m_localPlayer.GetZDOID() });
        foreach (var peer in m_peers) list.Add(new PlayerInfo { m_characterID = new ZDOID(peer.m_uid, 0u) });
        return list;
    }

    public long GetWorldUID() => m_worldUID;
    public DateTime GetTime() => new DateTime(TimeSpan.FromSeconds(m_netTime).Ticks);
    public bool IsReferencePositionPublic() => m_publicReferencePosition;
    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;

    public partial struct PlayerInfo
    {
        public ZDOID m_characterID;
    }
}

public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
}

/// <summary>How many zones around the reference position are simulated (near) and kept (far).</summary>
public partial struct SimulationDistance
{
    public int NearSimulationDistance;
    public int FarSimulationDistance;
    public bool IsClassic;

    public SimulationDistance(int near, int far, bool classic) { NearSimulationDistance = near; FarSimulationDistance = far; IsClassic = classic; }
}

// Stand-in for the game's Steam transport; only the session-wide callback setup is here.
public partial class ZSteamSocket
{
    private static bool s_callbacksRegistered;

    public static void RegisterGlobalCallbacks()
    {
        if (s_callbacksRegistered) return;
        s_callbacksRegistered = true;
    }
}
