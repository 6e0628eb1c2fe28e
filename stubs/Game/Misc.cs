// Stand-in for the game's small world pieces: ragdoll, static physics, floating, terrain operation.
using System;
using UnityEngine;

public partial class Ragdoll : MonoBehaviour
{
    /// <summary>Seconds the body lies before it disappears.</summary>
    public float m_ttl = 8f;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Destroy(gameObject, m_ttl);
    }
}

public partial class StaticPhysics : MonoBehaviour
{
    /// <summary>Settles the object onto the ground below it.</summary>
    public void SUpdate()
    {
        if (ZoneSystem.instance == null) return;
        Vector3 p = transform.position;
        float ground = ZoneSystem.instance.GetGroundHeight(p);
        if (p.y > ground) transform.position = new Vector3(p.x, ground, p.z);
    }
}

public partial class Floating : MonoBehaviour
{
    /// <summary>Height above the water surface at which the object floats.</summary>
    public float m_waterLevelOffset;
}

public partial class TerrainOp : MonoBehaviour
{
}
