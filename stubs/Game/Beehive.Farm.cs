// Stand-in for the game's beehive: emptying it by hand (Farm).
public partial class Beehive
{
    /// <summary>Using a hive with honey, where the wards allow it, takes the honey out.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetHoneyLevel() <= 0 || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }
}
