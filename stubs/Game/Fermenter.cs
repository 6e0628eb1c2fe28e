// Stand-in for the game's fermenter: one item ferments over time and is then tapped.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Fermenter : MonoBehaviour
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public EffectList m_spawnEffects = new EffectList();
    [NonSerialized] public ZNetView m_nview;
    /// <summary>True while nothing covers the fermenter; fermenting then pauses.</summary>
    [NonSerialized] public bool m_exposed;
    [NonSerialized] public int m_delayedTapItem;
    [NonSerialized] public bool m_delayedTapItemCheated;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
        InvokeRepeating("SlowUpdate", 1f, 1f);
    }

    // The ZDO holds the content as the stable hash of the input prefab's name (0 = empty) and the
    // seconds fermented so far.
    public Status GetStatus()
    {
        if (m_nview.GetZDO().GetInt("Content", 0) == 0) return Status.Empty;
        if (GetFermentationTime() >= m_fermentationDuration) return Status.Ready;
        return m_exposed ? Status.Exposed : Status.Fermenting;
    }

    /// <summary>
    /// Reads a seconds counter that SlowUpdate raises; the game derives this time from a start
    /// timestamp in the ZDO and the network clock.
    /// </summary>
    public double GetFermentationTime() => m_nview.GetZDO().GetFloat("FermentTime", 0f);

    /// <summary>One second of fermenting, unless exposed.</summary>
    public void SlowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (GetStatus() == Status.Fermenting)
            m_nview.GetZDO().Set("FermentTime", (float)GetFermentationTime() + 1f);
    }

    public ItemConversion GetItemConversion(int itemName) =>
        m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == itemName);

    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion c in m_conversion)
        {
            ItemDrop.ItemData item = inventory.GetItem(c.m_from.m_itemData.m_shared.m_name, -1, false);
            if (item != null) return item;
        }
        return null;
    }

    public void RPC_AddItem(long sender, int name, bool cheated)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || GetItemConversion(name) == null) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("Content", name);
        zdo.Set("FermentTime", 0f);
        zdo.Set(ZDOVars.s_cheatedQueued, cheated);
    }

    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        ZDO zdo = m_nview.GetZDO();
        m_delayedTapItem = zdo.GetInt("Content", 0);
        m_delayedTapItemCheated = zdo.GetBool(ZDOVars.s_cheatedQueued, false);
        zdo.Set("Content", 0);
        zdo.Set("FermentTime", 0f);
        // Taps at once; the game waits a short delay before spawning the drinks.
        DelayedTap();
    }

    /// <summary>Spawns the tapped drinks at the output point.</summary>
    public void DelayedTap()
    {
        m_spawnEffects.Create(m_outputPoint.position, Quaternion.identity);
        ItemConversion conv = GetItemConversion(m_delayedTapItem);
        if (conv == null) return;
        for (int i = 0; i < conv.m_producedItems; i++)
            ItemDrop.OnCreateNew(Instantiate(conv.m_to, m_outputPoint.position + Vector3.up * 0.3f, Quaternion.identity), m_delayedTapItemCheated);
    }

    public string GetHoverText() => m_name + " (" + GetStatus() + ")";

    /// <summary>When the fermenter is torn down the owner drops what is inside.</summary>
    public void OnDestroyed()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ItemConversion conv = GetItemConversion(m_nview.GetZDO().GetInt("Content", 0));
        m_nview.GetZDO().Set("Content", 0);
        if (conv != null) Instantiate(conv.m_from.gameObject, transform.position + Vector3.up, Quaternion.identity);
    }
}
