// Stand-in for the game's cooking station: items cook in slots and burn when left too long.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }

    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public EffectList m_fuelAddedEffects = new EffectList();
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating("UpdateCooking", 1f, 1f);
    }

    // Each slot lives in the ZDO: "slot{i}" item name, "slot{i}time" seconds, "slot{i}status", "slot{i}cheated".
    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, "");
        cookedTime = zdo.GetFloat("slot" + slot + "time", 0f);
        status = (Status)zdo.GetInt("slot" + slot + "status", 0);
        cheated = zdo.GetBool("slot" + slot + "cheated", false);
    }

    /// <summary><paramref name="sender"/> is the peer that put the item in; only the owner writes.</summary>
    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool cheated, long sender)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot + "time", cookedTime);
        zdo.Set("slot" + slot + "status", (int)status);
        zdo.Set("slot" + slot + "cheated", cheated);
    }

    public ItemConversion GetItemConversion(string itemName) =>
        m_conversion.Find(c => (c.m_from != null && c.m_from.gameObject.name == itemName) || (c.m_to != null && c.m_to.gameObject.name == itemName));

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() > m_maxFuel - 1) return;
        SetFuel(GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation, transform, 1f);
    }

    /// <summary>Burns <paramref name="dt"/> seconds of fuel.</summary>
    public void UpdateFuel(float dt)
    {
        if (m_useFuel) SetFuel(Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
    }

    /// <summary>One second of cooking: raw items turn into their product after m_cookTime and
    /// burn after twice that when the station can overcook.</summary>
    public void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        // Advances by a fixed second per call; the game measures real elapsed time from a start
        // time kept in the ZDO.
        float dt = 1f;
        if (m_useFuel)
        {
            UpdateFuel(dt);
            if (GetFuel() <= 0f) return;
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string name, out float time, out Status status, out bool cheated);
            ItemConversion conv = name == "" ? null : GetItemConversion(name);
            if (conv == null || status == Status.Burnt) continue;
            time += dt;
            if (status == Status.NotDone && time > conv.m_cookTime)
                SetSlot(i, conv.m_to.gameObject.name, time, Status.Done, cheated, 0L);
            else if (status == Status.Done && m_canOvercookItems && time > conv.m_cookTime * 2f)
                SetSlot(i, m_overCookedItem != null ? m_overCookedItem.gameObject.name : name, time, Status.Burnt, cheated, 0L);
            else
                SetSlot(i, name, time, status, cheated, 0L);
        }
    }

    public void SpawnItem(string name, int slot, Vector3 spawnPoint, bool cheated)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null) return;
        ItemDrop.OnCreateNew(Instantiate(prefab, spawnPoint, Quaternion.identity).GetComponent<ItemDrop>(), cheated);
    }
}
