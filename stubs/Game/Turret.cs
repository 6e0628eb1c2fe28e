// Stand-in for the game's turret: picks the nearest target in view and shoots it while it has ammo.
using System;
using UnityEngine;

public partial class Turret : MonoBehaviour
{
    public bool m_targetPlayers = true;
    public float m_turnRate = 10f;
    public float m_attackCooldown = 1f;
    public float m_viewDistance = 10f;
    public int m_maxAmmo = 40;
    public GameObject m_projectile;
    [NonSerialized] public Character m_target;
    [NonSerialized] public float m_lastAttack = float.MinValue;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateTarget", 1f, 1f);
    }

    /// <summary>The nearest character within m_viewDistance, players only when m_targetPlayers.</summary>
    public void UpdateTarget()
    {
        m_target = null;
        float best = m_viewDistance;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || (c.IsPlayer() && !m_targetPlayers)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d <= best) { best = d; m_target = c; }
        }
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_target == null) return;
        if (Time.time - m_lastAttack < m_attackCooldown || (m_maxAmmo > 0 && m_nview.GetZDO().GetInt("ammo", 0) <= 0)) return;
        m_lastAttack = Time.time;
        ShootProjectile();
    }

    // The ZDO holds the loaded ammo ("ammo"); a turret with m_maxAmmo 0 needs none. Each shot uses one.
    public void ShootProjectile()
    {
        ZDO zdo = m_nview.GetZDO();
        int ammo = zdo.GetInt("ammo", 0);
        if (m_maxAmmo > 0 && ammo > 0) zdo.Set("ammo", ammo - 1);
        if (m_projectile != null) Instantiate(m_projectile, transform.position + Vector3.up, transform.rotation);
    }
}
