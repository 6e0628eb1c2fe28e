// Stand-in for the game's item drops: an item lying in the world and the item data it carries.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    [Serializable]
    public partial class ItemData
    {
        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy, TwoHandedWeapon,
            Torch, Shoulder, Utility, Tool, Attach_Atgeir, TwoHandedWeaponLeft, AmmoNonEquipable, Fish, Trinket,
        }

        /// <summary>What every item of one kind has in common; clones share it.</summary>
        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_questItem;
            public string m_setName = "";
            public string m_dlc = "";
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public bool m_canBeReparied = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public StatusEffect m_consumeStatusEffect;
            public float m_blockPower;
            public float m_timedBlockBonus = 1.5f;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public float GetMaxDurability() => m_shared.m_maxDurability;

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Material: case ItemType.Consumable: case ItemType.Trophy: case ItemType.Fish:
                case ItemType.AmmoNonEquipable:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>Same kind: same name, quality and world level (the items that stack together).</summary>
        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;

        /// <summary>The stack's weight; a negative override weighs m_stack items.</summary>
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        public float GetNonStackedWeight() => m_shared.m_weight;
    }

    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public float m_spawnTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        // A spawned copy points back at its prefab and shares the prefab's item kind.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name.Replace("(Clone)", "")) : null;
        var source = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (source != null && source != this)
        {
            m_itemData.m_dropPrefab = prefab;
            m_itemData.m_shared = source.m_itemData.m_shared;
        }
        s_instances.Add(this);
        InvokeRepeating("TimedDestruction", 60f, 60f);
    }

    public void OnDestroy() => s_instances.Remove(this);

    public double GetTimeSinceSpawned() => Time.time - m_spawnTime;

    /// <summary>An item left alone for an hour with no player near is removed.</summary>
    public void TimedDestruction()
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        if (GetTimeSinceSpawned() < 3600.0) return;
        if (Player.IsPlayerInRange(transform.position, 25f)) return;
        Destroy(gameObject);
    }

    /// <summary>Only the owner picks up, and a fresh drop waits half a second unless told not to.</summary>
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (autoPickupDelay && GetTimeSinceSpawned() < 0.5) return false;
        return m_nview == null || (m_nview.IsValid() && m_nview.IsOwner());
    }

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    public void SetStack(int stack) => m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));

    /// <summary>Marks a freshly spawned item as made by cheats or not.</summary>
    public static void OnCreateNew(ItemDrop item, bool cheated)
    {
        if (item != null) item.m_itemData.m_cheated = cheated;
    }
}
