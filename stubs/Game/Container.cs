// Stand-in for the game's containers: chests holding an inventory kept in their ZDO, opened into the inventory window.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public partial class Container : MonoBehaviour, Interactable
{
    /// <summary>
    /// Lacks the Group setting of the game's enum, which sits between Private and Public there, so
    /// Public has a different numeric value in the game.
    /// </summary>
    public enum PrivacySetting { Private, Public }

    /// <summary>ZDO key of the saved contents.</summary>
    public static readonly int s_itemsKey = "items".GetStableHashCode();

    public string m_name = "Chest";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public Vagon m_wagon;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    public bool m_inUse;
    public bool m_loading;
    /// <summary>Revision of the contents last read or written; uint.MaxValue until they are loaded.</summary>
    public uint m_lastRevision = uint.MaxValue;

    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponentInParent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        var wear = GetComponentInParent<WearNTear>();
        if (wear != null) wear.m_onDestroyed += OnDestroyed;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        Load();
    }

    public void Update() => CheckForChanges();

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1);

    public void SetInUse(bool inUse)
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        m_inUse = inUse;
        if (m_nview != null) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    /// <summary>A private chest opens only for its builder.</summary>
    public bool CheckAccess(long playerID) => m_privacy == PrivacySetting.Public || m_piece == null || m_piece.GetCreator() == playerID;

    public bool CanBeRemoved() => m_inventory.GetAllItems().Count == 0;

    /// <summary>Asks the owner of the chest to open it; the answer comes back in RPC_OpenResponse.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        long playerID = Game.instance.GetPlayerProfile().GetPlayerID();
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (m_nview == null) InventoryGui.instance?.Show(this);
        else m_nview.InvokeRPC("RPC_RequestOpen", playerID);
        return true;
    }

    /// <summary>On the owner: a chest not in use by another is handed to the asking peer.</summary>
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool self = uid == ZNet.GetUID();
        bool ok = (self || (!IsInUse() && (m_wagon == null || !m_wagon.InUse()))) && CheckAccess(playerID);
        if (ok && !self) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", ok);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance?.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    /// <summary>Reads the contents again when the ZDO holds a newer revision than the one last seen.</summary>
    public void CheckForChanges()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (Revision(m_nview.GetZDO().GetString(s_itemsKey, "")) != m_lastRevision) Load();
    }

    /// <summary>Fills the inventory from the ZDO: per item prefab|stack|quality|variant|worldLevel|durability|x|y.</summary>
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string data = m_nview.GetZDO().GetString(s_itemsKey, "");
        m_loading = true;
        try
        {
            m_inventory.GetAllItems().Clear();
            foreach (string entry in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = entry.Split('|');
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(f[0]) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || f.Length < 8) continue;
                var it = drop.m_itemData.Clone();
                it.m_dropPrefab = prefab;
                it.m_stack = int.Parse(f[1]);
                it.m_quality = int.Parse(f[2]);
                it.m_variant = int.Parse(f[3]);
                it.m_worldLevel = int.Parse(f[4]);
                it.m_durability = float.Parse(f[5], CultureInfo.InvariantCulture);
                it.m_gridPos = new Vector2i(int.Parse(f[6]), int.Parse(f[7]));
                m_inventory.GetAllItems().Add(it);
            }
            m_lastRevision = Revision(data);
            m_inventory.Changed(true, false);
        }
        finally { m_loading = false; }
    }

    public void Save()
    {
        var sb = new StringBuilder();
        foreach (var it in m_inventory.GetAllItems())
        {
            if (it.m_dropPrefab == null) continue;
            sb.Append(it.m_dropPrefab.name).Append('|').Append(it.m_stack).Append('|').Append(it.m_quality).Append('|')
              .Append(it.m_variant).Append('|').Append(it.m_worldLevel).Append('|')
              .Append(it.m_durability.ToString(CultureInfo.InvariantCulture)).Append('|')
              .Append(it.m_gridPos.x).Append('|').Append(it.m_gridPos.y).Append(';');
        }
        string data = sb.ToString();
        m_nview.GetZDO().Set(s_itemsKey, data);
        m_lastRevision = Revision(data);
    }

    /// <summary>
    /// Changes are spotted here by hashing the saved text; the game compares the ZDO's data
    /// revision instead and stores the contents as a packed package string, not pipe-separated
    /// fields.
    /// </summary>
    private static uint Revision(string data) => (uint)data.GetStableHashCode() & 0x7fffffffu;

    public void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Save();
    }

    /// <summary>The chest was broken: its contents fall out.</summary>
    public void OnDestroyed()
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        foreach (var it in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            if (it.m_dropPrefab == null) continue;
            var go = Instantiate(it.m_dropPrefab, transform.position + Vector3.up, Quaternion.identity);
            var drop = go.GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData = it;
        }
        m_inventory.GetAllItems().Clear();
        m_inventory.Changed(true, false);
    }
}
