// Stand-in for the game's beehive and sap collector: they fill over time and are emptied.
using System;
using UnityEngine;

public partial class Beehive : MonoBehaviour, Interactable
{
    public string m_extractText = "";
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    public EffectList m_spawnEffect = new EffectList();
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating("UpdateBees", 1f, 1f);
    }

    // The ZDO holds the honey level ("level") and the seconds towards the next unit (s_product).
    public int GetHoneyLevel() => m_nview.GetZDO().GetInt("level", 0);
    public void IncreseLevel(int i) => m_nview.GetZDO().Set("level", Mathf.Clamp(GetHoneyLevel() + i, 0, m_maxHoney));

    /// <summary>One second of work: a unit of honey every m_secPerUnit until full.</summary>
    public void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || GetHoneyLevel() >= m_maxHoney) return;
        ZDO zdo = m_nview.GetZDO();
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + 1f;
        if (product >= m_secPerUnit) { product = 0f; IncreseLevel(1); }
        zdo.Set(ZDOVars.s_product, product);
    }

    public void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (!m_nview.IsOwner() || level <= 0) return;
        m_spawnEffect.Create(m_spawnPoint.position, Quaternion.identity);
        for (int i = 0; i < level; i++) Instantiate(m_honeyItem.gameObject, m_spawnPoint.position, Quaternion.identity);
        IncreseLevel(-level);
    }

    public string GetHoverText() => "( " + GetHoneyLevel() + " / " + m_maxHoney + " )\n" + m_extractText;
}

public partial class SapCollector : MonoBehaviour
{
    public float m_secPerUnit = 10f;
    public int m_maxLevel = 10;
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;
    public EffectList m_spawnEffect = new EffectList();
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
        m_nview.Register("RPC_UpdateEffects", RPC_UpdateEffects);
        InvokeRepeating("UpdateTick", 1f, 1f);
    }

    // The ZDO holds the sap level ("level") and the seconds towards the next unit (s_product).
    public int GetLevel() => m_nview.GetZDO().GetInt("level", 0);
    public void IncreseLevel(int i) => m_nview.GetZDO().Set("level", Mathf.Clamp(GetLevel() + i, 0, m_maxLevel));

    /// <summary>One second of work: a unit of sap every m_secPerUnit until full.</summary>
    public void UpdateTick()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || GetLevel() >= m_maxLevel) return;
        ZDO zdo = m_nview.GetZDO();
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + 1f;
        if (product >= m_secPerUnit) { product = 0f; IncreseLevel(1); }
        zdo.Set(ZDOVars.s_product, product);
    }

    public void RPC_Extract(long caller)
    {
        int level = GetLevel();
        if (!m_nview.IsOwner() || level <= 0) return;
        m_spawnEffect.Create(m_spawnPoint.position, Quaternion.identity);
        for (int i = 0; i < level; i++) Instantiate(m_spawnItem.gameObject, m_spawnPoint.position, Quaternion.identity);
        IncreseLevel(-level);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
    }

    /// <summary>Every peer refreshes the look after the level changed; the stand-in has no visuals.</summary>
    public void RPC_UpdateEffects(long sender)
    {
    }

    public string GetHoverText() => "( " + GetLevel() + " / " + m_maxLevel + " )";
}
