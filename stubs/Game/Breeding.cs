// Stand-in for the game's creature breeding: taming, procreation, eggs and growing up.
using System;
using UnityEngine;

public partial class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
    [NonSerialized] public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Takes <paramref name="time"/> seconds off the taming time left (kept in the ZDO).</summary>
    public void DecreaseRemainingTime(float time)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("TameTimeLeft", Mathf.Max(0f, zdo.GetFloat("TameTimeLeft", m_tamingTime) - time));
    }
}

public partial class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public GameObject m_offspring;
    /// <summary>Set for creatures that lay without a partner (eggs); spawned instead of m_offspring.</summary>
    public GameObject m_noPartnerOffspring;
    /// <summary>Seconds pregnant so far; negative when not pregnant.</summary>
    [NonSerialized] public float m_pregnant = -1f;

    public void Awake() => InvokeRepeating("Procreate", UnityEngine.Random.Range(m_updateInterval, m_updateInterval * 2f), m_updateInterval);

    /// <summary>One check: a pregnancy starts by chance and gives birth after m_pregnancyDuration.</summary>
    public void Procreate()
    {
        if (m_pregnant < 0f)
        {
            if (UnityEngine.Random.value <= m_pregnancyChance) m_pregnant = 0f;
            return;
        }
        m_pregnant += m_updateInterval;
        if (m_pregnant < m_pregnancyDuration) return;
        m_pregnant = -1f;
        GameObject child = m_noPartnerOffspring != null ? m_noPartnerOffspring : m_offspring;
        if (child != null) Instantiate(child, transform.position + transform.forward, Quaternion.identity);
    }
}

public partial class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    [NonSerialized] public float m_spawnTime;

    public void Awake()
    {
        m_spawnTime = Time.time;
        InvokeRepeating("GrowUpdate", 5f, 5f);
    }

    /// <summary>The egg hatches into m_grownPrefab once m_growTime has passed.</summary>
    public void GrowUpdate()
    {
        if (Time.time - m_spawnTime < m_growTime) return;
        if (m_grownPrefab != null) Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

public partial class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    [NonSerialized] public float m_spawnTime;

    public void Awake()
    {
        m_spawnTime = Time.time;
        InvokeRepeating("GrowUpdate", 5f, 5f);
    }

    /// <summary>The young one is replaced by m_grownPrefab once m_growTime has passed.</summary>
    public void GrowUpdate()
    {
        if (Time.time - m_spawnTime < m_growTime) return;
        if (m_grownPrefab != null) Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Destroy(gameObject);
    }
}
