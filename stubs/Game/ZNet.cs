// Stand-in for the game's network session: this machine's role, its id and the connected peers.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long _uid;

    public bool m_isServer = true;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static long GetUID() => _uid;

    /// <summary>Sets this machine's peer id, as the game does when the session starts.</summary>
    public static void SetUID(long uid) => _uid = uid;

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetConnectedPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
}
