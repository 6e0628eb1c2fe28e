// Stand-in for the game's mineable rock: areas that take damage and break, dropping loot.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MineRock5 : MonoBehaviour
{
    public partial class HitArea
    {
        public Collider m_collider;
        public float m_health;
        public bool m_supported = true;
    }

    /// <summary>The terrain layer: a collider on it holds up the areas it touches.</summary>
    public static int m_groundLayer = 11;

    public string m_name = "";
    /// <summary>Health of each area.</summary>
    public float m_health = 80f;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    [NonSerialized] public List<HitArea> m_hitAreas = new List<HitArea>();
    [NonSerialized] public ZNetView m_nview;

    /// <summary>Each child collider is one area.</summary>
    public void Awake()
    {
        foreach (Collider c in GetComponentsInChildren<Collider>())
            m_hitAreas.Add(new HitArea { m_collider = c, m_health = m_health });
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
        m_nview.Register<int, float>("RPC_SetAreaHealth", RPC_SetAreaHealth);
    }

    public int GetAreaIndex(Collider area) => m_hitAreas.FindIndex(a => a.m_collider == area);

    /// <summary>A hit on one of the colliders goes to the owner as RPC_Damage.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit.m_hitCollider == null) return;
        int index = GetAreaIndex(hit.m_hitCollider);
        if (index >= 0) m_nview.InvokeRPC("RPC_Damage", hit, index);
    }

    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview.IsOwner()) return;
        DamageArea(hitAreaIndex, hit);
        if (m_hitAreas.TrueForAll(a => a.m_health <= 0f)) Destroy(gameObject);
    }

    /// <summary>Takes the hit's damage off the area; true when the area broke (then its drops fall).</summary>
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count) return false;
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f) return false;
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        float health = area.m_health - hit.GetTotalDamage();
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetAreaHealth", hitAreaIndex, health);
        if (health > 0f) return false;
        Vector3 at = area.m_collider.bounds.center;
        m_destroyedEffect.Create(at, Quaternion.identity);
        foreach (GameObject drop in m_dropItems.GetDropList())
            Instantiate(drop, at, Quaternion.identity);
        return true;
    }

    public void RPC_SetAreaHealth(long sender, int index, float health)
    {
        if (index < 0 || index >= m_hitAreas.Count) return;
        m_hitAreas[index].m_health = health;
        UpdateMesh();
        CheckSupport();
    }

    /// <summary>Broken areas are hidden.</summary>
    public void UpdateMesh()
    {
        foreach (HitArea a in m_hitAreas)
            if (a.m_collider != null) a.m_collider.gameObject.SetActive(a.m_health > 0f);
    }

    /// <summary>An area is supported while it touches the ground or a supported area.</summary>
    public void CheckSupport()
    {
        foreach (HitArea a in m_hitAreas)
        {
            if (a.m_health <= 0f || a.m_collider == null) continue;
            Bounds b = a.m_collider.bounds;
            a.m_supported = false;
            foreach (Collider c in Physics.OverlapSphere(b.center, b.extents.magnitude, ~0))
                if (c != a.m_collider && GetSupport(c)) { a.m_supported = true; break; }
        }
    }

    public bool GetSupport(Collider c)
    {
        if (c.gameObject.layer == m_groundLayer) return true;
        int index = GetAreaIndex(c);
        return index >= 0 && m_hitAreas[index].m_health > 0f && m_hitAreas[index].m_supported;
    }
}
