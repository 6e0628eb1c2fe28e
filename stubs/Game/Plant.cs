// Stand-in for the game's plants and pickables: a sapling grows into a prefab, a pickable is picked once.
using System;
using UnityEngine;

public partial class Plant : MonoBehaviour
{
    public float m_growTime = 100f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    [NonSerialized] public float m_updateTime;
    [NonSerialized] public Vector3 m_attachPos;
    [NonSerialized] public Quaternion m_attachRot;
    [NonSerialized] public Vector3 m_attachNormal;
    [NonSerialized] public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetGrowTime() => m_growTime;

    /// <summary>Something above the plant within 100 m (a roof).</summary>
    public bool HaveRoof() => Physics.SphereCastAll(transform.position + Vector3.up * 2f, 0.1f, Vector3.up, 100f, ~0).Length > 0;

    /// <summary>The closest point of a collider within 1 m, for vines that hang on a piece.</summary>
    public bool GetClosestAttachPosRot(out Vector3 pos, out Quaternion rot, out Vector3 normal)
    {
        pos = transform.position;
        rot = transform.rotation;
        normal = Vector3.up;
        float best = float.MaxValue;
        foreach (Collider c in Physics.OverlapSphere(transform.position, 1f, ~0))
        {
            Vector3 p = c.ClosestPointOnBounds(transform.position);
            float d = Vector3.Distance(p, transform.position);
            if (c.transform.IsChildOf(transform) || d >= best) continue;
            best = d;
            pos = p;
            normal = d > 0f ? (transform.position - p).normalized : Vector3.up;
        }
        return best < float.MaxValue;
    }

    /// <summary>Checked at most every 10 s: the plant grows into its first grown prefab once
    /// GetGrowTime() has passed since it was planted under open sky (the ZDO keeps the plant time).</summary>
    public void SUpdate(float time)
    {
        if (time < m_updateTime || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_updateTime = time + 10f;
        ZDO zdo = m_nview.GetZDO();
        float planted = zdo.GetFloat("plantTime", -1f);
        if (planted < 0f) { zdo.Set("plantTime", time); return; }
        if (time - planted < GetGrowTime() || HaveRoof() || m_grownPrefabs.Length == 0) return;
        Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

public partial class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_itemPrefab;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<int>("RPC_Pick", RPC_Pick);
    }

    public bool GetPicked() => m_nview.GetZDO().GetBool("picked", false);

    /// <summary>The owner drops the item (and <paramref name="bonus"/> more) once and marks the pickable picked.</summary>
    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || GetPicked()) return;
        m_nview.GetZDO().Set("picked", true);
        for (int i = 0; i <= bonus && m_itemPrefab != null; i++)
            Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}
