/*
 * Adds extra mouse and key handling to the game's inventory screen: double-click gathering,
 * left-drag splitting with an on-slot preview, right-click placing one item per cell,
 * Ctrl+right-click half moves, number keys that send the hovered item to the hotbar, and a drop
 * key. Private InventoryGui and InventoryGrid members are looked up once by reflection and wrapped
 * in typed delegates. LeftDown and RightDown receive grid clicks and return true to skip vanilla
 * handling, and may start a drag mode. Update runs the key handlers, follows the held mouse button
 * and finally calls End, which applies the split and resets the mode. All of this shares static
 * state: _mode, _cells, _first, the last pick and _craftDirty, which defers crafting-panel
 * refreshes until the mode returns to 0.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Meldador.Storage;

namespace Meldador.Convenience
{
    /// <summary>인벤토리 조작 개선 — 더블클릭 모으기 / 드래그 분할(미리보기) / 우클릭 배치 / 핫바·버리기 키</summary>
    internal static class InvClicks
    {
        // ===== 리플렉션 =====
        static readonly FieldInfo F_dragGo        = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
        /// <summary>
        /// Each lookup yields null when the member cannot be found; Ready checks the members the
        /// click features need, so a missing one turns On off instead of failing inside a handler.
        /// </summary>
        static readonly FieldInfo F_dragItem      = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        static readonly FieldInfo F_dragInv       = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        static readonly FieldInfo F_dragAmount    = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
        static readonly FieldInfo F_containerGrid = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
        static readonly FieldInfo F_currentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        static readonly FieldInfo F_onSelected    = AccessTools.Field(typeof(InventoryGrid), "m_onSelected");
        static readonly FieldInfo F_gridInv       = AccessTools.Field(typeof(InventoryGrid), "m_inventory");

        /// <summary>
        /// Callers pass a null item and null inventory with amount 1 when nothing should remain
        /// held, and the real item, inventory and count to set what the hand holds.
        /// </summary>
        static readonly MethodInfo M_setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem",
            new Type[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
        static readonly MethodInfo M_hovered   = AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
        static readonly MethodInfo M_elemPos   = AccessTools.Method(typeof(InventoryGrid), "GetElementPos");
        static readonly MethodInfo M_buttonPos = AccessTools.Method(typeof(InventoryGrid), "GetButtonPos",
            new Type[] { typeof(GameObject) });
        static readonly MethodInfo M_gridDrop  = AccessTools.Method(typeof(InventoryGrid), "DropItem",
            new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(Vector2i) });
        static readonly MethodInfo M_changed   = AccessTools.Method(typeof(Inventory), "Changed");
        static readonly MethodInfo M_updateCraft = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel",
            new Type[] { typeof(bool) });

        /// <summary>
        /// Typed accessors built once from the field infos, so the per-frame paths (Update,
        /// PreviewGrid, PreviewHand) read the drag state without FieldInfo.GetValue.
        /// </summary>
        static readonly Func<InventoryGui, GameObject> G_dragGo = Fast.Getter<InventoryGui, GameObject>(F_dragGo);
        static readonly Func<InventoryGui, ItemDrop.ItemData> G_dragItem = Fast.Getter<InventoryGui, ItemDrop.ItemData>(F_dragItem);
        static readonly Func<InventoryGui, Inventory> G_dragInv = Fast.Getter<InventoryGui, Inventory>(F_dragInv);
        static readonly Func<InventoryGui, int> G_dragAmount = Fast.Getter<InventoryGui, int>(F_dragAmount);
        static readonly Action<InventoryGui, int> S_dragAmount = Fast.Setter<InventoryGui, int>(F_dragAmount);
        static readonly Func<InventoryGui, InventoryGrid> G_containerGrid = Fast.Getter<InventoryGui, InventoryGrid>(F_containerGrid);
        static readonly Func<InventoryGui, Container> G_container = Fast.Getter<InventoryGui, Container>(F_currentContainer);
        static readonly Func<InventoryGrid, Inventory> G_gridInv = Fast.Getter<InventoryGrid, Inventory>(F_gridInv);

        /// <summary>
        /// MakeDelegate yields null if binding fails; Hovered then falls back to MethodInfo.Invoke
        /// on the same methods.
        /// </summary>
        static readonly Func<InventoryGrid, InventoryElement> D_hovered =
            MakeDelegate<Func<InventoryGrid, InventoryElement>>(M_hovered);
        static readonly Func<InventoryGrid, InventoryElement, Vector2i> D_elemPos =
            MakeDelegate<Func<InventoryGrid, InventoryElement, Vector2i>>(M_elemPos);

        /// <summary>
        /// M_changed and M_updateCraft are not part of this check; their call sites test them for
        /// null and swallow errors instead.
        /// </summary>
        static bool Ready =>
            F_dragGo != null && F_dragItem != null && F_dragInv != null && F_dragAmount != null &&
            M_setupDrag != null && M_hovered != null && M_elemPos != null &&
            F_onSelected != null && M_buttonPos != null && M_gridDrop != null;
        /// <summary>
        /// Every public entry point checks this first, so turning the config entry off or lacking a
        /// reflected member falls back to vanilla behaviour.
        /// </summary>
        public static bool On => PlayerModule.InvOn != null && PlayerModule.InvOn.Value && Ready;

        /// <summary>미리보기는 왼쪽 드래그로 두 칸 이상을 모았을 때만</summary>
        public static bool Previewing => _mode == 1 && _cells.Count >= 2;

        // ===== 상태 =====
        /// <summary>0 = 없음, 1 = 왼쪽 드래그 분할, 2 = 오른쪽 드래그(칸마다 1개)</summary>
        static int _mode;
        /// <summary>
        /// Cell where the current left drag started; End compares the collected cells against it
        /// and hands it to the vanilla callback.
        /// </summary>
        static Cell _first;
        /// <summary>
        /// Item that was in the start cell when the left drag began, passed unchanged to the
        /// vanilla callback in End.
        /// </summary>
        static ItemDrop.ItemData _firstItem;
        /// <summary>
        /// Last cell clicked with an empty hand; LeftDown treats a second click there within
        /// DoubleClick seconds as a double click.
        /// </summary>
        static InventoryGrid _pickGrid;
        static Vector2i _pickPos;

        /// <summary>
        /// Two cells are the same only when both the grid reference and both coordinates match, as
        /// tested in Has and End.
        /// </summary>
        struct Cell
        {
            public InventoryGrid Grid;
            public Vector2i Pos;
        }

        // ===== ① 더블클릭 = 같은 아이템 모으기 =====
        const float DoubleClick = 0.35f;

        /// <summary>
        /// Cells gathered during a drag, in visiting order; in mode 1 they are split targets capped
        /// at the held amount, in mode 2 they have already received one item.
        /// </summary>
        static readonly List<Cell> _cells = new List<Cell>();
        /// <summary>
        /// Starts far in the past so the first click can never count as a double click; LeftDown
        /// resets it the same way after a gather.
        /// </summary>
        static float _pickAt = -10f;
        /// <summary>
        /// Frame of the last number-key swap; BlockHotbarUse compares it with the current frame.
        /// </summary>
        static int _swapFrame = -1;

        // ===== 숫자키 = 핫바 =====
        static readonly string[] HotbarNames = { "", "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4", "Hotbar5", "Hotbar6", "Hotbar7", "Hotbar8" };

        // ==============================================================
        // ② 분할 미리보기 — 버튼마다 숫자 패널을 **따로** 그려서 겹치지 않게 한다
        // ==============================================================
        static readonly FieldInfo F_elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        /// <summary>
        /// F_width and F_elements let PreviewGrid map a cell to its button as elements[y * width +
        /// x].
        /// </summary>
        static readonly FieldInfo F_width    = AccessTools.Field(typeof(InventoryGrid), "m_width");
        static readonly Func<InventoryGrid, System.Collections.IList> G_elements = Fast.Getter<InventoryGrid, System.Collections.IList>(F_elements);
        static readonly Func<InventoryGrid, int> G_width = Fast.Getter<InventoryGrid, int>(F_width);

        /// <summary>칸별로 내가 직접 만든 패널. 키 = 버튼 하나(InventoryElement) — 이름이
        /// 같아도 그리드가 여러 개면 서로 다른 버튼이다.</summary>
        static readonly Dictionary<InventoryElement, Ov> _ovs = new Dictionary<InventoryElement, Ov>();
        /// <summary>
        /// Reused list of keys whose overlay was destroyed; they are removed after the loop because
        /// a Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        static readonly List<InventoryElement> _ovDead = new List<InventoryElement>();
        /// <summary>지금 보이는 내 패널 개수(0이면 인벤토리 쪽 정리를 건너뛴다)</summary>
        static int _ovActive = 0;
        /// <summary>
        /// Grows to twice the cell count whenever a preview needs more entries than it holds.
        /// </summary>
        static int[] _plan = new int[64];   // PreviewGrid 전용(GC 회피)

        /// <summary>한 칸의 미리보기 — 버튼 아래에 내가 만든 오브젝트</summary>
        class Ov
        {
            /// <summary>
            /// Owning grid of the button; HideOvs uses it to hide only one grid's overlays.
            /// </summary>
            public InventoryGrid Grid;
            public InventoryElement El;
            public GameObject    Root;
            public Image         Icon;
            public TMP_Text      Text;
            /// <summary>
            /// LastText and LastSprite cache what was last written, so the TMP text and sprite are
            /// only reassigned when they change.
            /// </summary>
            public string        LastText;
            public Sprite        LastSprite;
            public bool          HidVanilla;     // 이 버튼에서 바닐라 숫자를 숨기는 중인지
            public int           Used;           // 마지막으로 패널이 그려진 프레임
        }

        // ==============================================================
        // ③ 손에 든 색의 숫자(예상 결과를 보여 준다)
        // ==============================================================
        static TMP_Text _handTxt;
        /// <summary>
        /// Drag object for which _handTxt was looked up; when the held object changes the text
        /// component is found again.
        /// </summary>
        static GameObject _handGo;
        /// <summary>
        /// Set when right-click placements changed the inventory; cleared by Update in mode 0 or by
        /// End, each of which then refreshes the crafting panel once.
        /// </summary>
        static bool _craftDirty;

        // ==============================================================
        // 공통 도우미
        // ==============================================================

        public static bool Dragging(InventoryGui g)
        {
            // Both the drag object and the drag item must be set; either alone does not count as
            // holding something.
            return g != null && G_dragGo(g) != null && G_dragItem(g) != null;
        }

        static bool StorageWindowOpen()
        {
            // Any exception from reaching the storage window is treated as a closed window. While
            // it is open, the container grid is left to it: GridOk, DragSourceOk and Gather all
            // skip the container.
            try
            {
                return Meldador.Storage.Plugin.Window != null && Meldador.Storage.Plugin.Window.IsOpen;
            }
            catch { }
            return false;
        }

        /// <summary>플레이어 인벤토리 또는 지금 열린 컨테이너의 그리드인지</summary>
        public static bool GridOk(InventoryGui g, InventoryGrid grid)
        {
            // Cells on other grids, or while the player is missing or teleporting, are never
            // touched by these features.
            if (g == null || grid == null) return false;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsTeleporting()) return false;
            Inventory inv = G_gridInv(grid);
            if (inv == null) return false;
            // The player grid counts only while it shows the local player's own inventory.
            if (grid == g.m_playerGrid) return inv == p.GetInventory();
            // Any other grid must be the container grid, with no storage window open, and must
            // show the currently open container's inventory.
            if (grid != G_containerGrid(g)) return false;
            if (StorageWindowOpen()) return false;
            Container c = G_container(g);
            return c != null && c.GetInventory() == inv;
        }

        /// <summary>손에 든 아이템이 플레이어 인벤토리나 열린 컨테이너에서 왔는지</summary>
        static bool DragSourceOk(InventoryGui g)
        {
            // Same rule as GridOk, applied to the inventory the held item came from.
            Inventory dragInv = G_dragInv(g);
            Player p = Player.m_localPlayer;
            if (dragInv == null || p == null) return false;
            if (dragInv == p.GetInventory()) return true;
            if (StorageWindowOpen()) return false;
            Container c = G_container(g);
            return c != null && c.GetInventory() == dragInv;
        }

        /// <summary>이 칸에 drag 를 몇 개까지 더 놓을 수 있는지</summary>
        static int Room(Inventory inv, Vector2i pos, ItemDrop.ItemData drag, Inventory dragInv)
        {
            // Returns 0 for out-of-range cells, so a negative or stale position can never be
            // chosen as a target.
            if (inv == null || drag == null) return 0;
            if (pos.x < 0 || pos.y < 0 || pos.x >= inv.GetWidth() || pos.y >= inv.GetHeight()) return 0;
            try
            {
                // Rows that Meldador.Equip.Api.IsSlotCell reports as slot cells take nothing; an
                // exception from that call is ignored and the cell is treated as ordinary.
                if (Meldador.Equip.Api.IsSlotCell(inv, pos.y)) return 0;
            }
            catch { }
            ItemDrop.ItemData existing = inv.GetItemAt(pos.x, pos.y);
            // An empty cell can take a full stack, for example 50 for an item whose max stack is
            // 50.
            if (existing == null) return drag.m_shared.m_maxStackSize;
            // The held item's own cell reports no room, so dropping back onto it is not counted as
            // a target.
            if (existing == drag) return 0;
            if (existing.m_shared.m_name != drag.m_shared.m_name) return 0;
            // Quality has to match only for items with more than one quality level; world level
            // has to match always.
            if (drag.m_shared.m_maxQuality > 1 && existing.m_quality != drag.m_quality) return 0;
            if (existing.m_worldLevel != drag.m_worldLevel) return 0;
            // Free space in a matching stack: with max 50 and 30 already there this returns 20.
            return Mathf.Max(0, existing.m_shared.m_maxStackSize - existing.m_stack);
        }

        /// <summary>손에서 n개(≤ 들고 있는 수, ≤ 칸의 여유)를 그 칸에 놓는다. 실제로 놓은 개수를 돌려준다.</summary>
        static int Place(InventoryGui g, InventoryGrid grid, Vector2i pos, int n)
        {
            ItemDrop.ItemData drag = G_dragItem(g);
            Inventory dragInv = G_dragInv(g);
            if (drag == null || dragInv == null || n <= 0) return 0;
            // The held amount can be smaller than the item's stack, as after a half pickup, so the
            // lower of the two is what can be placed.
            int holding = Mathf.Min(G_dragAmount(g), drag.m_stack);
            // Example: holding 10, asking for 4, room 2 gives n = 2.
            n = Mathf.Min(n, holding, Room(G_gridInv(grid), pos, drag, dragInv));
            if (n <= 0) return 0;
            int before = drag.m_stack;
            // For a whole-stack move the count is taken as n; otherwise it is measured as the drop
            // in drag.m_stack, so 10 before and 7 after gives 3.
            bool whole = n >= drag.m_stack;
            // The grid's own DropItem does the move; a false result means nothing was placed and
            // the hand is left unchanged.
            if (!(bool)M_gridDrop.Invoke(grid, new object[] { dragInv, drag, n, pos })) return 0;
            int moved = whole ? n : before - drag.m_stack;
            if (moved <= 0) return 0;
            int rest = holding - moved;
            // The hand is cleared when nothing is left to hold, the item is no longer in its
            // inventory, or its stack is empty; otherwise the held amount shrinks to what remains,
            // capped by the stack.
            if (rest <= 0 || !dragInv.ContainsItem(drag) || drag.m_stack <= 0)
                M_setupDrag.Invoke(g, new object[] { null, null, 1 });
            else
                S_dragAmount(g, Mathf.Min(rest, drag.m_stack));
            return moved;
        }

        /// <summary>
        /// Refreshes the crafting panel with argument false; a missing method or an exception is
        /// ignored.
        /// </summary>
        static void AfterChange(InventoryGui g)
        {
            try
            {
                if (M_updateCraft != null) M_updateCraft.Invoke(g, new object[] { false });
            }
            catch { }
        }

        /// <summary>
        /// Returns null for a null method or a signature that does not bind, so callers must keep a
        /// reflective fallback.
        /// </summary>
        static T MakeDelegate<T>(MethodInfo m) where T : class
        {
            try
            {
                return m != null ? Delegate.CreateDelegate(typeof(T), m) as T : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// pos is (-1,-1) unless a hovered button with a non-negative cell is found; inactive grids
        /// report nothing.
        /// </summary>
        static bool Hovered(InventoryGrid grid, out Vector2i pos)
        {
            pos = new Vector2i(-1, -1);
            if (grid == null || !grid.isActiveAndEnabled) return false;
            object el = D_hovered != null ? D_hovered(grid) : M_hovered.Invoke(grid, null);
            if (el == null) return false;
            pos = D_elemPos != null
                ? D_elemPos(grid, (InventoryElement)el)
                : (Vector2i)M_elemPos.Invoke(grid, new object[] { el });
            return pos.x >= 0 && pos.y >= 0;
        }

        /// <summary>
        /// Tests the mouse against the grid root rectangle with no camera, which is the form Unity
        /// uses for screen-space overlay canvases; it does not need a hovered button.
        /// </summary>
        static bool OverGrid(InventoryGrid grid)
        {
            if (grid == null || !grid.isActiveAndEnabled || grid.m_gridRoot == null) return false;
            return RectTransformUtility.RectangleContainsScreenPoint(grid.m_gridRoot, Input.mousePosition, null);
        }

        /// <summary>
        /// Checks the player grid first, then the container grid; on failure grid is null and pos
        /// is whatever the last Hovered call left.
        /// </summary>
        static bool HoveredAny(InventoryGui g, out InventoryGrid grid, out Vector2i pos)
        {
            grid = g.m_playerGrid;
            if (Hovered(grid, out pos) && GridOk(g, grid)) return true;
            grid = G_containerGrid(g);
            if (Hovered(grid, out pos) && GridOk(g, grid)) return true;
            grid = null;
            return false;
        }

        /// <summary>
        /// Maps a button object to its cell through the grid's GetButtonPos.
        /// </summary>
        public static Vector2i ButtonPos(InventoryGrid grid, GameObject go)
        {
            return (Vector2i)M_buttonPos.Invoke(grid, new object[] { go });
        }

        static bool Equipped(ItemDrop.ItemData it)
        {
            Player p = Player.m_localPlayer;
            return p != null && it != null && p.IsItemEquiped(it);
        }

        /// <summary>
        /// Shift and Ctrl read through ZInput, while Alt reads Unity's Input directly.
        /// </summary>
        static bool Shift()
        {
            return ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);
        }

        static bool Ctrl()
        {
            return ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true);
        }

        static bool Alt()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }

        /// <summary>
        /// Linear scan, kept simple because a drag collects at most as many cells as items are
        /// held.
        /// </summary>
        static bool Has(InventoryGrid grid, Vector2i pos)
        {
            for (int i = 0; i < _cells.Count; i++)
            {
                if (_cells[i].Grid == grid && _cells[i].Pos.x == pos.x && _cells[i].Pos.y == pos.y)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Skipped with a gamepad active or the inventory hidden.
        /// </summary>
        static void HotbarKeys(InventoryGui g)
        {
            if (!On || ZInput.IsGamepadActive() || !InventoryGui.IsVisible())
            {
                return;
            }
            // Only the first pressed key of 1 to 8 is handled, so at most one swap happens per
            // frame.
            for (int i = 1; i <= 8; i++)
            {
                if (!ZInput.GetButtonDown(HotbarNames[i]))
                {
                    continue;
                }
                // Recorded before the swap, so BlockHotbarUse also suppresses item use in this
                // frame when the swap does nothing.
                _swapFrame = Time.frameCount;
                HotbarSwap(i);
                return;
            }
        }

        // ==============================================================
        // ⑤ 슬롯에서 버리기 키를 누르면 그 슬롯의 아이템을 버린다(Ctrl = 전부, Shift = 절반).
        // ==============================================================
        static void DropKeys(InventoryGui g)
        {
            // Both the feature switch and a visible inventory are required, as for the number
            // keys.
            if (!On || g == null || !InventoryGui.IsVisible()) return;
            KeyCode kc = PlayerModule.InvDropKey.Value;
            if (kc == KeyCode.None || !ZInput.GetKeyDown(kc, false)) return;   // GetKeyDown — 누르고 있어도 한 번만
            // Not while an item is held or a drag mode is active, so the key never drops the item
            // under a split in progress.
            if (Dragging(g) || _mode != 0) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            InventoryGrid grid; Vector2i pos;
            if (!HoveredAny(g, out grid, out pos)) return;   // 인벤토리/컨테이너 그리드 위
            Inventory inv = G_gridInv(grid);
            ItemDrop.ItemData it = inv?.GetItemAt(pos.x, pos.y);
            if (it == null || it.m_stack <= 0) return;
            // For a stack of 7: Ctrl drops 7, Shift drops 4 (half rounded up), no modifier drops
            // 1.
            int n = Ctrl() ? it.m_stack : (Shift() ? Mathf.Max(1, (it.m_stack + 1) / 2) : 1);
            if (p.DropItem(inv, it, n)) AfterChange(g);
        }

        /// <summary>컨테이너가 열려 있지 않으면 mod 2 선택을 막는다.</summary>
        public static bool BlockCtrlDrop(InventoryGui g, int mod)
        {
            // True only for modifier value 2 while no container is open, and only while the
            // feature is on.
            return mod == 2 && g != null && On && G_container(g) == null;
        }

        /// <summary>같은 프레임의 '아이템 사용'을 막는다(핫바 교체와 함께 쓸 때)</summary>
        public static bool BlockHotbarUse()
        {
            // Only true during the same frame as the last number-key swap.
            return Time.frameCount == _swapFrame;
        }

        /// <summary>
        /// 인벤토리의 올려놓은 칸의 아이템을 핫바(index: 1~8)로 보낸다. 컨테이너에서 올 때 장비 아이템은 건너뛴다.
        /// </summary>
        public static bool HotbarSwap(int index)
        {
            // Gamepad input and an item already in hand both leave the keys to vanilla.
            if (!On || ZInput.IsGamepadActive()) return false;
            InventoryGui g = InventoryGui.instance;
            Player p = Player.m_localPlayer;
            if (g == null || p == null || !InventoryGui.IsVisible() || Dragging(g)) return false;

            InventoryGrid grid; Vector2i pos;
            if (!HoveredAny(g, out grid, out pos)) return false;
            Inventory src = G_gridInv(grid);
            ItemDrop.ItemData it = src?.GetItemAt(pos.x, pos.y);
            if (it == null) return false;
            Inventory player = p.GetInventory();
            // Index 1 maps to column 0 of row 0, index 8 to column 7.
            Vector2i target = new Vector2i(index - 1, 0); // 핫바 칸 0~7
            if (target.x < 0 || target.x >= player.GetWidth()) return false;
            // Returning true still consumes the key even though nothing moves.
            if (src == player && pos.x == target.x && pos.y == target.y) return true; // 이미 핫바 칸
            ItemDrop.ItemData other = player.GetItemAt(target.x, target.y);
            // When the item comes from a container and either it or the item already in the hotbar
            // cell is equipped, the key is consumed and nothing moves.
            if (src != player && (Equipped(it) || Equipped(other))) return true;       // 장비 아이템은 옮기지 않음
            // Two same-named stackable items inside the player inventory are exchanged by grid
            // position instead of going through DropItem.
            if (other != null && src == player && other.m_shared.m_name == it.m_shared.m_name &&
                it.m_shared.m_maxStackSize > 1)
            {
                // 인벤토리 안의 같은 이름 스택 아이템은 칸을 맞바꾼다.
                Vector2i tmp = it.m_gridPos; it.m_gridPos = other.m_gridPos; other.m_gridPos = tmp;
                // Changed is called with (true, false) when it takes two parameters and with none
                // otherwise; any failure is ignored.
                try { if (M_changed != null) M_changed.Invoke(player, M_changed.GetParameters().Length == 2
                        ? new object[] { true, false } : new object[0]); } catch { }
                AfterChange(g);
                return true;
            }
            // 그 밖에는 InventoryGrid.DropItem(Vector2i 오버로드)에 맡긴다
            if (!(bool)M_gridDrop.Invoke(g.m_playerGrid, new object[] { src, it, it.m_stack, target }))
                return true;                                 // 자리 없음 — 그래도 키는 소비
            // Reached only when DropItem reported success.
            AfterChange(g);
            return true;
        }

        /// <summary>Ctrl+우클릭 — 칸의 절반을 컨테이너에 옮기기</summary>
        static bool MoveHalf(InventoryGui g, InventoryGrid grid, Vector2i pos)
        {
            // Needs an open container; without one this does nothing and RightDown still consumes
            // the click.
            Player p = Player.m_localPlayer;
            Container c = G_container(g);
            if (p == null || c == null) return false;

            Inventory from = G_gridInv(grid);
                // Direction follows the clicked grid: from the player grid into the container,
                // from the container grid into the player inventory.
                Inventory to = (grid == g.m_playerGrid) ? c.GetInventory() : p.GetInventory();
            if (from == null || to == null || from == to) return false;
            ItemDrop.ItemData it = from.GetItemAt(pos.x, pos.y);
            // Empty cells, equipped items and quest items return true so the click is still
            // consumed without a transfer.
            if (it == null) return true;
            if (Equipped(it) || it.m_shared.m_questItem) return true;
            // Half rounds up: a stack of 5 moves 3 and leaves 2.
            int half = Mathf.Max(1, (it.m_stack + 1) / 2);
            // A clone holding half is tested and added first; the source loses half only after the
            // add succeeds, so a failed add leaves both inventories unchanged.
            ItemDrop.ItemData probe = it.Clone(); probe.m_stack = half;
            if (!to.CanAddItem(probe, half))
            {
                p.Message(MessageHud.MessageType.Center, "$inventory_full"); // 대상이 꽉 찼으면 이체하지 않음
                return true;
            }
            if (!to.AddItem(probe)) return true;
            from.RemoveItem(it, half);
            // The move effect is spawned at the inventory window's position; errors from it are
            // ignored.
            try { if (g.m_moveItemEffects != null) g.m_moveItemEffects.Create(g.transform.position, Quaternion.identity); }
            catch { }
            AfterChange(g);
            return true;
        }

        // ==============================================================
        // ① 클릭
        // ==============================================================

        /// <summary>
        /// 왼쪽 클릭. 빈손이면 집은 칸을 기억하고(더블클릭 판정), 같은 칸을 곧바로 다시 누르면 모은다.
        /// 스택을 든 채 누르면 왼쪽 드래그 분할(_mode = 1)을 시작한다. true = 바닐라 처리 생략.
        /// </summary>
        public static bool LeftDown(InventoryGrid grid, Vector2i pos)
        {
            if (!On) return false;
            InventoryGui g = InventoryGui.instance;
            // Any of Alt, Shift or Ctrl leaves the click entirely to vanilla.
            if (g == null || Alt() || Shift() || Ctrl()) return false;
            // With an empty hand only the cell and time are remembered and vanilla still picks the
            // item up, which makes the next click on the same cell a double click.
            if (!Dragging(g))
            {
                if (GridOk(g, grid))
                {
                    _pickGrid = grid;
                    _pickPos = pos;
                    _pickAt = Time.unscaledTime;
                }
                return false;
            }
            // The second click lands on the cell picked a moment ago, now with an item in hand,
            // within 0.35 seconds.
            if (grid == _pickGrid && pos.x == _pickPos.x && pos.y == _pickPos.y &&
                Time.unscaledTime - _pickAt <= DoubleClick && GridOk(g, grid) && DragSourceOk(g))
            {
                // Reset so a third quick click does not gather again.
                _pickAt = -10f;
                // If Gather declines (non-stackable or equipped item), the click falls through to
                // the split start below.
                if (Gather(g)) return true;
            }
            // Checked again because Gather may have run; a held item from a valid source is needed
            // to start a split.
            if (!Dragging(g) || !GridOk(g, grid) || !DragSourceOk(g) || Shift() || Ctrl() || Alt()) return false;
            ItemDrop.ItemData drag = G_dragItem(g);
            // A split needs a stackable item, more than one held, and an item that is not
            // equipped.
            if (drag.m_shared.m_maxStackSize <= 1 || G_dragAmount(g) <= 1 || Equipped(drag)) return false;
            _mode = 1;
            _cells.Clear();
            _first = new Cell { Grid = grid, Pos = pos };
            Inventory inv = G_gridInv(grid);
            _firstItem = inv?.GetItemAt(pos.x, pos.y);
            // The start cell joins the targets only if it has room, so pressing on a full matching
            // stack does not make it a split target.
            if (Room(inv, pos, drag, G_dragInv(g)) > 0) _cells.Add(_first);
            // True withholds the vanilla drop; End later decides between a split, a single
            // placement and the vanilla action.
            return true;
        }

        /// <summary>더블클릭 — 손의 아이템과 같은 것을 인벤토리(와 열린 컨테이너)에서 작은 스택부터 모은다</summary>
        static bool Gather(InventoryGui g)
        {
            // Collects into the held item itself by raising drag.m_stack.
            ItemDrop.ItemData drag = G_dragItem(g);
            Inventory dragInv = G_dragInv(g);
            if (drag == null || dragInv == null || drag.m_shared.m_maxStackSize <= 1 || Equipped(drag)) return false;
            int max = drag.m_shared.m_maxStackSize;
            // Already full: the double click is consumed with nothing to gather.
            if (drag.m_stack >= max) return true;

            // Sources are the player inventory and the open container, the latter skipped while
            // the storage window is open or when it is the same inventory.
            List<Inventory> sources = new List<Inventory>();
            Player p = Player.m_localPlayer;
            if (p != null) sources.Add(p.GetInventory());
            Container c = G_container(g);
            bool storageOpen = StorageWindowOpen();
            if (c != null && !storageOpen && c.GetInventory() != null && !sources.Contains(c.GetInventory()))
                sources.Add(c.GetInventory());

            bool changed = false;
            foreach (Inventory inv in sources)
            {
                // Iterates a copy, so removals from the inventory do not disturb the loop.
                List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inv.GetAllItems());
                // Smallest stacks go first: max 50, holding 20, stacks of 5, 12 and 40 give 5,
                // then 12, then 13 from the 40, ending at 50.
                items.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
                foreach (ItemDrop.ItemData it in items)
                {
                    if (drag.m_stack >= max) break;
                    if (it == drag || it.m_shared.m_name != drag.m_shared.m_name) continue;
                    if (drag.m_shared.m_maxQuality > 1 && it.m_quality != drag.m_quality) continue;
                    if (it.m_worldLevel != drag.m_worldLevel || Equipped(it)) continue;
                    int take = Mathf.Min(it.m_stack, max - drag.m_stack);
                    // The held stack only grows when RemoveItem reports success.
                    if (take > 0 && inv.RemoveItem(it, take))
                    {
                        drag.m_stack += take;
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                // Marks the held item's inventory as changed, with the same signature handling as
                // in HotbarSwap.
                try { if (M_changed != null) M_changed.Invoke(dragInv, M_changed.GetParameters().Length == 2
                        ? new object[] { true, false } : new object[0]); } catch { }
                // Resets the hand to the new full stack, so the held amount matches drag.m_stack.
                M_setupDrag.Invoke(g, new object[] { drag, dragInv, drag.m_stack });
                AfterChange(g);
            }
            // True even when nothing matched, so the double click never becomes a vanilla drop.
            return true;
        }

        /// <summary>
        /// 오른쪽 클릭. Ctrl = 절반을 컨테이너로, 든 채 누르면 1개(Shift = 절반) 놓기 — 그 뒤 누른 채
        /// 움직이면 칸마다 1개씩(_mode = 2), 빈손 Shift = 칸의 절반 집기. true = 바닐라 처리 생략.
        /// </summary>
        public static bool RightDown(InventoryGrid grid, Vector2i pos)
        {
            if (!On) return false;
            InventoryGui g = InventoryGui.instance;
            if (g == null || Alt()) return false;
            // Ctrl+right-click with an empty hand always returns true: the storage window gets it
            // first, otherwise MoveHalf runs on a valid grid.
            if (Ctrl() && !Dragging(g))
            {
                try
                {
                    Meldador.Storage.StorageWindow w = Meldador.Storage.Plugin.Window;
                    if (w != null && w.IsOpen && w.CtrlRightHalf(g, grid, pos)) return true;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Ctrl+우클릭(통합 창): " + ex.Message);
                }
                if (GridOk(g, grid)) MoveHalf(g, grid, pos);
                return true;
            }
            // Clicks on other grids stay with vanilla.
            if (!GridOk(g, grid)) return false;
            if (Dragging(g))
            {
                // An item from an invalid source, or an equipped one, is left to vanilla.
                if (!DragSourceOk(g) || Equipped(G_dragItem(g))) return false;
                try
                {
                    // Slot rows reported by the Equip API are left to vanilla; an exception there
                    // is ignored.
                    if (Meldador.Equip.Api.IsSlotCell(G_gridInv(grid), pos.y)) return false;
                }
                catch { }
                // Shift places half of what is held, rounded up, in one go with no drag mode;
                // holding 9 places 5.
                if (Shift())
                {
                    int half = Mathf.Max(1, (G_dragAmount(g) + 1) / 2);
                    if (Place(g, grid, pos, half) > 0) _craftDirty = true;
                    _mode = 0;
                    _cells.Clear();
                    return true;
                }
                // Without Shift, one item is placed; the crafting refresh is deferred through
                // _craftDirty.
                if (Place(g, grid, pos, 1) > 0) _craftDirty = true;
                // Right-drag mode starts only if something is still held after this placement.
                _mode = Dragging(g) ? 2 : 0;
                _cells.Clear();
                // The pressed cell is recorded so Update does not place a second item on it while
                // the button is held.
                _cells.Add(new Cell { Grid = grid, Pos = pos });
                return true;
            }
            // Shift with an empty hand picks up half the cell, rounded up: a stack of 9 puts 5 in
            // hand.
            if (Shift())
            {
                Inventory inv = G_gridInv(grid);
                ItemDrop.ItemData it = inv?.GetItemAt(pos.x, pos.y);
                if (it == null || Equipped(it)) return false;
                int half = Mathf.Max(1, (it.m_stack + 1) / 2);
                M_setupDrag.Invoke(g, new object[] { it, inv, half });
                return true;
            }
            // A plain right-click with an empty hand stays with vanilla.
            return false;
        }

        /// <summary>
        /// 우클릭 판정 — 오른쪽 드래그(_mode==2) 중이거나 마우스가 인벤토리/컨테이너 그리드 위에
        /// 있으면 눌린 우클릭을 바닐라에 넘기지 않는다.
        /// </summary>
        public static bool RightCancel(int button)
        {
            // Returns the button state vanilla should see.
            bool down = ZInput.GetMouseButton(button);
            // Other buttons, a released button, or the feature switched off pass through
            // unchanged.
            if (!down || button != 1 || !On) return down;
            // During a right drag, and over either grid, the press is reported as not held so
            // vanilla does not react to it.
            if (_mode == 2) return false;
            try
            {
                InventoryGui g = InventoryGui.instance;
                if (g != null && (OverGrid(g.m_playerGrid) || OverGrid(G_containerGrid(g))))
                    return false;
            }
            catch { }
            // 그 밖에는 바닐라 판정 그대로
            return down;
        }

        // ==============================================================
        // ④ 드래그로 칸을 채우기
        // ==============================================================

        public static void Update(InventoryGui g)
        {
            // Each key handler has its own try, so an exception in one does not stop the other or
            // the drag tracking.
            try { HotbarKeys(g); } catch (Exception ex) { Plugin.Log.LogWarning("인벤토리 조작(숫자키): " + ex.Message); }
            try { DropKeys(g); } catch (Exception ex) { Plugin.Log.LogWarning("인벤토리 조작(버리기 키): " + ex.Message); }
            // With no drag active, a deferred crafting refresh is flushed.
            if (_mode == 0)
            {
                // 보류 중인 제작 갱신(우클릭은 칸마다 바로 갱신하지 않는다)
                if (_craftDirty)
                {
                    _craftDirty = false;
                    AfterChange(g);
                }
                return;
            }
            try
            {
                // The drag ends without applying when the feature is off, the inventory is hidden,
                // or the hand has been emptied.
                if (!On || g == null || !InventoryGui.IsVisible() || !Dragging(g))
                {
                    End(g, false);
                    return;
                }
                // Mode 1 follows the left button, mode 2 the right.
                bool held = _mode == 1 ? Input.GetMouseButton(0) : Input.GetMouseButton(1);
                InventoryGrid grid; Vector2i pos;
                // Only a cell not visited before in this drag is considered.
                if (HoveredAny(g, out grid, out pos) && !Has(grid, pos))
                {
                    // In mode 2, each newly entered cell receives one item while the right button
                    // is held.
                    if (_mode == 2)
                    {
                        // 우클릭 드래그: 칸마다 1개씩 놓고, 제작 갱신은 드래그가 끝날 때로 미룬다.
                        if (held && Place(g, grid, pos, 1) > 0) { _cells.Add(new Cell { Grid = grid, Pos = pos }); _craftDirty = true; }
                    }
                    else if (held && Room(G_gridInv(grid), pos, G_dragItem(g), G_dragInv(g)) > 0)
                    {
                        // In mode 1 the number of cells is capped at the held amount, so every
                        // target can get at least one item.
                        if (_cells.Count < G_dragAmount(g)) _cells.Add(new Cell { Grid = grid, Pos = pos });
                    }
                }
                // Releasing the button applies the drag.
                if (!held) End(g, true);
            }
            catch (Exception ex)
            {
                // On an exception the drag is dropped without applying; _craftDirty stays set and
                // is flushed by the next Update in mode 0.
                Plugin.Log.LogWarning("인벤토리 조작: " + ex.Message);
                _mode = 0;
                _cells.Clear();
            }
        }

        /// <summary>예상 배분(새 리스트를 만들지 않는다 — GC 회피)</summary>
        static int PlanSplit(InventoryGui g, int[] add)
        {
            // Uses the same per-cell share as End, so the preview matches what is placed.
            int amount = G_dragAmount(g);
            // Share is the held amount divided by the cell count, at least 1.
            int per = Mathf.Max(1, amount / _cells.Count);
            ItemDrop.ItemData drag = G_dragItem(g);
            Inventory dragInv = G_dragInv(g);
            int left = amount;
            for (int i = 0; i < _cells.Count; i++)
            {
                // Each cell gets the share, limited by what is left and by its room: 10 held over
                // cells with room 50, 2 and 50 gives 3, 2 and 3, leaving 2.
                int n = Mathf.Min(per, left, Room(G_gridInv(_cells[i].Grid), _cells[i].Pos, drag, dragInv));
                add[i] = Mathf.Max(0, n);
                left -= add[i];
            }
            // What stays in hand after the split; PreviewHand shows it.
            return left;
        }

        static Ov GetOv(InventoryGrid grid, InventoryElement el)
        {
            Ov o;
            // A cached overlay is reused unless its root was destroyed.
            if (_ovs.TryGetValue(el, out o) && o.Root != null)
                return o;
            // Buttons without an icon or amount text get no overlay.
            if (el.m_icon == null || el.m_amount == null)
                return null;
            // 바닐라 아이콘/숫자를 복제해 같은 자리에 따로 그린다 — 슬롯 자체는 건드리지 않는다.
            GameObject root = new GameObject("hk_split_preview", typeof(RectTransform));
            // Parented to the button and stretched to fill it, so the overlay moves with the slot.
            root.transform.SetParent(el.transform, false);
            RectTransform rt = (RectTransform)root.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            // Instantiate with worldPositionStays true keeps the clones at the originals' screen
            // positions inside the new root.
            GameObject iconRaw = UnityEngine.Object.Instantiate(el.m_icon.gameObject, root.transform, true);
            GameObject amountRaw = UnityEngine.Object.Instantiate(el.m_amount.gameObject, root.transform, true);
            iconRaw.name = "icon";
            amountRaw.name = "amount";
            o = new Ov
            {
                Grid = grid,
                El = el,
                Root = root,
                Icon = iconRaw.GetComponent<Image>(),
                Text = amountRaw.GetComponent<TMP_Text>()
            };
            // Raycasts are disabled so clicks still reach the slot button under the overlay.
            if (o.Icon != null) { o.Icon.raycastTarget = false; o.Icon.enabled = true; }
            if (o.Text != null) { o.Text.raycastTarget = false; o.Text.enabled = true; }
            if (!amountRaw.activeSelf) amountRaw.SetActive(true);
            if (!iconRaw.activeSelf)   iconRaw.SetActive(true);
            // Starts hidden; PreviewGrid activates it when there is something to show.
            root.SetActive(false);   // 그려야 할 때만 켠다
            // Replaces any entry whose root was destroyed.
            _ovs[el] = o;
            return o;
        }

        static void HideOv(Ov o)
        {
            // Restoring alpha 1 undoes the vanilla-number hiding from PreviewGrid.
            if (o.Root != null && o.Root.activeSelf) o.Root.SetActive(false);
            if (o.HidVanilla && o.El != null && o.El.m_amount != null)
                o.El.m_amount.canvasRenderer.SetAlpha(1f);   // 숨겨 둔 바닐라 숫자를 다시 보이게
            o.HidVanilla = false;
        }

        /// <summary>보이는 패널을 숨긴다 — keepFrame(이번 프레임에 다시 그린 것)은 남긴다</summary>
        static void HideOvs(InventoryGrid grid, int keepFrame)
        {
            // Skipped when no overlay is active.
            if (_ovActive == 0)
            {
                return;
            }
            int n = 0;
            _ovDead.Clear();
            foreach (var kv in _ovs)
            {
                Ov o = kv.Value;
                // Destroyed overlays are collected and removed after the loop.
                if (o.Root == null || kv.Key == null) { _ovDead.Add(kv.Key); continue; }
                // A null grid means every grid; otherwise only overlays of the given grid are
                // hidden.
                if (grid == null || o.Grid == grid)
                {
                    // Overlays drawn in keepFrame survive; passing -1 hides them all, since frame
                    // counts are never negative.
                    if (o.Used != keepFrame) HideOv(o);
                }
                // The count runs over every grid, so _ovActive stays a total across grids.
                if (o.Root.activeSelf) n++;
            }
            foreach (InventoryElement k in _ovDead) _ovs.Remove(k);
            _ovActive = n;
        }

        /// <summary>
        /// 칸마다 떨어지는 수량을 계산해 그 칸의 패널에 그린다. C# 이벤트 체인(=GC) 없이
        /// 그리드의 버튼 목록(elements)을 직접 훑는다.
        /// </summary>
        public static void PreviewGrid(InventoryGrid grid)
        {
            if (grid == null) return;
            InventoryGui g = InventoryGui.instance;
            // When no preview applies, this grid's overlays are hidden and its vanilla numbers
            // restored.
            if (!Previewing || G_elements == null || G_width == null || g == null || !Dragging(g)) { HideOvs(grid, -1); return; }
            if (_plan.Length < _cells.Count) _plan = new int[_cells.Count * 2];
            // Fills _plan in the same order as _cells, so _plan[i] belongs to _cells[i].
            PlanSplit(g, _plan);
            ItemDrop.ItemData drag = G_dragItem(g);
            System.Collections.IList elements = G_elements(grid);
            int width = G_width(grid);
            Inventory inv = G_gridInv(grid);
            Sprite dragIcon = drag.GetIcon();
            int fr = Time.frameCount;
            for (int i = 0; i < _cells.Count; i++)
            {
                // Only cells of this grid with a positive share are drawn.
                if (_cells[i].Grid != grid || _plan[i] <= 0) continue;
                // Row-major index: width 8 and cell (3,2) give 19.
                int idx = _cells[i].Pos.y * width + _cells[i].Pos.x;
                if (elements == null || idx < 0 || idx >= elements.Count) continue;
                InventoryElement el = elements[idx] as InventoryElement;
                if (el == null) continue;

                Ov o = GetOv(grid, el);
                if (o == null) continue;
                // Marks the overlay as drawn this frame, so the HideOvs call at the end keeps it.
                o.Used = fr;
                ItemDrop.ItemData existing = inv?.GetItemAt(_cells[i].Pos.x, _cells[i].Pos.y);
                // Existing 30 plus a share of 5 with max 50 shows "35/50".
                int total = (existing != null ? existing.m_stack : 0) + _plan[i];
                string s = total + "/" + drag.m_shared.m_maxStackSize;

                // A newly shown overlay is moved to the last sibling so it draws above the slot's
                // own children.
                if (!o.Root.activeSelf)
                {
                    o.Root.SetActive(true);
                    o.Root.transform.SetAsLastSibling();
                    _ovActive++;
                }
                // The dragged icon is shown only on empty cells; occupied cells already display
                // their own item.
                Sprite spr = existing != null ? null : dragIcon;
                if (o.Icon != null && o.LastSprite != spr)
                {
                    o.LastSprite = spr;
                    o.Icon.sprite = spr;
                    o.Icon.enabled = spr != null;
                }
                bool occupied = existing != null;
                // On occupied cells the vanilla count is hidden by alpha 0 so only the overlay's
                // total shows; HideOv restores it.
                if (occupied != o.HidVanilla && el.m_amount != null)
                {
                    el.m_amount.canvasRenderer.SetAlpha(occupied ? 0f : 1f);
                    o.HidVanilla = occupied;
                }
                if (o.Text != null && o.LastText != s) { o.LastText = s; o.Text.text = s; }
            }
            // Hides this grid's overlays that were not refreshed this frame, such as cells whose
            // share dropped to 0.
            HideOvs(grid, fr);
        }

        /// <summary>손에 든 숫자에 예상 결과(남는 개수)를 쓴다</summary>
        public static void PreviewHand(InventoryGui g)
        {
            // Runs only while a left-drag preview with at least two cells is active.
            if (!Previewing || g == null || !Dragging(g)) return;

            if (_plan.Length < _cells.Count) _plan = new int[_cells.Count * 2];
            int left = PlanSplit(g, _plan);
            GameObject dragGo = G_dragGo(g);
            if (dragGo != _handGo || _handTxt == null)
            {
                _handGo = dragGo;
                // The held object's count is read from its child named "amount".
                Transform amount = dragGo.transform.Find("amount");
                _handTxt = amount != null ? amount.GetComponent<TMP_Text>() : null;
            }
            if (_handTxt != null)
            {
                // The remaining count is shown, with negatives as 0.
                string s = left <= 0 ? "0" : left.ToString();
                if (_handTxt.text != s) _handTxt.text = s;
            }
        }

        static void End(InventoryGui g, bool apply)
        {
            // The mode is cleared before anything is applied, so calls made from here see no
            // active drag.
            int mode = _mode;
            _mode = 0;
            // A deferred crafting refresh is flushed whichever way the drag ends.
            if (_craftDirty)
            {
                _craftDirty = false;
                if (g != null) AfterChange(g);
            }
            // A cancelled drag, or a right drag whose placements already happened, only clears the
            // cells.
            if (!apply || mode != 1 || g == null) { _cells.Clear(); return; }
            // A single target other than the start cell receives everything held.
            if (_cells.Count == 1 && (_cells[0].Grid != _first.Grid || _cells[0].Pos.x != _first.Pos.x || _cells[0].Pos.y != _first.Pos.y))
            {
                // 다른 한 칸으로 이동 → 드래그 전부를 그 칸에 배치
                Cell last = _cells[0]; _cells.Clear();
                if (Place(g, last.Grid, last.Pos, G_dragAmount(g)) > 0) AfterChange(g);
                return;
            }
            // Ending on the start cell only, or with no target, runs the grid's stored vanilla
            // selection callback as a plain Select on the start cell with the item it held then.
            if (_cells.Count <= 1)
            {
                // 출발 칸에서 끝난 경우 — 바닐라의 최초 대상(바인딩된 delegate)으로 동작
                _cells.Clear();
                var cb = F_onSelected.GetValue(_first.Grid) as Action<InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier>;
                if (cb != null && Dragging(g)) cb(_first.Grid, _firstItem, _first.Pos, InventoryGrid.Modifier.Select);
                return;
            }

            // 모은 칸마다 같은 수로 나눠 놓는다
            int amount = G_dragAmount(g);
            // Same share as PlanSplit: 10 over 3 cells places 3 each and 1 stays in hand.
            int per = Mathf.Max(1, amount / _cells.Count);
            bool changed = false;
            // Stops as soon as the hand is empty.
            for (int i = 0; i < _cells.Count && Dragging(g); i++)
                if (Place(g, _cells[i].Grid, _cells[i].Pos, per) > 0) changed = true;
            _cells.Clear();
            // The crafting panel is refreshed once after the whole split, not per cell.
            if (changed) AfterChange(g);
        }
    }
}
