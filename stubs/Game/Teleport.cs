// Stand-in for the game's portals (TeleportWorld: tag, link, sending the player through) and dungeon doors (Teleport).
using UnityEngine;

public partial class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_allowAllItems;
    public float m_exitDistance = 1f;
    private bool m_playerInside;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // Walking into the portal sends the local player through it.
    private void Update()
    {
        Player p = Player.m_localPlayer;
        bool inside = p != null && (p.transform.position - transform.position).sqrMagnitude < 1f;
        if (inside && !m_playerInside) Teleport(p);
        m_playerInside = inside;
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tag, text);
    }

    private ZDOID Link() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) : ZDOID.None;

    /// <summary>Linked to another portal.</summary>
    public bool HaveTarget() => !Link().IsNone();

    /// <summary>The linked portal is known here.</summary>
    public bool TargetFound() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(Link()) != null;

    public void Teleport(Player player)
    {
        if (!TargetFound()) return;
        if (!player.IsTeleportable(m_allowAllItems)) { player.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return; }
        ZDO target = ZDOMan.instance.GetZDO(Link());
        Quaternion rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
    }
}

/// <summary>A dungeon door.</summary>
public partial class Teleport : MonoBehaviour
{
    public string m_enterText = "";
}
