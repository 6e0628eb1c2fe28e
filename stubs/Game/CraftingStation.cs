// Stand-in for the game's crafting stations: workbenches that recipes need nearby.
using System.Collections.Generic;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;
    public GameObject m_areaMarker;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire;
    public bool m_haveFire;
    public bool m_haveRoof = true;
    public bool m_canRepair = true;
    /// <summary>An extension that upgrades another station rather than one to craft at.</summary>
    public bool m_upgrader;
    /// <summary>The extensions built next to it; each raises the level by one.</summary>
    public List<GameObject> m_attachedExtensions = new List<GameObject>();
    public EffectList m_repairItemDoneEffects = new EffectList();
    public ZNetView m_nview;

    public static List<CraftingStation> Instances => m_allStations;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allStations.Add(this);
    }

    public void Start()
    {
        if (m_areaMarker != null) m_areaMarker.SetActive(false);
    }

    public void OnDestroy() => m_allStations.Remove(this);

    public int GetLevel(bool checkExtensions = true)
    {
        int level = 1;
        if (checkExtensions)
            foreach (var e in m_attachedExtensions) if (e != null) level++;
        return level;
    }

    public float GetStationBuildRange() => m_rangeBuild;

    /// <summary>A station that needs fire or a roof is unusable without; showMessage tells the player why.</summary>
    public bool CheckUsable(Player player, bool showMessage)
    {
        string why = m_craftRequireFire && !m_haveFire ? "$msg_needfire" : m_craftRequireRoof && !m_haveRoof ? "$msg_stationneedroof" : null;
        if (why == null) return true;
        if (showMessage && player != null) player.Message(MessageHud.MessageType.Center, why);
        return false;
    }
}
