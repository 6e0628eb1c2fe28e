// Stand-in for the game's session objects: Game (world settings, autosave, player stats) and the player profile.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_enemyDamageRate = 1f;
    public static float m_resourceRate = 1f;
    public static float m_saveInterval = 1200f;

    public PlayerProfile m_playerProfile = new PlayerProfile();
    public float m_saveTimer;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // The session starts with a full autosave interval ahead.
    public void Start() => m_saveTimer = 0f;

    private void Update() => UpdateSaving(Time.deltaTime);

    /// <summary>Saves the profile each time the save interval has run out.</summary>
    public void UpdateSaving(float dt)
    {
        m_saveTimer += dt;
        if (m_saveTimer < m_saveInterval) return;
        m_saveTimer = 0f;
        m_playerProfile.SavePlayerToDisk();
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerProfile.m_playerStats.TryGetValue(stat, out float v);
        m_playerProfile.m_playerStats[stat] = v + amount;
    }

    /// <summary>A drop amount scaled by the world's resource rate, at least 1.</summary>
    public int ScaleDrops(ItemDrop.ItemData item, int amount) => Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate));
}

public enum PlayerStatType
{
    PortalsUsed,
}

public partial class PlayerProfile
{
    public static bool s_bypassCheatChecks;

    public long m_playerID;
    public bool m_firstSpawn = true;
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    /// <summary>Where character files are kept; the host points it at its own folder.</summary>
    public static string s_folder = Path.Combine(Path.GetTempPath(), "standin-characters");

    private string FilePath => Path.Combine(s_folder, m_playerID + ".profile");

    public long GetPlayerID() => m_playerID;

    /// <summary>Writes the profile, the local player's save and the map data to the profile's file.</summary>
    public bool SavePlayerToDisk()
    {
        var pkg = new ZPackage();
        pkg.Write(m_playerID);
        pkg.Write(m_firstSpawn);
        pkg.Write(m_playerStats.Count);
        foreach (var kv in m_playerStats) { pkg.Write((int)kv.Key); pkg.Write(kv.Value); }
        // The character: the local player's own save, carried as text.
        var player = new ZPackage();
        Player.m_localPlayer?.Save(player);
        pkg.Write(Convert.ToBase64String(player.GetArray()));
        pkg.Write(Convert.ToBase64String(Minimap.instance != null ? Minimap.instance.GetMapData() : new byte[0]));
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllBytes(FilePath, pkg.GetArray());
        return true;
    }

    /// <summary>Reads back what SavePlayerToDisk wrote; false when there is no file.</summary>
    public bool LoadPlayerFromDisk()
    {
        if (!File.Exists(FilePath)) return false;
        using (var r = new BinaryReader(new MemoryStream(File.ReadAllBytes(FilePath))))
        {
            m_playerID = r.ReadInt64();
            m_firstSpawn = r.ReadBoolean();
            m_playerStats.Clear();
            for (int i = r.ReadInt32(); i > 0; i--) m_playerStats[(PlayerStatType)r.ReadInt32()] = r.ReadSingle();
            byte[] player = Convert.FromBase64String(r.ReadString());
            if (player.Length > 0 && Player.m_localPlayer != null) Player.m_localPlayer.Load(new ZPackage(player));
            byte[] map = Convert.FromBase64String(r.ReadString());
            if (map.Length > 0 && Minimap.instance != null) Minimap.instance.SetMapData(map);
        }
        return true;
    }
}
