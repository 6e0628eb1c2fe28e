// Stand-in for the game's ward: an area where only permitted players may use things.
using System.Collections.Generic;
using UnityEngine;

public partial class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_wardEnabled = true;
    /// <summary>Player ids let in besides the ward's builder.</summary>
    public List<long> m_permitted = new List<long>();
    public Piece m_piece;

    public void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    public void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_wardEnabled;

    public bool IsInside(Vector3 point, float radius)
    {
        float dx = point.x - transform.position.x, dz = point.z - transform.position.z;
        return dx * dx + dz * dz <= (m_radius + radius) * (m_radius + radius);
    }

    public bool HaveLocalAccess()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return false;
        long id = p.GetPlayerID();
        return (m_piece != null && m_piece.GetCreator() == id) || m_permitted.Contains(id);
    }

    /// <summary>False when the point lies in a ward the local player is not permitted in (with wardCheck, switched-off wards count too).</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var area in m_allAreas)
        {
            if (area != null && (area.IsEnabled() || wardCheck) && area.IsInside(point, radius) && !area.HaveLocalAccess()) return false;
        }
        return true;
    }
}
