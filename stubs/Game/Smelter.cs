// Stand-in for the game's smelter: takes ore and fuel, turns ore into bars over time.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Smelter : MonoBehaviour
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public float m_secPerProduct = 10f;
    /// <summary>Holds the products until the queue runs out, the ore changes or someone empties it.</summary>
    public bool m_spawnStack;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    // The queue lives in the ZDO as "item0", "item1", ... (ore prefab names, oldest first).
    public int GetQueueSize()
    {
        int n = 0;
        while (n < 1000 && m_nview.GetZDO().GetString("item" + n, "") != "") n++;
        return n;
    }

    public void QueueOre(string name, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("item" + GetQueueSize(), name);
        if (cheated) zdo.Set(ZDOVars.s_cheatedQueued, true);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);

    public ItemConversion GetItemConversion(string itemName) =>
        m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);

    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion c in m_conversion)
        {
            ItemDrop.ItemData item = inventory.GetItem(c.m_from.m_itemData.m_shared.m_name, -1, false);
            if (item != null) return item;
        }
        return null;
    }

    public void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || GetItemConversion(name) == null || GetQueueSize() >= m_maxOre) return;
        QueueOre(name, cheated);
        m_oreAddedEffects.Create(transform.position, transform.rotation);
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() > m_maxFuel - 1) return;
        SetFuel(GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation, transform);
    }

    /// <summary>One second of work: burns fuel and finishes the first ore after m_secPerProduct.</summary>
    public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        string ore = zdo.GetString("item0", "");
        if (ore == "" || (m_fuelItem != null && GetFuel() <= 0f)) return;
        if (m_fuelItem != null) SetFuel(Mathf.Max(0f, GetFuel() - 1f / m_secPerProduct));
        // Each call adds a flat second to the bake timer, so the smelter makes no progress while
        // this method is not running. The game instead measures the time elapsed since the last
        // update and works through it in one go, so a smelter catches up after being unloaded.
        float t = zdo.GetFloat("bakeTimer", 0f) + 1f;
        zdo.Set("bakeTimer", t >= m_secPerProduct ? 0f : t);
        if (t < m_secPerProduct) return;

        int n = GetQueueSize();
        for (int i = 1; i < n; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i, ""));
        zdo.Set("item" + (n - 1), "");
        if (!m_spawnStack) { Spawn(ore, 1); return; }
        zdo.Set("spawnOre", ore);
        zdo.Set("spawnAmount", zdo.GetInt("spawnAmount", 0) + 1);
        if (zdo.GetString("item0", "") != ore) RPC_EmptyProcessed(0L);
    }

    /// <summary>Spawns the bars held so far.</summary>
    public void RPC_EmptyProcessed(long sender)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        string ore = zdo.GetString("spawnOre", "");
        int amount = zdo.GetInt("spawnAmount", 0);
        zdo.Set("spawnOre", "");
        zdo.Set("spawnAmount", 0);
        if (ore != "" && amount > 0) Spawn(ore, amount);
    }

    public void Spawn(string ore, int stack)
    {
        ItemConversion conv = GetItemConversion(ore);
        if (conv == null || stack <= 0) return;
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        m_produceEffects.Create(at.position, at.rotation);
        ItemDrop drop = Instantiate(conv.m_to.gameObject, at.position, at.rotation).GetComponent<ItemDrop>();
        drop.SetStack(stack);
        ItemDrop.OnCreateNew(drop, m_nview.GetZDO().GetBool(ZDOVars.s_cheatedQueued, false));
    }

    /// <summary>When the station is torn down the owner spawns the held bars and drops the queued ore.</summary>
    public void OnDestroyed()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        RPC_EmptyProcessed(0L);
        ZDO zdo = m_nview.GetZDO();
        for (int i = GetQueueSize() - 1; i >= 0; i--)
        {
            ItemConversion c = GetItemConversion(zdo.GetString("item" + i, ""));
            zdo.Set("item" + i, "");
            if (c != null) Instantiate(c.m_from.gameObject, transform.position + Vector3.up, Quaternion.identity);
        }
    }
}
