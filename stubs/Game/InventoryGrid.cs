// Stand-in for the game's inventory grid: the UI cells laid out for one inventory, reporting clicks.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public Scrollbar m_scrollbar;
    public RectTransform m_tooltipAnchor;
    public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    /// <summary>The cells, row by row.</summary>
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Inventory m_inventory;
    public int m_width;
    public int m_height;
    public Vector2i m_selected;

    public void Awake()
    {
        if (m_gridRoot == null)
        {
            m_gridRoot = new GameObject("Root", typeof(RectTransform)).GetComponent<RectTransform>();
            m_gridRoot.SetParent(transform, false);
        }
        if (m_elementPrefab == null)
        {
            // A hidden template cell: button, icon, amount, equipped mark and the "binding" label.
            m_elementPrefab = new GameObject("Element", typeof(RectTransform));
            m_elementPrefab.SetActive(false);
            m_elementPrefab.transform.SetParent(transform, false);
            var e = m_elementPrefab.AddComponent<InventoryElement>();
            e.m_button = m_elementPrefab.AddComponent<Button>();
            e.m_icon = Part<Image>("icon", m_elementPrefab.transform);
            e.m_amount = Part<TextMeshProUGUI>("amount", m_elementPrefab.transform);
            e.m_equiped = Part<Image>("equiped", m_elementPrefab.transform);
            e.m_tooltip = m_elementPrefab.AddComponent<UITooltip>();
            Part<TextMeshProUGUI>("binding", m_elementPrefab.transform);
        }
    }

    private static T Part<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGamepad();
        UpdateGui(player, dragItem);
    }

    /// <summary>Builds a cell per grid position when the size changed, then shows each item in its cell.</summary>
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (w != m_width || h != m_height || m_elements.Count != w * h)
        {
            foreach (var old in m_elements) if (old != null) Destroy(old.gameObject);
            m_elements.Clear();
            m_width = w;
            m_height = h;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    GameObject go = Instantiate(m_elementPrefab, m_gridRoot);
                    go.SetActive(true);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    var el = go.GetComponent<InventoryElement>();
                    el.Position = new Vector2i(x, y);
                    var button = el.m_button;
                    if (button != null) button.onClick.AddListener(() => OnLeftClick(button));
                    m_elements.Add(el);
                }
            m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h * m_elementSpace);
        }
        foreach (var el in m_elements)
        {
            if (el.m_icon != null) el.m_icon.enabled = false;
            if (el.m_amount != null) el.m_amount.text = "";
            if (el.m_equiped != null) el.m_equiped.enabled = false;
        }
        foreach (var item in m_inventory.GetAllItems())
        {
            var el = GetElement(item.m_gridPos.x, item.m_gridPos.y);
            if (el == null) continue;
            if (el.m_icon != null)
            {
                el.m_icon.enabled = true;
                el.m_icon.sprite = item.GetIcon();
                el.m_icon.color = item == dragItem ? new Color(0.5f, 0.5f, 0.5f, 1f) : Color.white;
            }
            if (el.m_amount != null) el.m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            if (el.m_equiped != null) el.m_equiped.enabled = player != null && item.m_equipped;
            if (el.m_tooltip != null) CreateItemTooltip(item, el.m_tooltip);
        }
    }

    private InventoryElement GetElement(int x, int y) =>
        x < 0 || y < 0 || x >= m_width || y >= m_height || y * m_width + x >= m_elements.Count ? null : m_elements[y * m_width + x];

    /// <summary>Scrolls back to the top.</summary>
    public void ResetView()
    {
        if (m_scrollbar != null) m_scrollbar.value = 1f;
    }

    /// <summary>Moves the gamepad selection with the d-pad, within the grid.</summary>
    public void UpdateGamepad()
    {
        if (!ZInput.IsGamepadActive()) return;
        int x = m_selected.x, y = m_selected.y;
        if (ZInput.GetButtonDown("JoyDPadLeft")) x--;
        if (ZInput.GetButtonDown("JoyDPadRight")) x++;
        if (ZInput.GetButtonDown("JoyDPadUp")) y--;
        if (ZInput.GetButtonDown("JoyDPadDown")) y++;
        m_selected = new Vector2i(Mathf.Clamp(x, 0, Mathf.Max(0, m_width - 1)), Mathf.Clamp(y, 0, Mathf.Max(0, m_height - 1)));
    }

    public InventoryElement GetHoveredElement()
    {
        foreach (var el in m_elements)
            if (el != null && el.gameObject.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(el.transform as RectTransform, Input.mousePosition, null)) return el;
        return null;
    }

    public Vector2i GetElementPos(InventoryElement element)
    {
        int i = m_elements.IndexOf(element);
        return i < 0 || m_width <= 0 ? new Vector2i(-1, -1) : new Vector2i(i % m_width, i / m_width);
    }

    public Vector2i GetButtonPos(GameObject go)
    {
        foreach (var el in m_elements)
            if (el != null && el.gameObject == go) return GetElementPos(el);
        return new Vector2i(-1, -1);
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (item == null || tooltip == null) return;
        // This tooltip holds only the item's name, stack size and weight, unlike the game's item
        // tooltip, which also carries the item's description and stats.
        tooltip.Set(item.m_shared.m_name, item.m_stack + "x, " + item.GetWeight() + " kg", m_tooltipAnchor, Vector2.zero);
    }

    /// <summary>A click: Ctrl moves to the other inventory, Shift splits the stack, otherwise the item is picked or dropped.</summary>
    public void OnLeftClick(Component clickHandler)
    {
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        if (pos.x < 0 || m_inventory == null) return;
        Modifier mod = ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true) ? Modifier.Move
            : ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true) ? Modifier.Split : Modifier.Select;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);
    }

    /// <summary>A press marks the cell under the pointer as selected.</summary>
    public void OnLeftDown(Component clickHandler)
    {
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        if (pos.x >= 0) m_selected = pos;
    }

    public void OnRightDown(Component clickHandler)
    {
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        if (pos.x < 0 || m_inventory == null) return;
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }

    /// <summary>Drops amount of the dragged item on cell pos; a different item there swaps places with it.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        var at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && !at.IsSameType(item) && amount >= item.m_stack)
        {
            // Swap: the occupant goes to the dragged item's old cell (in its inventory).
            Vector2i from = item.m_gridPos;
            m_inventory.RemoveItem(at);
            if (!m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y)) { m_inventory.AddItem(at, at.m_gridPos); return false; }
            fromInventory.AddItem(at, from);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}
