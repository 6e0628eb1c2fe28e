// Stand-in for the game's session objects: Game and the player profile.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public long m_playerID;

    public long GetPlayerID() => m_playerID;
}
