// Stand-in for the game's standing trees: hits take their health (kept in the ZDO) and a felled tree drops its wood.
using System;
using UnityEngine;

public partial class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    /// <summary>A hit goes to the owner as RPC_Damage.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>The owner takes the damage off the health; at 0 the tree falls and its drops appear.</summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("health", m_health) - hit.GetTotalDamage();
        zdo.Set("health", health);
        if (health > 0f) return;
        foreach (GameObject drop in m_dropWhenDestroyed.GetDropList())
            Instantiate(drop, transform.position + Vector3.up, Quaternion.identity);
        Destroy(gameObject);
    }
}
