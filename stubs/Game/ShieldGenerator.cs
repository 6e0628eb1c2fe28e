// Stand-in for the game's shield generator: a dome fed with fuel that every attack on it drains.
using System;
using UnityEngine;

public partial class ShieldGenerator : MonoBehaviour
{
    public int m_maxFuel = 10;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Attack", RPC_Attack);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));

    /// <summary>The owner keeps the fuel within 0..m_maxFuel.</summary>
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (fuel > m_maxFuel || fuel < 0f) SetFuel(fuel);
    }

    /// <summary>A projectile hit the dome: the owner is told to take one fuel for it.</summary>
    public void OnProjectileHit()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Attack");
    }

    public void RPC_Attack(long sender)
    {
        if (m_nview.IsOwner() && GetFuel() > 0f) SetFuel(GetFuel() - 1f);
    }
}
