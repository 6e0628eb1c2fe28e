// Stand-in for the game's network view: ties a scene object to its ZDO, its ownership and its RPCs.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;

    /// <summary>Set by ZNetScene while it creates the object of an existing ZDO.</summary>
    internal static ZDO s_initZDO;

    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    // The owner keeps the object's pose in its ZDO.
    private void Update()
    {
        if (m_zdo == null || !m_zdo.IsOwner()) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }

    // The object leaves the world, and its data with it.
    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZNetScene.instance?.m_instances.Remove(m_zdo);
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, a) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, a) => f(sender, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (sender, a) => f(sender, (T)a[0], (U)a[1]);

    /// <summary>Calls the object's RPC on its owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.HasOwner() ? m_zdo.GetOwner() : ZDOMan.GetSessionID(), method, parameters);
    }

    /// <summary>Calls the object's RPC on one peer, or on every peer (this one included) with <see cref="Everybody"/>.
    /// Calls for another peer go to ZRoutedRpc.m_remote.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        long self = ZDOMan.GetSessionID();
        if ((targetID == Everybody || targetID == self) && m_functions.TryGetValue(method, out var f)) f(self, ZRoutedRpc.Copy(parameters));
        if (targetID != self) ZRoutedRpc.instance?.m_remote?.Invoke(targetID, method, ZRoutedRpc.Copy(parameters));
    }
}
