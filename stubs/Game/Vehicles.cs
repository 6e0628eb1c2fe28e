// Stand-in for the game's vehicles: the ship and the cart.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Ship : MonoBehaviour
{
    public float m_sailForceFactor = 0.1f;
    public float m_backwardForce = 0.5f;
    /// <summary>Steering input from -1 (full astern) to 1 (full sail).</summary>
    [NonSerialized] public float m_speed;
    [NonSerialized] public List<Player> m_players = new List<Player>();

    public bool HasPlayerOnboard() => m_players.Count > 0;

    public void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    /// <summary>Moves the ship along its forward axis by the sail or backward force.</summary>
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        float force = m_speed >= 0f ? m_speed * m_sailForceFactor : m_speed * m_backwardForce;
        transform.position += transform.forward * (force * fixedDeltaTime);
    }
}

public partial class Vagon : MonoBehaviour
{
    [NonSerialized] public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>A peer pulling the cart marks it in use (s_inUse = 1 in its ZDO).</summary>
    public bool InUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
}
