// Stand-in for the game's inventory: a grid of item stacks.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    /// <summary>Called after every change (a Container saves its contents on it).</summary>
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var it in m_inventory)
            if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    private static bool Matches(ItemDrop.ItemData it, string name, int quality, bool matchWorldLevel) =>
        it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality) && (!matchWorldLevel || it.m_worldLevel >= Game.m_worldLevel);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if (Matches(it, name, quality, matchWorldLevel)) n += it.m_stack;
        return n;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (var it in m_inventory)
            if (Matches(it, name, -1, matchWorldLevel)) return true;
        return false;
    }

    /// <summary>The first item of that name (or drop prefab name), of that quality unless it is negative.</summary>
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var it in m_inventory)
        {
            string n = isPrefabName ? (it.m_dropPrefab != null ? it.m_dropPrefab.name : null) : it.m_shared.m_name;
            if (n == name && (quality < 0 || it.m_quality == quality)) return it;
        }
        return null;
    }

    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (var it in m_inventory)
            if (it.m_shared.m_useDurability && it.m_shared.m_canBeReparied && it.m_durability < it.GetMaxDurability()) worn.Add(it);
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.FindAll(it => InGrid(it.m_gridPos)).Count;

    public float SlotsUsedPercentage() => m_width * m_height <= 0 ? 100f : (float)m_inventory.Count / (m_width * m_height) * 100f;

    /// <summary>Room left in the stacks of that name and world level.</summary>
    public int FindFreeStackSpace(string name, int worldLevel)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name && it.m_worldLevel == worldLevel) n += Math.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
        return n;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize) + FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) >= stack;
    }

    /// <summary>Fills the stacks of the same kind first, then the first empty cell (row by row).</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack)) return false;
        foreach (var it in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (it == item || !it.IsSameType(item)) continue;
            int n = Math.Min(item.m_stack, it.m_shared.m_maxStackSize - it.m_stack);
            if (n <= 0) continue;
            it.m_stack += n;
            item.m_stack -= n;
        }
        if (item.m_stack > 0 && FindEmptySlot(out Vector2i pos))
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed(true, false);
        return true;
    }

    /// <summary>Puts the item into that cell, or onto the stack of the same kind there.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || !InGrid(pos)) return false;
        var at = GetItemAt(pos.x, pos.y);
        if (at == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        else
        {
            if (!at.IsSameType(item)) return false;
            int n = Math.Min(item.m_stack, at.m_shared.m_maxStackSize - at.m_stack);
            at.m_stack += n;
            item.m_stack -= n;
            if (item.m_stack > 0) { Changed(true, false); return false; }
        }
        Changed(true, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(true, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(true, false);
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var it in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0) break;
            if (!Matches(it, name, itemQuality, worldLevelBased)) continue;
            int n = Math.Min(amount, it.m_stack);
            it.m_stack -= n;
            amount -= n;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        Changed(true, false);
    }

    /// <summary>Moves amount of the item from fromInventory into cell (x, y): onto an empty cell or a stack of its kind.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0 || !fromInventory.ContainsItem(item) || !InGrid(new Vector2i(x, y))) return false;
        amount = Math.Min(amount, item.m_stack);
        var at = GetItemAt(x, y);
        if (at == item) return true;
        if (at != null)
        {
            if (!at.IsSameType(item)) return false;
            int n = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
            if (n <= 0) return false;
            at.m_stack += n;
            fromInventory.RemoveItem(item, n);
            if (fromInventory != this) Changed(true, false);
            return true;
        }
        if (amount >= item.m_stack)
        {
            fromInventory.m_inventory.Remove(item);
            if (!AddItem(item, new Vector2i(x, y))) { fromInventory.m_inventory.Add(item); return false; }
            if (fromInventory != this) fromInventory.Changed(true, false);
            return true;
        }
        var part = item.Clone();
        part.m_stack = amount;
        if (!AddItem(part, new Vector2i(x, y))) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Moves every unequipped item of fromInventory whose name this inventory holds into it.</summary>
    public void StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (var it in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            if (it.m_equipped || !HaveItem(it.m_shared.m_name, false)) continue;
            int before = it.m_stack;
            var part = it.Clone();
            if (!AddPart(part)) continue;
            moved += before - part.m_stack;
            fromInventory.RemoveItem(it, before - part.m_stack);
        }
        if (message && moved > 0 && Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_stackall " + moved);
        Changed(true, false);
    }

    // Adds as much of part as fits (stacks, then one empty cell); part.m_stack keeps the rest.
    private bool AddPart(ItemDrop.ItemData part)
    {
        int start = part.m_stack;
        foreach (var it in m_inventory)
        {
            if (!it.IsSameType(part)) continue;
            int n = Math.Min(part.m_stack, it.m_shared.m_maxStackSize - it.m_stack);
            if (n > 0) { it.m_stack += n; part.m_stack -= n; }
        }
        if (part.m_stack > 0 && FindEmptySlot(out Vector2i pos))
        {
            var rest = part.Clone();
            rest.m_gridPos = pos;
            m_inventory.Add(rest);
            part.m_stack = 0;
        }
        return part.m_stack < start;
    }

    private bool InGrid(Vector2i p) => p.x >= 0 && p.y >= 0 && p.x < m_width && p.y < m_height;

    private bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    /// <summary>Reports a change: sort orders the items by cell, then m_onChanged runs unless silent.</summary>
    public void Changed(bool sort, bool silent)
    {
        if (sort) m_inventory.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        if (!silent) m_onChanged?.Invoke();
    }
}
