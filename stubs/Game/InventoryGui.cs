// Stand-in for the game's inventory window: player and container grids, item dragging, crafting and repair.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public partial class InventoryGui : MonoBehaviour
{
    /// <summary>One row of the recipe list: the recipe, the item it upgrades (or null), the row and whether it can be made.</summary>
    public partial struct RecipeRow
    {
        public RecipeRow(Recipe recipe, ItemDrop.ItemData item, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = item;
            InterfaceElement = element;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    public static InventoryGui instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_containerName;
    public TMP_Text m_containerWeight;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_craftButton;
    public Button m_repairButton;
    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 30f;
    public GameObject m_recipeElementPrefab;
    public TMP_Text m_recipeName;
    /// <summary>The requirement slots of the selected recipe (children res_icon, res_name, res_amount).</summary>
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public EffectList m_moveItemEffects = new EffectList();
    public float m_craftDuration = 2f;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;

    public Container m_currentContainer;
    public bool m_firstContainerUpdate = true;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public List<RecipeRow> m_availableRecipes = new List<RecipeRow>();
    public RecipeRow m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public float m_craftTimer = -1f;

    public void Awake()
    {
        instance = this;
        if (m_inventoryRoot == null) m_inventoryRoot = Part<RectTransform>("Inventory", transform);
        if (m_player == null) m_player = Part<RectTransform>("Player", m_inventoryRoot);
        if (m_container == null) m_container = Part<RectTransform>("Container", m_inventoryRoot);
        if (m_crafting == null) m_crafting = Part<RectTransform>("Crafting", m_inventoryRoot);
        if (m_player.Find("Bkg") == null) Part<Image>("Bkg", m_player);
        if (m_playerGrid == null) m_playerGrid = Part<InventoryGrid>("PlayerGrid", m_player);
        if (m_containerGrid == null) m_containerGrid = Part<InventoryGrid>("ContainerGrid", m_container);
        // The container's cells scroll in a view with a vertical bar.
        if (m_containerGrid.m_scrollbar == null)
        {
            m_containerGrid.gameObject.AddComponent<ScrollRect>().verticalScrollbar = m_containerGrid.m_scrollbar = Part<Scrollbar>("Scrollbar", m_container);
            m_containerGrid.m_scrollbar.direction = Scrollbar.Direction.BottomToTop;
        }
        if (m_containerName == null) m_containerName = Part<TextMeshProUGUI>("container_name", m_container);
        if (m_containerWeight == null) m_containerWeight = Part<TextMeshProUGUI>("Weight", m_container);
        if (m_takeAllButton == null) m_takeAllButton = Part<Button>("TakeAll", m_container);
        if (m_stackAllButton == null) m_stackAllButton = Part<Button>("StackAll", m_container);
        foreach (var b in new[] { m_takeAllButton, m_stackAllButton })
            if (b.GetComponentInChildren<TMP_Text>(true) == null) Part<TextMeshProUGUI>("Text", b.transform);
        if (m_tabCraft == null) m_tabCraft = Part<Button>("TabCraft", m_crafting);
        if (m_tabUpgrade == null) m_tabUpgrade = Part<Button>("TabUpgrade", m_crafting);
        if (m_craftButton == null) m_craftButton = Part<Button>("Craft", m_crafting);
        if (m_repairButton == null) m_repairButton = Part<Button>("Repair", m_crafting);
        if (m_recipeName == null) m_recipeName = Part<TextMeshProUGUI>("RecipeName", m_crafting);
        if (m_recipeListRoot == null) m_recipeListRoot = Part<RectTransform>("RecipeList", m_crafting);
        if (m_recipeElementPrefab == null)
        {
            m_recipeElementPrefab = Part<Button>("RecipeElement", transform).gameObject;
            m_recipeElementPrefab.SetActive(false);
            Part<Image>("icon", m_recipeElementPrefab.transform);
            Part<TextMeshProUGUI>("name", m_recipeElementPrefab.transform);
            Part<RectTransform>("selected", m_recipeElementPrefab.transform).gameObject.SetActive(false);
        }
        if (m_recipeRequirementList.Length == 0)
        {
            m_recipeRequirementList = new GameObject[4];
            for (int i = 0; i < 4; i++)
            {
                var slot = Part<RectTransform>("Requirement" + i, m_crafting);
                Part<Image>("res_icon", slot);
                Part<TextMeshProUGUI>("res_name", slot);
                Part<TextMeshProUGUI>("res_amount", slot);
                m_recipeRequirementList[i] = slot.gameObject;
            }
        }
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_repairButton.onClick.AddListener(OnRepairPressed);
        // The tab shown is the one whose button is switched off.
        m_tabCraft.onClick.AddListener(() => SetTab(true));
        m_tabUpgrade.onClick.AddListener(() => SetTab(false));
        SetTab(true);
        foreach (var g in new[] { m_playerGrid, m_containerGrid })
        {
            g.m_onSelected = OnSelectedItem;
            g.m_onRightClick = OnRightClickItem;
        }
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private static T Part<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return typeof(T) == typeof(RectTransform) ? go.GetComponent<T>() : go.AddComponent<T>();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot != null && instance.m_inventoryRoot.gameObject.activeSelf;

    public void Show(Container container, int activeGroup = 1)
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead()) return;
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        m_firstContainerUpdate = true;
        m_inventoryRoot.gameObject.SetActive(true);
        UpdateCraftingPanel(false);
    }

    public void Hide()
    {
        if (!IsVisible()) return;
        m_inventoryRoot.gameObject.SetActive(false);
        SetupDragItem(null, null, 1);
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_craftTimer = -1f;
    }

    public void Update()
    {
        Player p = Player.m_localPlayer;
        // The inventory key opens the window and closes it again.
        if (p != null && !p.IsDead() && ZInput.GetButtonDown("Inventory")) { if (IsVisible()) Hide(); else Show(null); return; }
        if (!IsVisible()) return;
        if (p == null || p.IsDead()) { Hide(); return; }
        UpdateContainer(p);
        m_playerGrid.UpdateInventory(p.GetInventory(), p, m_dragItem);
        UpdateItemDrag();
        UpdateRecipe(p, Time.deltaTime);
        UpdateRepair();
    }

    public bool InCraftTab() => m_tabCraft == null || !m_tabCraft.enabled;

    private void SetTab(bool craft)
    {
        m_tabCraft.enabled = !craft;
        m_tabUpgrade.enabled = craft;
        if (IsVisible()) UpdateCraftingPanel(false);
    }

    /// <summary>Shows the open container while this machine owns it; a container lost or gone is let go.</summary>
    public void UpdateContainer(Player player)
    {
        Container c = m_currentContainer;
        if (c != null && (c.m_nview == null || (c.m_nview.IsValid() && c.m_nview.IsOwner())))
        {
            m_container.gameObject.SetActive(true);
            Inventory inv = c.GetInventory();
            m_containerGrid.UpdateInventory(inv, null, m_dragItem);
            m_containerName.text = inv.m_name;
            float weight = 0f;
            foreach (var it in inv.GetAllItems()) weight += it.GetWeight();
            m_containerWeight.text = ((int)Math.Ceiling(weight)).ToString();
            if (m_firstContainerUpdate)
            {
                m_containerGrid.ResetView();
                m_firstContainerUpdate = false;
            }
            return;
        }
        m_container.gameObject.SetActive(false);
        if (!ReferenceEquals(c, null))
        {
            if (c != null) c.SetInUse(false);
            m_currentContainer = null;
        }
    }

    /// <summary>The dragged item follows the pointer; the right button puts it back.</summary>
    public void UpdateItemDrag()
    {
        if (m_dragGo == null) return;
        if (ZInput.GetMouseButton(1) || m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem))
        {
            SetupDragItem(null, null, 1);
            return;
        }
        m_dragGo.transform.position = Input.mousePosition;
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = null;
        m_dragInventory = null;
        m_dragAmount = 0;
        if (item == null) return;
        // The drag object made here is a bare RectTransform with nothing drawn on it, so a drag
        // shows no icon or amount under the pointer, unlike the game, whose dragged item follows
        // the pointer as its icon with the amount.
        m_dragGo = new GameObject("drag_item", typeof(RectTransform));
        m_dragGo.transform.SetParent(transform, false);
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>A grid click: drops what is dragged there, or picks, splits, moves (Ctrl) or drops (no container) the item.</summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsTeleporting()) return;
        if (m_dragGo != null)
        {
            if (m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem)
                && grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos))
                SetupDragItem(null, null, 1);
            UpdateCraftingPanel(false);
            return;
        }
        if (item == null) return;
        Inventory from = grid.GetInventory();
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                if (m_currentContainer == null)
                {
                    p.DropItem(from, item, item.m_stack);
                    break;
                }
                Inventory to = from == m_currentContainer.GetInventory() ? p.GetInventory() : m_currentContainer.GetInventory();
                if (p.IsItemEquiped(item)) p.UnequipItem(item, true);
                var moved = item.Clone();
                if (to.AddItem(moved))
                {
                    from.RemoveItem(item);
                    m_moveItemEffects.Create(transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
                }
                break;
            case InventoryGrid.Modifier.Split:
                if (item.m_stack > 1) SetupDragItem(item, from, item.m_stack / 2);
                break;
            case InventoryGrid.Modifier.Drop:
                p.DropItem(from, item, item.m_stack);
                break;
            default:
                SetupDragItem(item, from, item.m_stack);
                break;
        }
        UpdateCraftingPanel(false);
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player p = Player.m_localPlayer;
        if (item != null && p != null) p.UseItem(grid.GetInventory(), item, true);
    }

    public void OnDropOutside()
    {
        if (m_dragGo == null) return;
        Player p = Player.m_localPlayer;
        if (p != null && m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem))
            p.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
        UpdateCraftingPanel(false);
    }

    public void OnTakeAll()
    {
        Player p = Player.m_localPlayer;
        if (p == null || m_currentContainer == null) return;
        Inventory from = m_currentContainer.GetInventory();
        foreach (var it in new List<ItemDrop.ItemData>(from.GetAllItems()))
            if (p.GetInventory().AddItem(it.Clone())) from.RemoveItem(it);
    }

    public void OnStackAll()
    {
        Player p = Player.m_localPlayer;
        if (p == null || m_currentContainer == null) return;
        m_currentContainer.GetInventory().StackAll(p.GetInventory(), true);
    }

    // ---- crafting ----

    /// <summary>Lists the known recipes the player can reach here (craft tab) or the items that can be upgraded.</summary>
    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player p = Player.m_localPlayer;
        if (p == null || ObjectDB.instance == null) return;
        var recipes = new List<Recipe>();
        foreach (var r in ObjectDB.instance.m_recipes)
            if (r != null && r.m_enabled && r.m_item != null && p.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name)
                && p.RequiredCraftingStation(r, 1, false))
                recipes.Add(r);
        UpdateRecipeList(recipes);
    }

    public void UpdateRecipeList(List<Recipe> recipes)
    {
        Player p = Player.m_localPlayer;
        foreach (var row in m_availableRecipes) Object.Destroy(row.InterfaceElement);
        m_availableRecipes.Clear();
        if (InCraftTab())
        {
            foreach (var r in recipes) AddRecipeToList(p, r, null, p.HaveRequirements(r, false, 1, 1));
        }
        // The upgrade tab lists the items that can be upgraded; the craft tab lists them after the new items.
        {
            foreach (var it in p.GetInventory().GetAllItems())
            {
                if (it.m_quality >= it.m_shared.m_maxQuality) continue;
                Recipe r = ObjectDB.instance.GetRecipe(it);
                if (r != null && recipes.Contains(r)) AddRecipeToList(p, r, it, p.HaveRequirements(r, false, it.m_quality + 1, 1));
            }
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, m_availableRecipes.Count * m_recipeListSpace);
        int keep = m_availableRecipes.FindIndex(x => x.Recipe == m_selectedRecipe.Recipe && x.ItemData == m_selectedRecipe.ItemData);
        m_selectedRecipe = keep >= 0 ? m_availableRecipes[keep] : m_availableRecipes.Count > 0 ? m_availableRecipes[0] : default(RecipeRow);
    }

    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        int index = m_availableRecipes.Count;
        GameObject element = Object.Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        element.SetActive(true);
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -index * m_recipeListSpace);
        var icon = element.transform.Find("icon")?.GetComponent<Image>();
        if (icon != null)
        {
            icon.sprite = recipe.m_item.m_itemData.GetIcon();
            icon.color = canCraft ? Color.white : new Color(1f, 0f, 1f, 0f);
        }
        var label = element.transform.Find("name")?.GetComponent<TMP_Text>();
        if (label != null)
        {
            label.text = recipe.m_item.m_itemData.m_shared.m_name + (item != null ? " +" + (item.m_quality + 1) : "");
            label.color = canCraft ? Color.white : new Color(0.66f, 0.66f, 0.66f, 1f);
        }
        var row = new RecipeRow(recipe, item, element, canCraft);
        var button = element.GetComponent<Button>();
        if (button != null) button.onClick.AddListener(() => m_selectedRecipe = row);
        m_availableRecipes.Add(row);
    }

    /// <summary>Shows the selected recipe and its requirements, and runs the craft timer.</summary>
    public void UpdateRecipe(Player player, float dt)
    {
        Recipe r = m_selectedRecipe.Recipe;
        if (m_recipeName != null) m_recipeName.text = r != null ? r.m_item.m_itemData.m_shared.m_name : "";
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            Transform slot = m_recipeRequirementList[i].transform;
            if (r != null && i < r.m_resources.Length) SetupRequirement(slot, r.m_resources[i], player, true, quality, 1);
            else HideRequirement(slot);
        }
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    /// <summary>Fills a requirement slot: the resource, and how many are needed (red when the inventory holds fewer).</summary>
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        var icon = elementRoot.Find("res_icon")?.GetComponent<Image>();
        var name = elementRoot.Find("res_name")?.GetComponent<TMP_Text>();
        var amount = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
        if (req == null || req.m_resItem == null) { HideRequirement(elementRoot); return false; }
        int need = req.GetAmount(quality) * craftMultiplier;
        if (need <= 0) { HideRequirement(elementRoot); return false; }
        elementRoot.gameObject.SetActive(true);
        string resName = req.m_resItem.m_itemData.m_shared.m_name;
        if (icon != null) icon.sprite = req.m_resItem.m_itemData.GetIcon();
        if (name != null) name.text = resName;
        int have = player.GetInventory().CountItems(resName, -1, true);
        if (amount != null)
        {
            amount.text = need.ToString();
            amount.color = have < need ? new Color(1f, 0.4f, 0.4f, 1f) : Color.white;
        }
        return true;
    }

    public void HideRequirement(Transform elementRoot) => elementRoot.gameObject.SetActive(false);

    /// <summary>Starts crafting the selected recipe; DoCrafting runs when the timer ends.</summary>
    public void OnCraftPressed()
    {
        if (Player.m_localPlayer == null || m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    /// <summary>Takes the resources from the inventory and adds the made item (or raises the upgraded item's quality).</summary>
    public void DoCrafting(Player player)
    {
        Recipe r = m_craftRecipe;
        if (r == null || r.m_item == null) return;
        Inventory inv = player.GetInventory();
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        if (upgrade != null && !inv.ContainsItem(upgrade)) return;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        int times = upgrade == null && m_multiCrafting ? Math.Max(1, m_multiCraftAmount) : 1;
        if (!player.HaveRequirements(r, false, quality, times)) return;
        if (upgrade == null && !inv.CanAddItem(r.m_item.gameObject, r.m_amount * times))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        foreach (var req in r.m_resources)
        {
            if (req.m_resItem == null) continue;
            int n = req.GetAmount(quality) * times;
            if (n > 0) inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, n, -1, false);
        }
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.GetMaxDurability();
            inv.Changed(true, false);
        }
        else
        {
            var made = r.m_item.m_itemData.Clone();
            made.m_stack = r.m_amount * times;
            made.m_quality = 1;
            made.m_durability = made.GetMaxDurability();
            made.m_dropPrefab = r.m_item.gameObject;
            inv.AddItem(made);
        }
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + r.m_item.m_itemData.m_shared.m_name, r.m_amount * times);
        UpdateCraftingPanel(false);
    }

    // ---- repair ----

    /// <summary>The repair button shows while the station can repair and something worn can be repaired here.</summary>
    public void UpdateRepair()
    {
        Player p = Player.m_localPlayer;
        CraftingStation st = p != null ? p.GetCurrentCraftingStation() : null;
        bool show = st != null && st.m_canRepair && HaveRepairableItems();
        if (m_repairButton.gameObject.activeSelf != show) m_repairButton.gameObject.SetActive(show);
    }

    public void OnRepairPressed()
    {
        RepairOneItem();
        UpdateRepair();
    }

    public bool HaveRepairableItems()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return false;
        var worn = new List<ItemDrop.ItemData>();
        p.GetInventory().GetWornItems(worn);
        foreach (var it in worn)
            if (CanRepair(it)) return true;
        return false;
    }

    /// <summary>An item is repaired at its repair or crafting station of high enough level.</summary>
    public bool CanRepair(ItemDrop.ItemData item)
    {
        Player p = Player.m_localPlayer;
        if (p == null || item == null || !item.m_shared.m_canBeReparied) return false;
        CraftingStation st = p.GetCurrentCraftingStation();
        Recipe r = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
        if (st == null || r == null || (r.m_craftingStation == null && r.m_repairStation == null)) return false;
        bool here = (r.m_repairStation != null && r.m_repairStation.m_name == st.m_name)
            || (r.m_craftingStation != null && r.m_craftingStation.m_name == st.m_name)
            || item.m_worldLevel < Game.m_worldLevel;
        return here && Mathf.Min(st.GetLevel(true), 4) >= r.m_minStationLevel;
    }

    public void RepairOneItem()
    {
        Player p = Player.m_localPlayer;
        CraftingStation st = p != null ? p.GetCurrentCraftingStation() : null;
        if (st == null || !st.m_canRepair) return;
        var worn = new List<ItemDrop.ItemData>();
        p.GetInventory().GetWornItems(worn);
        foreach (var it in worn)
        {
            if (!CanRepair(it)) continue;
            it.m_durability = it.GetMaxDurability();
            st.m_repairItemDoneEffects.Create(st.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            p.Message(MessageHud.MessageType.Center, "$msg_repaired " + it.m_shared.m_name);
            return;
        }
        p.Message(MessageHud.MessageType.Center, "$msg_doesnotneedrepair");
    }
}
