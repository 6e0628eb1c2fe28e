// Stand-in for the game's characters: Character (health, ground, water, status effects) and Humanoid (inventory, equipment, blocking).
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    public static List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_tamed;
    public bool m_flying;
    /// <summary>The health pool; damage takes from it and the character dies at 0.</summary>
    public float m_health = 10f;
    public float m_swimSpeed = 2f;
    public float m_swimAcceleration = 0.05f;
    public float m_flySpeed = 5f;
    /// <summary>The water surface at this character (far below: no water); it swims deeper than 1.5 m under it.</summary>
    public float m_waterLevel = -10000f;
    public Vector3 m_moveDir;
    public Vector3 m_currentVel;
    /// <summary>Set while something carries the character (a test, a collision); cleared by a jump.</summary>
    public bool m_groundContact = true;
    public Vector3 m_groundContactPoint;
    public Vector3 m_groundContactNormal = Vector3.up;
    public float m_maxAirAltitude = -10000f;
    public HitData m_lastHit;
    public ZNetView m_nview;
    public SEMan m_seman;
    public BaseAI m_baseAI;

    protected virtual void Awake()
    {
        // Creatures stand on layer 13, the first layer melee aim searches.
        gameObject.layer = 13;
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_maxAirAltitude = transform.position.y;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate()
    {
        if (IsDead()) return;
        float dt = Time.fixedDeltaTime;
        UpdateGroundContact(dt);
        if (m_flying) UpdateFlying(dt);
        else if (IsSwimming()) UpdateSwimming(dt);
        m_seman.Update(dt);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_health <= 0f;
    public bool IsSwimming() => !m_flying && transform.position.y < m_waterLevel - 1.5f;
    public bool IsOnGround() => m_groundContact && !IsSwimming();
    public bool IsKnockedBack() => Time.time < m_knockbackUntil;
    public bool IsStaggering() => Time.time < m_staggerUntil;
    public virtual bool InPlaceMode() => false;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public Vector3 GetCenterPoint()
    {
        var c = GetComponentInChildren<Collider>();
        return c != null ? c.bounds.center : transform.position + Vector3.up;
    }

    public Vector3 GetTopPoint()
    {
        var c = GetComponentInChildren<Collider>();
        return c != null ? c.bounds.center + Vector3.up * c.bounds.extents.y : transform.position + Vector3.up * 2f;
    }

    // Only a player has a screen to show messages on.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = false)
    {
    }

    /// <summary>A hit: blocked by a humanoid's shield, then taken from health; the AI hears of it, and at 0 the character dies.</summary>
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        Character attacker = hit.GetAttacker();
        if (this is Humanoid h) h.BlockAttack(hit, attacker);
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_health -= damage;
        if (m_baseAI != null) m_baseAI.OnDamaged(damage, attacker);
        if (IsDead()) OnDeath();
    }

    public virtual void OnDeath()
    {
        var drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        Destroy(gameObject);
    }

    /// <summary>Leaves the ground when standing or swimming.</summary>
    public void Jump()
    {
        if (!(IsOnGround() || IsSwimming()) || IsKnockedBack() || IsStaggering()) return;
        m_groundContact = false;
    }

    /// <summary>The fall is measured from the highest point since the ground was left (swimming counts as off the ground); a player
    /// landing over 4 m lower takes damage.</summary>
    public void UpdateGroundContact(float dt)
    {
        float y = transform.position.y;
        if (!IsOnGround())
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
            return;
        }
        float fall = m_maxAirAltitude - y;
        if (fall > 0.01f)
        {
            Land();
            if (IsPlayer() && fall > 4f)
            {
                var hit = new HitData();
                hit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
                hit.m_point = m_groundContactPoint;
                hit.m_dir = m_groundContactNormal;
                hit.m_hitType = HitData.HitType.Fall;
                Damage(hit);
            }
        }
        m_maxAirAltitude = y;
    }

    public void Land() => m_currentVel.y = 0f;

    public void UpdateFlying(float dt)
    {
        m_currentVel = m_moveDir * m_flySpeed;
        transform.position += m_currentVel * dt;
    }

    public void UpdateSwimming(float dt)
    {
        m_currentVel += (m_moveDir * m_swimSpeed - m_currentVel) * m_swimAcceleration;
        m_currentVel.y = 0f;
        transform.position += m_currentVel * dt;
    }
}

