// Stand-in for the game's routed RPC: named handlers per peer, delivered in-process. What this machine
// sends to another peer goes to m_remote, where a test or the host plays that peer; Deliver hands in
// what a remote peer sends.
using System;
using System.Collections.Generic;

public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, object[]>> _handlers = new Dictionary<string, Action<long, object[]>>();

    /// <summary>The server's peer id as this machine knows it (0 while unknown, or on the server itself).</summary>
    public long m_serverPeerID;

    /// <summary>Receives every call addressed to another peer: target, method, arguments.</summary>
    public Action<long, string, object[]> m_remote;

    public void Register<T>(string name, Action<long, T> f) => _handlers[name] = (s, a) => f(s, (T)a[0]);

    public long GetServerPeerID() => m_serverPeerID;

    /// <summary>Sends to one peer, or to every peer (this one included) when <paramref name="targetPeerID"/> is 0.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZNet.GetUID();
        if (targetPeerID == self || targetPeerID == 0L) Deliver(self, methodName, parameters);
        if (targetPeerID != self) m_remote?.Invoke(targetPeerID, methodName, Copy(parameters));
    }

    /// <summary>Runs this machine's handler for a call from <paramref name="sender"/>.</summary>
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        if (_handlers.TryGetValue(methodName, out var h)) h(sender, Copy(parameters));
    }

    // Each receiver reads a package from its start, as it would after the wire.
    internal static object[] Copy(object[] parameters) =>
        Array.ConvertAll(parameters, p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p);
}
