// Stand-in for the game's player: inventory use, food, stamina, building where the ghost is, teleporting, guardian powers, save and load.
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public enum PlacementStatus { Valid, Invalid }

    public partial class Food
    {
        public ItemDrop.ItemData m_item;
        /// <summary>Seconds left.</summary>
        public float m_time;
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Skills m_skills;
    public float m_baseHP = 25f;
    public float m_baseStamina = 75f;
    public float m_stamina = 75f;
    public float m_adrenaline;
    public float m_maxCarryWeight = 300f;
    public float m_maxPlaceDistance = 8f;
    public float m_autoPickupRange = 2f;
    public List<Food> m_foods = new List<Food>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public CraftingStation m_currentStation;

    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;

    public GameObject m_hovering;
    public float m_lastHoverInteractTime;
    public Piece m_hoveringPiece;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public int m_placeRotation;
    public float m_placePressedTime = -9999f;
    public bool m_noPlacementCost;
    public bool m_altPlace;
    public List<Transform> m_tempSnapPoints1 = new List<Transform>();
    public List<Transform> m_tempSnapPoints2 = new List<Transform>();
    public List<Piece> m_tempPieces = new List<Piece>();

    public bool m_teleporting;
    public bool m_distantTeleport;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;

    /// <summary>Equip (true) and unequip (false) actions waiting their turn, one a frame.</summary>
    public List<(ItemDrop.ItemData item, bool equip)> m_actionQueue = new List<(ItemDrop.ItemData, bool)>();

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_health = m_baseHP;
        m_skills = GetComponent<Skills>();
        s_players.Add(this);
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<float>("UseStamina", RPC_UseStamina);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public override bool IsPlayer() => true;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, log, false);
    }
    public Skills GetSkills() => m_skills;
    public List<Food> GetFoods() => m_foods;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);
    public Vector3 GetLookDir() => transform.forward;
    public bool IsTeleporting() => m_teleporting;
    public bool IsAttached() => m_attached;
    // A portal that allows all items takes anything; otherwise every item in the bag must be teleportable.
    public bool IsTeleportable(bool allowAllItems) => allowAllItems || GetInventory().GetAllItems().TrueForAll(i => i.m_shared.m_teleportable);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills?.GetSkill(skill)?.Raise(value);
    public void AddAdrenaline(float v) => m_adrenaline = Mathf.Max(0f, m_adrenaline + v);

    /// <summary>The local player's id comes from the profile; others' from their ZDO.</summary>
    public long GetPlayerID()
    {
        if (this == m_localPlayer && Game.instance != null) return Game.instance.GetPlayerProfile().GetPlayerID();
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID") : 0L;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players)
            if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    public static bool IsPlayerInRange(Vector3 point, float range) =>
        s_players.Exists(p => Vector3.Distance(p.transform.position, point) < range);

    public override bool InPlaceMode()
    {
        ItemDrop.ItemData right = GetRightItem();
        return right != null && right.m_shared.m_buildPieces != null;
    }

    public Piece GetSelectedPiece() => InPlaceMode() ? GetRightItem().m_shared.m_buildPieces.GetSelectedPiece() : null;

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        foreach (Food food in new List<Food>(m_foods))
            if ((food.m_time -= dt) <= 0f) m_foods.Remove(food);
        GetTotalFoodValue(out float maxHealth, out float maxStamina, out _);
        m_health = Mathf.Min(m_health, maxHealth);
        // In this stub, stamina always regains 6 a second and health never regenerates; the game
        // waits a delay after stamina is used and regenerates both at its own rates and modifiers.
        m_stamina = Mathf.Min(maxStamina, m_stamina + 6f * dt);
        // Queued equip actions wait while the player swims.
        if (m_actionQueue.Count > 0 && !(IsSwimming() && !IsOnGround()))
        {
            // Here one queued action runs each frame, while in the game each equip or unequip
            // takes time before the next one starts.
            var action = m_actionQueue[0];
            m_actionQueue.RemoveAt(0);
            if (action.equip) EquipItem(action.item, true);
            else UnequipItem(action.item, true);
        }
        if (this != m_localPlayer || IsDead()) return;
        bool takeInput = !InventoryGui.IsVisible();
        UpdateHover();
        UpdatePlacement(takeInput, dt);
        if (takeInput)
        {
            for (int i = 1; i <= 8; i++)
                if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
            if (m_hovering != null && ZInput.GetButtonDown("Use")) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
            if (ZInput.GetButtonDown("GP")) StartGuardianPower();
        }
        UpdateTeleport(dt);
    }

    /// <summary>Movement wish from the controls; auto-run walks forward.</summary>
    public void SetControls(Vector3 movedir, bool jump, bool autoRun)
    {
        m_moveDir = autoRun && movedir == Vector3.zero ? transform.forward : movedir;
        if (jump) Jump();
    }

    // The nearest collider the look ray from the head touches within range, else (when asked) where it meets the ground.
    private bool LookHit(float range, bool ground, out Vector3 point, out Collider collider)
    {
        Vector3 origin = GetTopPoint(), dir = GetLookDir();
        point = Vector3.zero;
        collider = null;
        float best = float.MaxValue;
        // Every layer counts in this stub, while the game casts against its own interact and
        // placement layer masks.
        foreach (RaycastHit h in Physics.SphereCastAll(origin, 0.05f, dir, range, ~0))
        {
            if (h.collider.GetComponentInParent<Player>() == this) continue;
            if (m_placementGhost != null && h.collider.transform.IsChildOf(m_placementGhost.transform)) continue;
            float d = (h.point - origin).magnitude;
            if (d < best) { best = d; point = h.point; collider = h.collider; }
        }
        if (collider != null || !ground) return collider != null;
        for (float t = 0f; t <= range; t += 0.05f)
        {
            Vector3 p = origin + dir * t;
            float y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : 0f;
            if (p.y <= y) { point = new Vector3(p.x, y, p.z); return true; }
        }
        return false;
    }

    /// <summary>What the player looks at within 3 m and could use; nothing in build mode.</summary>
    public void UpdateHover()
    {
        if (InPlaceMode() || IsDead())
        {
            m_hovering = null;
            return;
        }
        m_hovering = LookHit(3f, false, out _, out Collider c) ? c.gameObject : null;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack() || InDodge()) return false;
        if (hold && Time.time - m_lastHoverInteractTime < 0.2f) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return false;
        m_lastHoverInteractTime = Time.time;
        return interactable.Interact(this, hold, alt);
    }

    /// <summary>Build mode: the ghost follows the look, a place press builds the selected piece (or repairs with the
    /// tool's repair entry, a piece without resources), and the remove button takes down the piece looked at.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            if (m_placementGhost != null) m_placementGhost.SetActive(false);
            m_hoveringPiece = null;
            return;
        }
        Piece selected = GetSelectedPiece();
        Piece ghostPiece = m_placementGhost != null ? m_placementGhost.GetComponent<Piece>() : null;
        if (selected == null ? m_placementGhost != null : ghostPiece == null || ghostPiece.m_name != selected.m_name) SetupPlacementGhost();
        m_altPlace = takeInput && (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace"));
        // The wheel turns the ghost a rotation step a notch.
        if (takeInput && Input.mouseScrollDelta.y != 0f) m_placeRotation += Input.mouseScrollDelta.y > 0f ? 1 : -1;
        UpdatePlacementGhost(false);
        if (!takeInput) return;
        if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace")) m_placePressedTime = Time.time;
        if (Time.time - m_placePressedTime < 0.2f && selected != null)
        {
            m_placePressedTime = -9999f;
            if (selected.m_resources.Length == 0) Repair(GetRightItem(), selected);
            else if (TryPlacePiece(selected)) UseStamina(GetRightItem().m_shared.m_attack.m_attackStamina);
        }
        if (ZInput.GetButtonDown("Remove")) RemovePiece();
    }

    /// <summary>A new ghost of the selected piece, unrotated.</summary>
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        m_placeRotation = 0;
        Piece piece = GetSelectedPiece();
        if (piece == null) return;
        m_placementGhost = Instantiate(piece.gameObject, transform.position, Quaternion.identity);
        m_placementGhost.name = piece.gameObject.name;
        ZNetView view = m_placementGhost.GetComponent<ZNetView>();
        if (view != null) Destroy(view);
    }

    /// <summary>Puts the ghost where the look ray meets the world (snapped to a nearby piece unless alt-placing), turned by 22.5 degrees a rotation step.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        // flashGuardStone is ignored here; the game uses it to flash the guard stones that block
        // building.
        m_hoveringPiece = null;
        bool hit = LookHit(m_maxPlaceDistance, true, out Vector3 point, out Collider collider);
        if (collider != null) m_hoveringPiece = collider.GetComponentInParent<Piece>();
        if (m_placementGhost == null) return;
        if (!hit)
        {
            m_placementStatus = PlacementStatus.Invalid;
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        float half = 22.5f * m_placeRotation * 0.5f * ((float)System.Math.PI / 180f);
        m_placementGhost.transform.rotation = new Quaternion(0f, Mathf.Sin(half), 0f, Mathf.Cos(half));
        if (!m_altPlace && FindClosestSnapPoints(m_placementGhost.transform, 0.5f, out Transform a, out Transform b, m_tempPieces))
            m_placementGhost.transform.position += b.position - a.position;
        // Any hit counts as a valid placement in this stub, while the game also checks the ground,
        // overlaps, build area and guard stones.
        m_placementStatus = PlacementStatus.Valid;
        m_placementGhost.GetComponent<Piece>().SetInvalidPlacementHeightlight(false);
    }

    /// <summary>The closest pair of a ghost snap point and another piece's snap point within maxSnapDistance; the others are
    /// gathered within 10 m of the ghost.</summary>
    public bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = b = null;
        m_tempSnapPoints1.Clear();
        ghost.GetComponent<Piece>().GetSnapPoints(m_tempSnapPoints1);
        m_tempSnapPoints2.Clear();
        pieces.Clear();
        Piece.GetSnapPoints(ghost.position, 10f, m_tempSnapPoints2, pieces);
        float best = maxSnapDistance;
        foreach (Transform mine in m_tempSnapPoints1)
            foreach (Transform other in m_tempSnapPoints2)
            {
                if (other.IsChildOf(ghost)) continue;
                float d = Vector3.Distance(mine.position, other.position);
                if (d < best) { best = d; a = mine; b = other; }
            }
        return a != null;
    }

    /// <summary>Builds the piece where the ghost stands, when its placement is valid and the materials are there.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null || !m_placementGhost.activeSelf || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement", 0, null, false);
            return false;
        }
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement", 0, null, false);
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0, -1, 1);
        return true;
    }

    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        go.name = piece.gameObject.name;
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
    }

    /// <summary>Takes down the piece looked at, when it may be removed, dropping its resources.</summary>
    public bool RemovePiece()
    {
        Piece piece = m_hoveringPiece;
        if (piece == null) return false;
        // There is no guard stone check here, while the game refuses to remove a piece inside a
        // ward the player cannot access.
        if (!piece.m_canBeRemoved || !piece.CanBeRemoved()) return false;
        piece.DropResources();
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else Destroy(piece.gameObject);
        m_hoveringPiece = null;
        return true;
    }

    /// <summary>Repairs the piece looked at with the tool: stamina and the piece's effect for a repair, a message either way.</summary>
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        Piece piece = m_hoveringPiece;
        if (piece == null || toolItem == null || !HaveStamina(toolItem.m_shared.m_attack.m_attackStamina)) return;
        if (toolItem.m_shared.m_useDurability && toolItem.m_durability <= 0f) return;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null && wear.Repair())
        {
            UseStamina(toolItem.m_shared.m_attack.m_attackStamina);
            piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1, default(ZDOID));
            Message(MessageHud.MessageType.TopLeft, "$msg_repaired " + piece.m_name, 0, null, false);
        }
        else Message(MessageHud.MessageType.TopLeft, piece.m_name + " $msg_doesnotneedrepair", 0, null, false);
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r.m_resItem == null) continue;
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown) { if (!m_knownMaterial.Contains(name)) return false; }
            else if (mode == RequirementMode.CanAlmostBuild) { if (!m_inventory.HaveItem(name, true)) return false; }
            else if (m_inventory.CountItems(name, -1, true) < r.m_amount) return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && !RequiredCraftingStation(recipe, qualityLevel, true)) return false;
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    /// <summary>Every ingredient (any one, for a recipe needing only one) is carried in the amount needed; when
    /// discovering, its material is known.</summary>
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        bool any = false;
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r.m_resItem == null) continue;
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            bool have = discover ? m_knownMaterial.Contains(name) : m_inventory.CountItems(name, -1, true) >= r.GetAmount(qualityLevel) * amount;
            if (have) any = true;
            else if (!piece.m_requireOnlyOneIngredient) return false;
        }
        return !piece.m_requireOnlyOneIngredient || any;
    }

    /// <summary>The first ingredient of a one-ingredient recipe that the inventory holds enough of.</summary>
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier = 1)
    {
        foreach (Piece.Requirement r in recipe.m_resources)
        {
            if (r.m_resItem == null) continue;
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            int need = r.GetAmount(qualityLevel) * craftMultiplier;
            if (inventory.CountItems(name, -1, true) < need) continue;
            amount = need;
            extraAmount = r.m_extraAmountOnlyOneIngredient;
            return inventory.GetItem(name, -1, false);
        }
        amount = 0;
        extraAmount = 0;
        return null;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
        {
            if (r.m_resItem == null) continue;
            int amount = r.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }

    /// <summary>The recipe's station is the one in use, at the level needed when checkLevel is set.</summary>
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        CraftingStation need = recipe.GetRequiredStation(qualityLevel);
        if (need == null) return true;
        if (m_currentStation == null || m_currentStation.m_name != need.m_name) return false;
        return !checkLevel || m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel);
    }

    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    public void UseStamina(float v)
    {
        if (v <= 0f) return;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.InvokeRPC("UseStamina", v);
        else RPC_UseStamina(0L, v);
    }

    public void RPC_UseStamina(long sender, float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    /// <summary>A monster has this player as its target (the game uses it for the combat music).</summary>
    public void RPC_OnTargeted(long sender, bool sensed, bool alerted)
    {
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (IsDead() || go == null) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay) || !m_inventory.CanAddItem(drop.m_itemData, -1)) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.AddItem(item)) return false;
        if (autoequip && item.IsEquipable() && m_inventory.ContainsItem(item) && GetRightItem() == null) EquipItem(item, true);
        Destroy(go);
        return true;
    }

    /// <summary>Equipable items go on or off through the action queue; others are consumed.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (!item.IsEquipable()) ConsumeItem(inventory, item, false);
        else if (IsItemEquiped(item)) QueueUnequipAction(item);
        else if (inventory == m_inventory) QueueEquipAction(item);
    }

    /// <summary>The item in the first row's slot index - 1.</summary>
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    public void QueueEquipAction(ItemDrop.ItemData item) => m_actionQueue.Add((item, true));
    public void QueueUnequipAction(ItemDrop.ItemData item) => m_actionQueue.Add((item, false));
    public void RemoveEquipAction(ItemDrop.ItemData item) => m_actionQueue.RemoveAll(a => a.item == item);

    /// <summary>Consumables only; a food still more than half fresh cannot be eaten again, nor an effect (or category) already running.</summary>
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        foreach (Food food in m_foods)
            if (food.m_item.m_shared.m_name == item.m_shared.m_name && food.m_time > item.m_shared.m_foodBurnTime / 2f)
            {
                Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name, 0, null, false);
                return false;
            }
        StatusEffect se = item.m_shared.m_consumeStatusEffect;
        if (se != null)
        {
            if (m_seman.HaveStatusEffect(se.NameHash()) || m_seman.HaveStatusEffectCategory(se.m_category))
            {
                Message(MessageHud.MessageType.Center, "$msg_cantconsume", 0, null, false);
                return false;
            }
        }
        return true;
    }

    /// <summary>One of the item is used up: its effect starts and, when it is food, it is eaten.</summary>
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel)) return false;
        StatusEffect se = item.m_shared.m_consumeStatusEffect;
        if (se != null) m_seman.AddStatusEffect(se, true, 0, 0f);
        if (item.m_shared.m_food > 0f) EatFood(item);
        inventory.RemoveItem(item, 1);
        return true;
    }

    /// <summary>Up to three foods at once; eating one already eaten renews it.</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        Food food = null;
        foreach (Food f in m_foods)
            if (f.m_item.m_shared.m_name == item.m_shared.m_name) food = f;
        if (food == null)
        {
            if (m_foods.Count >= 3) return false;
            food = new Food();
            m_foods.Add(food);
        }
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        return true;
    }

    /// <summary>Base values plus each food's values, fading as the food burns down.</summary>
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            ItemDrop.ItemData.SharedData shared = food.m_item.m_shared;
            float left = shared.m_foodBurnTime > 0f ? Mathf.Clamp01(food.m_time / shared.m_foodBurnTime) : 1f;
            hp += shared.m_food * left;
            stamina += shared.m_foodStamina * left;
            eitr += shared.m_foodEitr * left;
        }
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>The player is moved 2 s after the teleport starts; a distant teleport ends no sooner than 8 s.</summary>
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        // The waits are fixed in this stub, while the game also waits until the target area has
        // loaded before it ends a teleport.
        if (m_teleportTimer > 2f)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            if (!m_distantTeleport || m_teleportTimer > 8f) m_teleporting = false;
        }
    }

    /// <summary>Refused (with a message) while the power cools down; otherwise the power is activated.</summary>
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.Center, "$hud_powernotready", 0, null, false);
            return false;
        }
        return ActivateGuardianPower();
    }

    /// <summary>Every player within 10 m gets the power; then it cools down for 20 minutes.</summary>
    public bool ActivateGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f) return false;
        var players = new List<Player>();
        GetPlayersInRange(transform.position, 10f, players);
        foreach (Player p in players) p.GetSEMan().AddStatusEffect(m_guardianSE.NameHash(), true, 0, 0f);
        // The cooldown is a fixed 20 minutes here, while the game takes it from the guardian
        // effect itself.
        float cooldown = 1200f;
        m_seman.ModifyGuardianPowerCooldown(1200f, ref cooldown);
        m_guardianPowerCooldown = cooldown;
        return true;
    }

    public void RPC_SetGuardianPower(long sender, string name) =>
        m_guardianSE = ObjectDB.instance != null && !string.IsNullOrEmpty(name) ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;

    /// <summary>Chooses the power at a stone (the game plays an emote with it).</summary>
    public void EmoteSetGuardianPower(string name) => RPC_SetGuardianPower(0L, name);

    public void SetInventorySize(int height)
    {
        m_inventory.m_height = height;
        DropInvalidItems();
    }

    /// <summary>Full health and stamina from the foods eaten.</summary>
    public void OnSpawned()
    {
        GetTotalFoodValue(out m_health, out m_stamina, out _);
    }

    public override void OnDeath()
    {
        CreateTombStone();
        m_foods.Clear();
        m_skills?.LowerAllSkills(0.05f);
    }

    /// <summary>Everything carried goes into a tomb stone where the player died.</summary>
    public void CreateTombStone()
    {
        if (m_inventory.GetAllItems().Count == 0) return;
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        foreach (var worn in new List<ItemDrop.ItemData>(m_wornItems.Values)) UnequipItem(worn, false);
        // This stub builds a bare object and adds the tombstone and container to it, while the
        // game spawns its tombstone prefab.
        var go = new GameObject("Player_tombstone");
        go.transform.position = transform.position;
        go.AddComponent<TombStone>();
        Inventory grave = go.AddComponent<Container>().GetInventory();
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(m_inventory.GetAllItems());
        grave.m_height = Mathf.Max(grave.m_height, (items.Count + grave.GetWidth() - 1) / grave.GetWidth());
        foreach (ItemDrop.ItemData item in items)
            if (grave.AddItem(item)) m_inventory.RemoveItem(item);
    }

    /// <summary>Writes the cooldown, the custom data, the foods, the known materials and recipes and the inventory.</summary>
    public void Save(ZPackage pkg)
    {
        // This layout is the stub's own and starts with no version number, while the game writes a
        // version first and can read older layouts back.
        pkg.Write(m_guardianPowerCooldown);
        pkg.Write(m_guardianSE != null ? m_guardianSE.name : "");
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_foods.Count);
        foreach (Food food in m_foods) { pkg.Write(food.m_item.m_dropPrefab != null ? food.m_item.m_dropPrefab.name : ""); pkg.Write(food.m_time); }
        pkg.Write(string.Join("\n", m_knownMaterial));
        pkg.Write(string.Join("\n", m_knownRecipes));
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData item in items)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(IsItemEquiped(item));
        }
    }

    /// <summary>Reads what Save wrote; items are made from their prefabs in the ObjectDB, and those outside the grid are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        m_guardianPowerCooldown = pkg.ReadSingle();
        RPC_SetGuardianPower(0L, pkg.ReadString());
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_foods.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pkg.ReadString()) : null;
            float time = pkg.ReadSingle();
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_foods.Add(new Food { m_item = item, m_time = time });
        }
        m_knownMaterial = new HashSet<string>(pkg.ReadString().Split('\n', System.StringSplitOptions.RemoveEmptyEntries));
        m_knownRecipes = new HashSet<string>(pkg.ReadString().Split('\n', System.StringSplitOptions.RemoveEmptyEntries));
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        m_wornItems.Clear();
        m_inventory.GetAllItems().Clear();
        var equip = new List<ItemDrop.ItemData>();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pkg.ReadString()) : null;
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), variant = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt(), y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_worldLevel = worldLevel;
            item.m_durability = durability;
            item.m_equipped = false;
            item.m_gridPos = new Vector2i(x, y);
            if (!m_inventory.AddItem(item, item.m_gridPos)) m_inventory.GetAllItems().Add(item);
            if (equipped) equip.Add(item);
        }
        DropInvalidItems();
        foreach (ItemDrop.ItemData item in equip) EquipItem(item, false);
    }
}
