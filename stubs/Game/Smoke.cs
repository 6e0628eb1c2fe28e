// Stand-in for the game's smoke: a spawner that puffs smoke objects, counted globally.
using System.Collections.Generic;
using UnityEngine;

public partial class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;

    public void Awake() => InvokeRepeating("Spawn", m_interval, m_interval);

    /// <summary>Puffs one smoke unless more than 100 are alive.</summary>
    public void Spawn()
    {
        if (m_smokePrefab == null || Smoke.GetTotalSmoke() > 100) return;
        Instantiate(m_smokePrefab, transform.position, Quaternion.identity);
    }
}

public partial class Smoke : MonoBehaviour
{
    public static readonly List<Smoke> s_smoke = new List<Smoke>();
    public float m_ttl = 10f;

    public void Awake()
    {
        s_smoke.Add(this);
        Destroy(gameObject, m_ttl);
    }

    public void OnDestroy() => s_smoke.Remove(this);

    public static int GetTotalSmoke() => s_smoke.Count;
}