public partial class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    /// <summary>Equipped armour and other non-hand items, one per item type.</summary>
    public Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData> m_wornItems = new Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData>();
    /// <summary>Seconds since the block was raised; 9999 while not blocking.</summary>
    public float m_blockTimer = 9999f;

    protected virtual void Update() => UpdateEquipment(Time.deltaTime);

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : m_rightItem;
    public bool InAttack() => m_currentAttack != null;
    public bool InDodge() => Time.time < m_dodgeUntil;

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || m_wornItems.ContainsValue(item));

    private static bool IsHandItem(ItemDrop.ItemData.ItemType t) =>
        t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
        t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Torch;

    /// <summary>Puts an item of the inventory on: hand items in the right or left hand (not while swimming), the rest in their slot.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item) || !item.IsEquipable() || InAttack() || InDodge()) return false;
        var type = item.m_shared.m_itemType;
        if (IsHandItem(type))
        {
            if (IsSwimming() && !IsOnGround()) return false;
            bool twoHanded = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow;
            if (type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Torch)
            {
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon && m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
                    UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
            }
            else
            {
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (twoHanded) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
            }
        }
        else
        {
            if (m_wornItems.TryGetValue(type, out var old)) UnequipItem(old, triggerEquipEffects);
            m_wornItems[type] = item;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        else if (m_leftItem == item) m_leftItem = null;
        else if (m_wornItems.TryGetValue(item.m_shared.m_itemType, out var worn) && worn == item) m_wornItems.Remove(item.m_shared.m_itemType);
        else return;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
    }

    /// <summary>Puts the hand items away (only the right one if asked); true when something was put away.</summary>
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null)) return false;
        UnequipItem(m_rightItem, animation);
        if (!onlyRightHand) UnequipItem(m_leftItem, animation);
        return true;
    }

    /// <summary>Hand items go away while swimming, and equipped items that left the inventory come off.</summary>
    public void UpdateEquipment(float dt)
    {
        if (IsSwimming() && !IsOnGround()) HideHandItems(false, true);
        foreach (var item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            if (item.m_equipped && !IsItemEquiped(item)) item.m_equipped = false;
        if (m_rightItem != null && !m_inventory.ContainsItem(m_rightItem)) UnequipItem(m_rightItem, false);
        if (m_leftItem != null && !m_inventory.ContainsItem(m_leftItem)) UnequipItem(m_leftItem, false);
    }

    /// <summary>Takes amount of the item out of the inventory and lays it in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item == null || !inventory.ContainsItem(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (IsItemEquiped(item)) UnequipItem(item, false);
        Vector3 at = transform.position + transform.forward + Vector3.up;
        var go = item.m_dropPrefab != null ? Instantiate(item.m_dropPrefab, at, Quaternion.identity) : new GameObject(item.m_shared.m_name);
        go.transform.position = at;
        var data = item.Clone();
        data.m_stack = amount;
        data.m_equipped = false;
        var drop = go.GetComponent<ItemDrop>();
        (drop != null ? drop : go.AddComponent<ItemDrop>()).m_itemData = data;
        inventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Removes items that no longer fit the inventory grid and drops them.</summary>
    public void DropInvalidItems()
    {
        foreach (var item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            var p = item.m_gridPos;
            if (p.x >= 0 && p.y >= 0 && p.x < m_inventory.GetWidth() && p.y < m_inventory.GetHeight()) continue;
            DropItem(m_inventory, item, item.m_stack);
        }
    }

    /// <summary>While blocking, the blocker's power (times its timed-block bonus when raised under 0.25 s ago) is taken off the hit.</summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (m_blockTimer >= 9999f || blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer < 0.25f;
        hit.BlockDamage(blocker.m_shared.m_blockPower * (parry ? blocker.m_shared.m_timedBlockBonus : 1f));
        return true;
    }
}
