// Stand-in for the game's fireplace: burns fuel over time.
using System;
using UnityEngine;

public partial class Fireplace : MonoBehaviour
{
    public bool m_infiniteFuel;
    public float m_secPerFuel = 3f;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        InvokeRepeating("UpdateFireplace", 1f, 1f);
    }

    /// <summary>One second of burning: the fuel in the ZDO goes down unless the fuel is infinite.</summary>
    public void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, zdo.GetFloat(ZDOVars.s_fuel, 0f) - 1f / m_secPerFuel));
    }
}
