// Stand-in for the game's plants and pickables: a plant's room to grow, picking by hand and the hover text (Farm).
public partial class Plant
{
    /// <summary>The room a plant needs around it to grow.</summary>
    public float m_growRadius = 0.5f;
}

public partial class Pickable
{
    /// <summary>Using an unpicked pickable picks it (the owner drops the item).</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || GetPicked()) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public string GetHoverText() => GetPicked() ? "" : "[E] 수확";
}
