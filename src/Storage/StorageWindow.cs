/*
 * Shows the combined contents of the chests near the player as one scrollable 8-by-6 grid inside
 * the game's container panel, and moves items between those chests and the player on clicks, drags
 * and the bar buttons. Open collects the chests and starts a session; Tick runs queued actions,
 * merges chest contents into sorted entries in Rebuild, and writes the visible window into a
 * private virtual inventory whose clones carry the totals. UpdatePanel, LateTick and OnGUI handle
 * drawing, panel sizing, the slide animation and the search box. Every item move goes through
 * WithChests, which waits until each chest involved is owned locally before running. The same
 * window scans crafting stations in the base, supplies a material pool for crafting from chests,
 * and repairs worn gear, while a session counter bumped by Open and Close discards work queued in
 * an earlier session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Meldador.Convenience;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Meldador.Storage
{
    /// <summary>
    /// A virtual inventory (8 columns, 6 visible rows, scrollable) shown inside the
    /// vanilla container panel, with a button column for refill, deposit all / take back and sort.
    /// Virtual cell = one distinct item key, stack = total across all connected containers.
    /// Taking from a cell drains every chest that holds the item.
    /// </summary>
    public class StorageWindow
    {
        /// <summary>
        /// Grid shape of the virtual inventory. TotalRows and MaxScrollRow derive from it: 100
        /// entries give (100 + 7) / 8 = 13 rows and a maximum scroll of 13 - 6 = 7 rows.
        /// </summary>
        public const int VCols = 8;
        public const int VRows = 6;

        /// <summary>True while the search box is focused.</summary>
        public static bool SearchFocused;
        /// <summary>
        /// Latched by WarnOnce so only the first panel failure is logged; it is static, shared by
        /// every window, and never reset.
        /// </summary>
        private static bool _warnedPanel;

        /// <summary>
        /// Private InventoryGui members reached by reflection. ShowVanilla refuses to open when the
        /// container grid field, the inventory item list field or SetupDragItem could not be found,
        /// since the panel cannot work without them.
        /// </summary>
        internal static readonly FieldInfo F_containerGrid = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
        internal static readonly FieldInfo F_dragGo = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
        internal static readonly FieldInfo F_dragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        internal static readonly FieldInfo F_dragInv = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        internal static readonly FieldInfo F_dragAmount = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
        /// <summary>
        /// SetupDragItem bound by its exact parameter list; it starts a drag from a virtual cell
        /// and, called with a null item, cancels a drag.
        /// </summary>
        internal static readonly MethodInfo M_setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem",
            new Type[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
        private static readonly FieldInfo F_firstContainerUpdate = AccessTools.Field(typeof(InventoryGui), "m_firstContainerUpdate");
        /// <summary>
        /// The Inventory's backing item list; RebuildVirtual clears and refills it directly instead
        /// of adding items through Inventory methods, so clones can carry totals above the stack
        /// size.
        /// </summary>
        private static readonly FieldInfo F_invList = AccessTools.Field(typeof(Inventory), "m_inventory");
        private static readonly FieldInfo F_elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");

        /// <summary>
        /// Getter for the grid's element list; when it could not be built, callers that read it
        /// simply skip their work.
        /// </summary>
        private static readonly Func<InventoryGrid, IList> G_elements = Fast.Getter<InventoryGrid, IList>(F_elements);

        /// <summary>
        /// Compiled getters. DragInv, ContainerGrid and InvList use them when present and fall back
        /// to FieldInfo.GetValue otherwise.
        /// </summary>
        private static readonly Func<InventoryGui, InventoryGrid> G_containerGrid = Fast.Getter<InventoryGui, InventoryGrid>(F_containerGrid);
        private static readonly Func<Inventory, List<ItemDrop.ItemData>> G_invList = Fast.Getter<Inventory, List<ItemDrop.ItemData>>(F_invList);
        private static readonly Func<InventoryGui, Inventory> G_dragInv = Fast.Getter<InventoryGui, Inventory>(F_dragInv);

        /// <summary>
        /// A null gui yields null; otherwise the fast getter, or plain reflection if the getter is
        /// missing.
        /// </summary>
        internal static Inventory DragInv(InventoryGui gui) { return gui == null ? null : (G_dragInv != null ? G_dragInv(gui) : F_dragInv.GetValue(gui) as Inventory); }

        internal static InventoryGrid ContainerGrid(InventoryGui gui)
        {
            return gui == null ? null : (G_containerGrid != null ? G_containerGrid(gui) : F_containerGrid.GetValue(gui) as InventoryGrid);
        }

        /// <summary>
        /// Null inventory gives null; the returned list is the inventory's own list, not a copy, so
        /// edits change the inventory.
        /// </summary>
        private static List<ItemDrop.ItemData> InvList(Inventory inv)
        {
            return inv == null ? null : (G_invList != null ? G_invList(inv) : F_invList.GetValue(inv) as List<ItemDrop.ItemData>);
        }
        // the virtual height stays fixed at the visible row count; the panel itself grows instead
        private static readonly FieldInfo F_invHeight = AccessTools.Field(typeof(Inventory), "m_height");
        // item key -> its virtual clone, and back
        private readonly Dictionary<string, ItemDrop.ItemData> _clones = new Dictionary<string, ItemDrop.ItemData>();
        /// <summary>
        /// Reverse of _clones, keyed by clone instance, so a clicked virtual item resolves to its
        /// item key in KeyOfVirtual. Both maps are cleared on Open; between opens a key keeps the
        /// same clone object across rebuilds.
        /// </summary>
        private readonly Dictionary<ItemDrop.ItemData, string> _cloneKey = new Dictionary<ItemDrop.ItemData, string>();
        /// <summary>
        /// Last _vinvVersion pushed to the grid; -1 forces UpdatePanel to redraw on its next call.
        /// GrowPanel and Open reset it.
        /// </summary>
        private int _drawnVersion = -1;
        /// <summary>
        /// Content version the cached hover lookup belongs to; HoveredCached repeats the lookup
        /// when it differs.
        /// </summary>
        private int _hovVersion = -1;
        private static readonly MethodInfo M_hovered = AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
        private static readonly Func<InventoryGrid, Inventory> G_gridInv = Fast.Getter<InventoryGrid, Inventory>(AccessTools.Field(typeof(InventoryGrid), "m_inventory"));
        /// <summary>
        /// Delegate to InventoryGrid.UpdateGamepad, or null when absent; UpdatePanel calls it only
        /// while the grid really shows the virtual inventory.
        /// </summary>
        private static readonly Action<InventoryGrid> _gamepad = MakeGamepad();
        private static readonly MethodInfo M_createTooltip = AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip");
        private static readonly FieldInfo F_elTooltip = AccessTools.Field(typeof(InventoryElement), "m_tooltip");
        /// <summary>
        /// Reused argument array for CreateItemTooltip; HoverTooltip clears both slots after each
        /// call so no item or tooltip stays referenced.
        /// </summary>
        private readonly object[] _tipArgs = new object[2];
        /// <summary>
        /// Per virtual clone, the stack count last formatted and its text, so FixAmounts formats
        /// again only when a total changes. Cleared past 4000 entries and on Open.
        /// </summary>
        private readonly Dictionary<ItemDrop.ItemData, KeyValuePair<int, string>> _countText = new Dictionary<ItemDrop.ItemData, KeyValuePair<int, string>>();
        private static readonly Func<InventoryGui, ItemDrop.ItemData> G_dragItem = Fast.Getter<InventoryGui, ItemDrop.ItemData>(F_dragItem);
        private static readonly Func<InventoryGui, bool> G_firstContainerUpdate = Fast.Getter<InventoryGui, bool>(F_firstContainerUpdate);
        private static readonly Func<InventoryGrid, Vector2i> G_gridSelected = Fast.Getter<InventoryGrid, Vector2i>(AccessTools.Field(typeof(InventoryGrid), "m_selected"));
        /// <summary>
        /// Spacing in panel units. Bar button i sits BarTop + (i + 1) * (h + BarGap) below the
        /// panel's top-right corner, leaving the first slot for the search box drawn by OnGUI.
        /// </summary>
        private const float BarGap = 8f;
        private const float BarTop = 10f;
        /// <summary>
        /// Scratch corner buffer for ScreenRect; static, so ScreenRect is not reentrant across
        /// threads but UI code calls it from one thread.
        /// </summary>
        private static readonly Vector3[] _screenCorners = new Vector3[4];
        /// <summary>
        /// Root canvas per RectTransform for ScreenRect, so GetComponentInParent runs once per
        /// transform; wiped when it grows past 256 entries.
        /// </summary>
        private static readonly Dictionary<RectTransform, Canvas> _rootCanvas = new Dictionary<RectTransform, Canvas>();

        /// <summary>
        /// The container grid whose cell prefab and spacing were replaced with the player grid's;
        /// _origPrefab and _origSpace hold the values ShrinkPanel puts back.
        /// </summary>
        private InventoryGrid _swappedGrid;
        private GameObject _origPrefab;
        private float _origSpace;
        /// <summary>
        /// Set once the panel's bottom offset has been saved and the panel grown; cleared by
        /// ShrinkPanel and by EnsureExtras when the gui instance changes, which makes GrowPanel
        /// grow again.
        /// </summary>
        private bool _hasOrigBottom;
        private Vector2 _origBottom;
        /// <summary>
        /// How far the panel and its fixed-height ancestors were lowered (two cell spacings);
        /// _shrink is the part FitBottom gave back on short screens.
        /// </summary>
        private float _extra;
        private float _shrink;
        /// <summary>
        /// The three bar buttons in order: refill, deposit all / take back, sort. _barTxt holds
        /// their label components at the same indices.
        /// </summary>
        private readonly UnityEngine.UI.Button[] _barBtn = new UnityEngine.UI.Button[3];
        private readonly TMPro.TMP_Text[] _barTxt = new TMPro.TMP_Text[3];

        /// <summary>
        /// Ancestors of the grid root whose bottom offset GrowPanel lowered, each paired with its
        /// original offsetMin for FitBottom and ShrinkPanel.
        /// </summary>
        private readonly List<KeyValuePair<RectTransform, Vector2>> _grown = new List<KeyValuePair<RectTransform, Vector2>>();

        // the vanilla scrollbar is moved between the grid and the panel's right edge;
        // its original layout is kept here for restoring
        private Scrollbar _sbFor;
        private Vector2 _sbAMin, _sbAMax, _sbPivot, _sbPos, _sbSize;
        /// <summary>
        /// The ScrollRect around the grid and its original vertical settings, taken over by
        /// SyncScrollbar and given back by RestoreScrollRect.
        /// </summary>
        private ScrollRect _srFor;
        private Scrollbar _srBar;
        private bool _srVertical;
        /// <summary>
        /// True while SyncScrollbar writes the bar's value, so OnBar ignores the change instead of
        /// treating it as a user scroll.
        /// </summary>
        private bool _sbSetting;
        /// <summary>
        /// The scrollbar OnBar is attached to; kept so the listener is added once and removed on
        /// restore.
        /// </summary>
        private Scrollbar _sbHooked;
        /// <summary>
        /// Row and maximum last written to the scrollbar; -1 forces the next SyncScrollbar to
        /// write.
        /// </summary>
        private int _sbRow = -1, _sbMax = -1;
        private TMPro.TMP_Text _stationLine;
        private InventoryGui _extrasFor;
        /// <summary>
        /// Set while the vanilla take-all and stack-all buttons and weight area are hidden, so
        /// RestoreVanilla shows them again only then.
        /// </summary>
        private bool _vanillaBtnHidden;

        private static readonly bool StationLineEnabled = false;

        private static readonly FieldInfo F_gridWidth = AccessTools.Field(typeof(InventoryGrid), "m_width");

        // UITooltip's static GameObject/Component fields, found by reflection once
        private static int _tipFrame = -1;
        /// <summary>
        /// Static GameObject and Component fields of the tooltip type, found once by
        /// TooltipCoversCore; an empty array when the type is missing.
        /// </summary>
        private static FieldInfo[] _tipFields;

        /// <summary>
        /// Scratch list for OnGUI's CanvasGroup walk. _alphaFrame and _alpha cache the product of
        /// their alphas for one frame, since OnGUI runs for several events per frame.
        /// </summary>
        private static readonly List<CanvasGroup> _cgTmp = new List<CanvasGroup>();
        private static int _alphaFrame = -1;
        private static float _alpha = 1f;

        /// <summary>
        /// TooltipCovers' per-frame memo: the same frame and the same rect reuse _tipResult.
        /// </summary>
        private static Rect _tipRect;
        private static bool _tipResult;

        /// <summary>
        /// Search box and placeholder styles, copied once from UiSkin so their font size can change
        /// each call without touching the shared styles.
        /// </summary>
        private static GUIStyle _field;
        private static GUIStyle _ph;

        /// <summary>
        /// Log of the last deposit all, in deposit order; non-null means the deposit button takes
        /// items back. _undoSig is the player inventory signature right after that deposit.
        /// </summary>
        private List<Deposited> _undo;
        private int _undoSig;
        /// <summary>
        /// CheckUndo runs at most every 0.25 s; DepositAllClicked sets this to zero to force a
        /// check.
        /// </summary>
        private float _nextUndoCheck;
        /// <summary>
        /// The virtual inventory shown in the container grid; created lazily by RebuildVirtual and
        /// kept across opens.
        /// </summary>
        private Inventory _vinv;
        /// <summary>
        /// First entry row shown; the entry in visible cell i is index _scrollRow * VCols + i.
        /// </summary>
        private int _scrollRow;
        /// <summary>
        /// Bumped by each RebuildVirtual; UpdatePanel and HoveredCached compare against it to learn
        /// that the grid content changed.
        /// </summary>
        private int _vinvVersion;
        /// <summary>
        /// Set when the search text changes so the next RebuildVirtual jumps back to the top row.
        /// </summary>
        private bool _allowShrink;
        private ItemDrop.ItemData _drawnDrag;
        /// <summary>
        /// Time of Open. With _fitOk, the count of consecutive FitBottom checks without movement,
        /// it defines the settling phase: under 1.5 s and fewer than 5 steady checks, UpdatePanel
        /// keeps laying out even without a redraw.
        /// </summary>
        private float _openedAt;
        private int _fitOk;
        /// <summary>
        /// Grid selection at the last redraw; a gamepad selection change forces a redraw.
        /// _drawnSelValid false forces the first one.
        /// </summary>
        private Vector2i _drawnSel;
        private bool _drawnSelValid;
        private InventoryElement _drawnHover;
        /// <summary>
        /// Delegate to GetHoveredElement, created on first use.
        /// </summary>
        private static Func<InventoryGrid, InventoryElement> _hovered;
        /// <summary>
        /// Inputs of the last hover lookup; HoveredCached reuses _hovLast while grid, content
        /// version, mouse position and grid root position are all unchanged.
        /// </summary>
        private Vector3 _hovMouse;
        private Vector3 _hovRoot;
        private InventoryGrid _hovGrid;
        private InventoryElement _hovLast;

        /// <summary>
        /// RecipeOf's cache belongs to this ObjectDB instance and its recipe count; another
        /// instance or a different count clears _recipeOf.
        /// </summary>
        private static ObjectDB _recipeDb;
        private static readonly Dictionary<string, Recipe> _recipeOf = new Dictionary<string, Recipe>();
        private static int _recipeCount = -1;
        private static readonly Vector3[] _canvasCorners = new Vector3[4];

        /// <summary>
        /// Seconds a queued op waits for chest ownership before it runs with whatever chests it
        /// holds.
        /// </summary>
        private const float AcquireTimeout = 1.5f;
        /// <summary>
        /// Craft hand-off state: _craftWaiting while chests for a craft are being acquired,
        /// _craftDeferred once DeferDoCrafting held the game's craft back, _craftToken so only the
        /// newest request acts.
        /// </summary>
        private bool _craftWaiting;
        private bool _craftDeferred;
        private int _craftToken;
        /// <summary>
        /// Time of the next station rescan; CraftTick rescans every 2 s.
        /// </summary>
        private float _stationNext;
        /// <summary>
        /// Asks CraftTick to refresh the crafting panel; RefreshCraftPanel clears it.
        /// </summary>
        private bool _craftPanelDirty;
        private float _nextCraftRefresh;
        /// <summary>
        /// Material pool over the opened chests. RefreshPool installs it as CraftChests.Override
        /// only when the slot is free or still holds the previous pool.
        /// </summary>
        private MaterialPool _pool;
        /// <summary>
        /// Seconds a cached station usability result stays valid in Usable.
        /// </summary>
        private const float UsableTtl = 5f;
        /// <summary>
        /// PoolSig at the last pool build; a different value rebuilds the pool in CraftTick.
        /// </summary>
        private long _poolSig;
        private Vector3 _origin;
        /// <summary>
        /// Incremented by Open and Close. Pending ops and craft waits remember the session they
        /// were made in and are dropped once it differs.
        /// </summary>
        private int _session;
        /// <summary>
        /// Forces Rebuild on the next Tick; set after every queued action, op and handled click.
        /// </summary>
        private bool _dirty;
        private float _nextRebuild;
        /// <summary>
        /// Hash of the last entry list pushed to the virtual inventory; Rebuild stops early when it
        /// repeats. _lastChestSig covers only the set of chests, deciding when the pool must be
        /// rebuilt.
        /// </summary>
        private long _lastSig;
        private long _lastChestSig;
        /// <summary>
        /// The amount of a virtual item being placed into a player cell; non-null only during
        /// placement.
        /// </summary>
        private HeldItem _held;

        /// <summary>
        /// FIFO of operations waiting for chest ownership; only the head is checked, so a later op
        /// never runs before an earlier one.
        /// </summary>
        private readonly List<PendingOp> _ops = new List<PendingOp>();
        /// <summary>
        /// Containers in reach, sorted nearest first by Rebuild and Tick; most loops walk them in
        /// this order, so nearer chests are drained and filled first.
        /// </summary>
        private readonly List<Container> _opened = new List<Container>();
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Work queued from UI callbacks and run in the next Tick, outside the UI event that
        /// triggered it.
        /// </summary>
        private readonly Queue<Action> _actions = new Queue<Action>();
        /// <summary>
        /// Base area points captured at Open; Tick closes the window once the player is more than
        /// 15 units outside it.
        /// </summary>
        private List<Vector3> _area = new List<Vector3>();
        private string _search = "";
        private string _lastSearch = "";
        /// <summary>
        /// Scratch collections reused by Rebuild: key to entry, keys already counted for the
        /// current chest, and the filtered list before sorting.
        /// </summary>
        private readonly Dictionary<string, Entry> _map = new Dictionary<string, Entry>();
        private readonly HashSet<string> _seen = new HashSet<string>();
        private readonly List<Entry> _nextEntries = new List<Entry>();
        /// <summary>
        /// Container revision hash at the last Rebuild; Open resets it and Rebuild sets it.
        /// </summary>
        private long _contentSig = long.MinValue;
        /// <summary>
        /// Player position _opened was last sorted from; float.MaxValue makes the first idle check
        /// sort.
        /// </summary>
        private Vector3 _sortedAt = new Vector3(float.MaxValue, 0f, 0f);

        /// <summary>
        /// Private crafting state of InventoryGui: selected recipe, item being upgraded and the
        /// multi-craft flag, read by OnCraftStarted.
        /// </summary>
        private static readonly FieldInfo F_gRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static readonly FieldInfo F_gUpgrade = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly FieldInfo F_gMulti = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
        /// <summary>
        /// DoCrafting, invoked by the deferred craft once its chests are owned.
        /// </summary>
        private static readonly MethodInfo M_gDoCrafting = AccessTools.Method(typeof(InventoryGui), "DoCrafting", new Type[] { typeof(Player) });
        /// <summary>
        /// UpdateCraftingPanel, invoked for a full crafting panel refresh.
        /// </summary>
        private static readonly MethodInfo M_updateCraftingPanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel", new Type[] { typeof(bool) });
        private static readonly FieldInfo F_craftTimer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
        private static readonly Func<InventoryGui, float> G_craftTimer = Fast.Getter<InventoryGui, float>(F_craftTimer);
        private static readonly FieldInfo F_knownRecipes = AccessTools.Field(typeof(Player), "m_knownRecipes");
        private static readonly Func<Player, HashSet<string>> G_knownRecipes = Fast.Getter<Player, HashSet<string>>(F_knownRecipes);
        /// <summary>
        /// Instance id to (time checked, usable) for stations whose check includes the roof test.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<float, bool>> _usable = new Dictionary<int, KeyValuePair<float, bool>>();
        /// <summary>
        /// Each container's revision counter; ContentSig folds it in so any chest change alters the
        /// hash.
        /// </summary>
        private static readonly Func<Container, uint> GetLastRevision = Fast.Getter<Container, uint>(AccessTools.Field(typeof(Container), "m_lastRevision"));
        /// <summary>
        /// Entry order: CraftSort's item comparison, falling back to a culture name compare if it
        /// throws, then the ordinal key as tiebreak so the order is total and repeats across
        /// rebuilds.
        /// </summary>
        private static readonly Comparison<Entry> ByEntry = (a, b) =>
        {
            int c;
            try { c = CraftSort.CompareItems(a.Sample, b.Sample); }
            catch { c = string.Compare(a.Name, b.Name, StringComparison.CurrentCulture); }
            if (c != 0) return c;
            return string.CompareOrdinal(a.Key, b.Key);
        };
        /// <summary>
        /// Item instance to its computed key, with the fields the key depends on; cleared past 8000
        /// items and on Close.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, KeyCache> _keyCache = new Dictionary<ItemDrop.ItemData, KeyCache>();
        /// <summary>
        /// Localized names by token; cleared past 5000 names.
        /// </summary>
        private static readonly Dictionary<string, string> _nameCache = new Dictionary<string, string>();

        /// <summary>
        /// At least VRows, so the grid keeps six rows with few entries; (n + 7) / 8 rounds up, e.g.
        /// 49 entries -&gt; 7 rows.
        /// </summary>
        private int TotalRows { get { return Math.Max(VRows, (_entries.Count + VCols - 1) / VCols); } }
        /// <summary>
        /// Zero while everything fits, e.g. 48 entries give 6 rows and no scrolling.
        /// </summary>
        private int MaxScrollRow { get { return Math.Max(0, TotalRows - VRows); } }
        /// <summary>
        /// The slide treats the panel as open while either this window or SpawnPicker uses it.
        /// </summary>
        private bool SlideOpen { get { return IsOpen || SpawnPicker.Active; } }
        /// <summary>
        /// True during the slide-out, after both have released the panel but before SlideEnd.
        /// </summary>
        internal bool Closing { get { return _slideOn && !IsOpen && !SpawnPicker.Active; } }
        internal bool CraftActive { get { return IsOpen && Plugin.CraftEnabled.Value; } }
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Memoized per frame and rect, since OnGUI asks for every GUI event.
        /// </summary>
        private static bool TooltipCovers(Rect guiRect)
        {
            int f = Time.frameCount;
            if (f == _tipFrame && guiRect == _tipRect)
                return _tipResult;
            _tipFrame = f;
            _tipRect = guiRect;
            _tipResult = TooltipCoversCore(guiRect);
            return _tipResult;
        }

        /// <summary>
        /// Finds every static GameObject or Component field of the tooltip type once, then checks
        /// each active one's screen rect against guiRect. Any reflection or UI failure yields
        /// false, so the search box is drawn.
        /// </summary>
        internal static bool TooltipCoversCore(Rect guiRect)
        {
            try
            {
                if (_tipFields == null)
                {
                    Type t = Type.GetType("UITooltip, assembly_guiutils", false) ?? AccessTools.TypeByName("UITooltip");
                    var keep = new List<FieldInfo>();
                    if (t != null)
                    {
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            if (typeof(GameObject).IsAssignableFrom(f.FieldType) || typeof(Component).IsAssignableFrom(f.FieldType))
                                keep.Add(f);
                        }
                    }
                    _tipFields = keep.ToArray();
                }
                foreach (FieldInfo f in _tipFields)
                {
                    object v = f.GetValue(null);
                    GameObject go = v as GameObject ?? (!(v is Component) ? null : ((Component)v).gameObject);
                    if (go == null || !go.activeInHierarchy)
                        continue;
                    var rt = go.transform as RectTransform;
                    Rect sr;
                    if (rt == null || !ScreenRect(rt, out sr))
                        continue;
                    // Screen rects have y up, GUI rects y down, so the tip is flipped with
                    // Screen.height before Overlaps.
                    var tip = new Rect(sr.x, Screen.height - sr.yMax, sr.width, sr.height);
                    if (tip.Overlaps(guiRect))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Logs only the first failure; later ones in any window are swallowed.
        /// </summary>
        internal static void WarnOnce(string what, Exception e)
        {
            if (_warnedPanel) return;
            _warnedPanel = true;
            Plugin.Warn("통합 창(" + what + "): " + (e == null ? "" : e.Message));
        }

        // ---- deposit all / take back ------------------------------------------------------

        public void DepositAllClicked()
        {
            // Forces CheckUndo now so a stale take-back offer lapses before the click decides; a
            // still valid offer takes back, otherwise everything depositable goes in.
            _nextUndoCheck = 0f;
            CheckUndo();
            if (_undo != null)
            {
                TakeBackCore();
                return;
            }
            DepositAllCore();
        }

        /// <summary>
        /// Items deposit all may move: not equipped, not in an equipment slot, not on the hotbar
        /// row (y == 0) when that option is on, and not slot-locked.
        /// </summary>
        private static bool AllDepositable(ItemDrop.ItemData it)
        {
            if (it == null || it.m_equipped)
                return false;
            if (Equip.Api.IsSlotItem(it))
                return false;
            if (Plugin.ExcludeHotbar.Value && it.m_gridPos.y == 0)
                return false;
            if (SlotLocks.IsLocked(it))
                return false;
            return true;
        }

        /// <summary>
        /// Order-dependent hash of name, stack, cell and quality per item; any move, split, pickup
        /// or drop changes it, which is all CheckUndo needs.
        /// </summary>
        private static int InvSig(Inventory inv)
        {
            int sig = 17;
            if (inv == null)
                return sig;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                sig = sig * 31 + (it.m_shared.m_name != null ? it.m_shared.m_name.GetHashCode() : 0);
                sig = sig * 31 + it.m_stack;
                sig = sig * 31 + it.m_gridPos.x * 97 + it.m_gridPos.y;
                sig = sig * 31 + it.m_quality;
            }
            return sig;
        }

        // the take-back offer lapses as soon as the player's inventory changes
        private void CheckUndo()
        {
            // Throttled to every 0.25 s; the offer lapses when the player is gone or the inventory
            // no longer matches the state right after the deposit.
            if (_undo == null || Time.unscaledTime < _nextUndoCheck)
                return;
            _nextUndoCheck = Time.unscaledTime + 0.25f;
            Player p = Player.m_localPlayer;
            if (p == null || InvSig(p.GetInventory()) != _undoSig)
                _undo = null;
        }

        /// <summary>
        /// Queued, so it runs in Tick. A cheap scan first checks that anything is depositable; then
        /// the union of DepositTargets over those items is the chest set to acquire. Once owned,
        /// each item gets up to three passes over the owned chests and every successful move is
        /// logged with chest, key, count and source cell.
        /// </summary>
        private void DepositAllCore()
        {
            _actions.Enqueue(() =>
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                    return;
                bool any = false;
                foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
                {
                    if (AllDepositable(it)) { any = true; break; }
                }
                if (!any)
                    return;
                var targets = new HashSet<Container>();
                foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
                {
                    if (!AllDepositable(it)) continue;
                    foreach (Container c in DepositTargets(it))
                        targets.Add(c);
                }
                WithChests(new List<Container>(targets), () =>
                {
                    Inventory inv = Player.m_localPlayer.GetInventory();
                    List<Container> owned = Owned(_opened);
                    var log = new List<Deposited>();
                    int total = 0;
                    // A copy sorted by row then column, so deposits follow reading order and
                    // removals during the loop don't disturb iteration.
                    var items = new List<ItemDrop.ItemData>(inv.GetAllItems());
                    items.Sort((a, b) =>
                    {
                        int cy = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
                        if (cy != 0) return cy;
                        return a.m_gridPos.x.CompareTo(b.m_gridPos.x);
                    });
                    using (ContainerAccess.Batch())
                    {
                        foreach (ItemDrop.ItemData it in items)
                        {
                            if (!AllDepositable(it)) continue;
                            string key = ContainerAccess.KeyOf(it);
                            string name = it.m_shared.m_name;
                            Vector2i pos = it.m_gridPos;
                            // Passes 0 and 1 only use chests already holding this item name; pass
                            // 2 also uses chests with free space, so items join existing piles
                            // before starting new ones.
                            for (int pass = 0; pass < 3; pass++)
                            {
                                if (!inv.ContainsItem(it) || it.m_stack <= 0) break;
                                foreach (Container c in owned)
                                {
                                    if (!inv.ContainsItem(it)) break;
                                    if (it.m_stack <= 0) break;
                                    if (!ContainerAccess.StillOwned(c)) continue;
                                    Inventory dst = c.GetInventory();
                                    if (dst == null) continue;
                                    bool has = ChestIndex.Has(dst, name);
                                    if (!(pass >= 2 || has)) continue;
                                    // A chest without the item is skipped once full; one with it
                                    // is still tried, since its stacks may have room.
                                    if (!has && ContainerAccess.IsFull(dst)) continue;
                                    int moved = ContainerAccess.Move(inv, it, dst, it.m_stack, false, pass >= 1);
                                    if (moved > 0)
                                    {
                                        log.Add(new Deposited { C = c, Key = key, Count = moved, Pos = pos });
                                        total += moved;
                                    }
                                }
                            }
                        }
                    }
                    // The offer exists only when something moved; its signature is taken after all
                    // moves so CheckUndo can spot later player changes.
                    if (total > 0)
                    {
                        _undo = log;
                        _undoSig = InvSig(inv);
                    }
                });
            });
        }

        /// <summary>
        /// Consumes the undo log at once so a second click cannot replay it, then acquires every
        /// chest it names.
        /// </summary>
        private void TakeBackCore()
        {
            List<Deposited> log = _undo;
            _undo = null;
            if (log == null || log.Count == 0)
                return;
            _actions.Enqueue(() =>
            {
                var chests = new List<Container>();
                foreach (Deposited d in log)
                {
                    if (d.C != null && !chests.Contains(d.C))
                        chests.Add(d.C);
                }
                WithChests(chests, () =>
                {
                    Player player = Player.m_localPlayer;
                    if (player == null)
                        return;
                    Inventory inv = player.GetInventory();
                    using (ContainerAccess.Batch())
                    {
                        // Replayed newest first; for each record up to the logged count is pulled
                        // back from that chest.
                        for (int i = log.Count - 1; i >= 0; i--)
                        {
                            Deposited d = log[i];
                            if (!ContainerAccess.StillOwned(d.C)) continue;
                            Inventory src = d.C.GetInventory();
                            if (src == null) continue;
                            int left = d.Count;
                            var items = new List<ItemDrop.ItemData>(src.GetAllItems());
                            // Smallest stacks first, so partial stacks left by the deposit go
                            // before full ones.
                            items.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
                            foreach (ItemDrop.ItemData it in items)
                            {
                                if (left <= 0) break;
                                if (!ContainerAccess.HasKey(it, d.Key) || !src.ContainsItem(it)) continue;
                                int want = Mathf.Min(left, it.m_stack);
                                int moved = 0;
                                // back into the original cell first, when it is free or holds a stack with room
                                ItemDrop.ItemData at = inv.GetItemAt(d.Pos.x, d.Pos.y);
                                if (at == null || (at.IsSameType(it) && at.m_stack < at.m_shared.m_maxStackSize))
                                {
                                    // Room in the original cell: free space on the matching stack
                                    // there, or a full stack size when empty. E.g. 30 of max 50 in
                                    // the cell gives room 20.
                                    int room = at != null ? at.m_shared.m_maxStackSize - at.m_stack : it.m_shared.m_maxStackSize;
                                    int n = Mathf.Min(want, room);
                                    int before = it.m_stack;
                                    bool whole = n >= it.m_stack;
                                    // When the whole stack moves the item object leaves the chest
                                    // and its count can't be trusted, so n counts; otherwise the
                                    // drop in the source stack is the moved amount.
                                    if (n > 0 && inv.MoveItemToThis(src, it, n, d.Pos.x, d.Pos.y))
                                        moved = whole ? n : before - it.m_stack;
                                }
                                // Whatever didn't fit in the original cell goes anywhere in the
                                // player inventory.
                                if (moved < want && src.ContainsItem(it))
                                    moved += ContainerAccess.Move(src, it, inv, want - moved, true, true);
                                left -= moved;
                            }
                        }
                    }
                });
            });
        }

        /// <summary>
        /// CraftTick refreshes the crafting panel on its next throttled chance.
        /// </summary>
        internal void MarkCraftDirty()
        {
            _craftPanelDirty = true;
        }

        // ---- virtual inventory --------------------------------------------------------------

        private bool ShowVanilla()
        {
            // Opens the game's inventory with no container, leaving the container panel for the
            // virtual grid; _showingSelf marks the call so other hooks can tell it from a real
            // chest open. Returns false when a needed reflected member is missing or Show throws.
            var gui = InventoryGui.instance;
            if (gui == null || F_containerGrid == null || F_invList == null || M_setupDrag == null)
                return false;
            _showingSelf = true;
            try
            {
                gui.Show(null, 1);
            }
            catch (Exception e)
            {
                WarnOnce("열기", e);
                return false;
            }
            finally
            {
                _showingSelf = false;
            }
            return true;
        }

        /// <summary>
        /// Rewrites the virtual inventory's list in place with only the entries in the visible
        /// window, at cells 0 to 47. Each entry reuses its clone, whose stack is set to the grand
        /// total, so a count may exceed the stack size.
        /// </summary>
        private void RebuildVirtual()
        {
            _vinvVersion++;
            if (_vinv == null)
                _vinv = new Inventory("주변 보관함", null, VCols, VRows);
            List<ItemDrop.ItemData> list = InvList(_vinv);
            if (list == null)
                return;
            list.Clear();
            if (_vinv.GetHeight() != VRows && F_invHeight != null)
                F_invHeight.SetValue(_vinv, VRows);
            // After a search change start at the top; then clamp, e.g. 20 entries leave
            // MaxScrollRow at 0, so any row becomes 0.
            if (_allowShrink)
                _scrollRow = 0;
            _allowShrink = false;
            _scrollRow = Mathf.Clamp(_scrollRow, 0, MaxScrollRow);
            int cells = VCols * VRows;
            int first = _scrollRow * VCols;
            // All entries, not only the visible ones, are passed to ChestKnowledge.
            for (int i = 0; i < _entries.Count; i++)
                ChestKnowledge.LearnSample(_entries[i].Sample);
            for (int i = 0; i < cells && first + i < _entries.Count; i++)
            {
                Entry en = _entries[first + i];
                ItemDrop.ItemData clone;
                if (!_clones.TryGetValue(en.Key, out clone))
                {
                    clone = en.Sample.Clone();
                    _clones[en.Key] = clone;
                    _cloneKey[clone] = en.Key;
                }
                // At least 1, so an entry never appears as an empty stack.
                clone.m_stack = Math.Max(1, en.Total);
                clone.m_equipped = false;
                clone.m_durability = en.Sample.m_durability;
                // Cell i maps to column i % 8 and row i / 8; e.g. i = 13 -> (5, 1).
                clone.m_gridPos = new Vector2i(i % VCols, i / VCols);
                list.Add(clone);
            }
        }

        /// <summary>
        /// Clamps to the valid range and rebuilds only on an actual change.
        /// </summary>
        private void ScrollTo(int row)
        {
            row = Mathf.Clamp(row, 0, MaxScrollRow);
            if (row == _scrollRow)
                return;
            _scrollRow = row;
            RebuildVirtual();
        }

        /// <summary>
        /// One row per wheel event, only while the mouse is over the container panel and something
        /// can scroll; wheel up moves toward row 0.
        /// </summary>
        private void HandleWheel(InventoryGui gui, InventoryGrid g)
        {
            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) < 0.01f || MaxScrollRow == 0)
                return;
            Rect r;
            if (ScreenRect(gui.m_container, out r) && r.Contains(Input.mousePosition))
                ScrollTo(_scrollRow + (wheel > 0f ? -1 : 1));
        }

        /// <summary>
        /// Only virtual clones map to keys; any other item, including the player's own, gives null.
        /// </summary>
        private string KeyOfVirtual(ItemDrop.ItemData it)
        {
            string key;
            if (it != null && _cloneKey.TryGetValue(it, out key))
                return key;
            return null;
        }

        private string PanelTitle()
        {
            // Title showing how many chests are merged.
            return "기지 상자 " + _opened.Count + "개";
        }

        /// <summary>
        /// Per-frame handler for the container panel while the virtual grid is shown. Removes the
        /// slide offset first so measurements see the real position, handles wheel and scrollbar,
        /// and redraws only when content version, drag item, selection or the first-update flag
        /// changed. After a redraw the amounts are reformatted, the title replaces the chest name,
        /// the weight text is emptied and the button column is rebuilt and laid out.
        /// </summary>
        internal void UpdatePanel(InventoryGui gui)
        {
            UndoSlide();
            InventoryGrid grid = ContainerGrid(gui);
            if (grid == null)
                return;
            if (_vinv == null)
                RebuildVirtual();
            if (!gui.m_container.gameObject.activeSelf)
                gui.m_container.gameObject.SetActive(true);
            try
            {
                // Gamepad navigation runs only while the grid is bound to the virtual inventory.
                if (_gamepad != null && G_gridInv != null && G_gridInv(grid) == _vinv)
                    _gamepad(grid);
            }
            catch { }
            ItemDrop.ItemData drag = G_dragItem == null ? null : G_dragItem(gui);
            bool first = G_firstContainerUpdate != null && G_firstContainerUpdate(gui);
            float now = Time.unscaledTime;
            Vector2i sel = G_gridSelected == null ? new Vector2i(-1, -1) : G_gridSelected(grid);
            // Settling: under 1.5 s since Open and fewer than five steady FitBottom checks.
            bool settling = now - _openedAt < 1.5f && _fitOk < 5;
            try { HandleWheel(gui, grid); } catch { }
            try { SyncScrollbar(grid); } catch (Exception e) { WarnOnce("스크롤", e); }
            InventoryElement hover = HoveredCached(grid);
            bool redraw = first || _drawnVersion != _vinvVersion || drag != _drawnDrag || !_drawnSelValid
                || sel.x != _drawnSel.x || sel.y != _drawnSel.y;
            // Hover moved with nothing else changed: only the tooltip is rebuilt; a full redraw
            // follows if that fails.
            if (!redraw && hover != _drawnHover)
            {
                _drawnHover = hover;
                if (!HoverTooltip(grid, hover))
                    redraw = true;
            }
            // The deposit label follows the undo state every call, since CheckUndo can revoke the
            // offer without a redraw.
            if (_barTxt[1] != null)
                SetText(_barTxt[1], UndoReady ? "다시 꺼내기" : "전부 넣기");
            if (!redraw)
            {
                if (settling)
                {
                    try { EnsureExtras(gui); } catch (Exception e) { WarnOnce("버튼", e); }
                }
                return;
            }
            _drawnHover = hover;
            _drawnVersion = _vinvVersion;
            _drawnDrag = drag;
            _drawnSel = sel;
            _drawnSelValid = true;
            // FixAmounts must follow, since this call rewrites the amount texts with the clones'
            // counts in the game's format.
            grid.UpdateInventory(_vinv, null, drag);
            FixAmounts(grid);
            // Once per open the view is reset and the first-update flag cleared, so this branch
            // does not repeat.
            if (first)
            {
                grid.ResetView();
                F_firstContainerUpdate.SetValue(gui, false);
            }
            if (gui.m_containerName != null)
            {
                string title = PanelTitle();
                if (gui.m_containerName.text != title)
                    gui.m_containerName.text = title;
            }
            // Emptied rather than hidden; totals span many chests.
            if (gui.m_containerWeight != null && gui.m_containerWeight.text != "")
                gui.m_containerWeight.text = "";
            try { EnsureExtras(gui); } catch (Exception e) { WarnOnce("버튼", e); }
        }

        /// <summary>
        /// GetHoveredElement is asked again only when grid, content version, mouse position or grid
        /// root position changed.
        /// </summary>
        private InventoryElement HoveredCached(InventoryGrid g)
        {
            Vector3 mouse = Input.mousePosition;
            Vector3 root = g.m_gridRoot != null ? g.m_gridRoot.position : Vector3.zero;
            if (ReferenceEquals(g, _hovGrid) && _hovVersion == _vinvVersion && mouse == _hovMouse && root == _hovRoot)
                return _hovLast;
            _hovGrid = g;
            _hovVersion = _vinvVersion;
            _hovMouse = mouse;
            _hovRoot = root;
            _hovLast = Hovered(g);
            return _hovLast;
        }

        /// <summary>
        /// Binds the instance method as an open delegate taking the grid; null when missing or the
        /// signature doesn't match.
        /// </summary>
        private static Action<InventoryGrid> MakeGamepad()
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(InventoryGrid), "UpdateGamepad");
                return m == null ? null : (Action<InventoryGrid>)Delegate.CreateDelegate(typeof(Action<InventoryGrid>), m);
            }
            catch { return null; }
        }

        // true when the tooltip is up to date (no full redraw needed)
        private bool HoverTooltip(InventoryGrid g, InventoryElement el)
        {
            // An empty hover or empty cell needs nothing. Missing reflection, touch input, a
            // missing tooltip component or any exception report false, so the caller redraws
            // fully.
            if (el == null)
                return true;
            if (M_createTooltip == null || F_elTooltip == null || _vinv == null)
                return false;
            try
            {
                if (ZInput.IsTouchActive())
                    return false;
                Vector2i pos = el.Position;
                ItemDrop.ItemData item = _vinv.GetItemAt(pos.x, pos.y);
                if (item == null)
                    return true;
                object tip = F_elTooltip.GetValue(el);
                if (tip == null)
                    return false;
                // Built for the virtual clone, so the tooltip reflects the merged total.
                _tipArgs[0] = item;
                _tipArgs[1] = tip;
                M_createTooltip.Invoke(g, _tipArgs);
                _tipArgs[0] = null;
                _tipArgs[1] = null;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The delegate is made on first use; any failure counts as no hover.
        /// </summary>
        private static InventoryElement Hovered(InventoryGrid g)
        {
            try
            {
                if (_hovered == null && M_hovered != null)
                    _hovered = (Func<InventoryGrid, InventoryElement>)Delegate.CreateDelegate(typeof(Func<InventoryGrid, InventoryElement>), M_hovered);
                return _hovered == null ? null : _hovered(g);
            }
            catch { return null; }
        }

        // totals can exceed the stack size; show them compactly
        private void FixAmounts(InventoryGrid g)
        {
            // Walks grid elements in cell order. The list item at the same index is used when its
            // cell matches, which holds because RebuildVirtual fills cells in order; otherwise the
            // cell is looked up.
            IList els = G_elements == null ? null : G_elements(g);
            if (els == null)
                return;
            List<ItemDrop.ItemData> list = InvList(_vinv);
            for (int i = 0; i < els.Count; i++)
            {
                var el = els[i] as InventoryElement;
                if (el == null || el.m_amount == null)
                    continue;
                ItemDrop.ItemData it = null;
                if (list != null && i < list.Count && list[i] != null && list[i].m_gridPos.x == i % VCols && list[i].m_gridPos.y == i / VCols)
                    it = list[i];
                else if (list == null || i < list.Count)
                    it = _vinv.GetItemAt(i % VCols, i / VCols);
                if (it == null)
                    continue;
                // Single unstackable items keep the amount display the game gave them.
                if (it.m_shared.m_maxStackSize <= 1 && it.m_stack <= 1)
                    continue;
                KeyValuePair<int, string> txt;
                if (!_countText.TryGetValue(it, out txt) || txt.Key != it.m_stack)
                {
                    // A stored count that differs from the current total means the text is stale.
                    txt = new KeyValuePair<int, string>(it.m_stack, FormatCount(it.m_stack));
                    if (_countText.Count > 4000)
                        _countText.Clear();
                    _countText[it] = txt;
                }
                if (el.m_amount.text != txt.Value)
                    el.m_amount.text = txt.Value;
                if (!el.m_amount.gameObject.activeSelf)
                    el.m_amount.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Screen-space rect in pixels, y up, from world corners 0 (bottom-left) and 2 (top-right).
        /// Overlay canvases project with a null camera, others with the canvas camera. False for
        /// null or rects of 1 px or less, which callers treat as not laid out yet.
        /// </summary>
        internal static bool ScreenRect(RectTransform rt, out Rect r)
        {
            r = default(Rect);
            if (rt == null)
                return false;
            Canvas canvas;
            if (!_rootCanvas.TryGetValue(rt, out canvas) || canvas == null)
            {
                canvas = rt.GetComponentInParent<Canvas>();
                if (canvas != null)
                    canvas = canvas.rootCanvas;
                if (_rootCanvas.Count > 256)
                    _rootCanvas.Clear();
                _rootCanvas[rt] = canvas;
            }
            Camera cam = null;
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                cam = canvas.worldCamera;
            Vector3[] k = _screenCorners;
            rt.GetWorldCorners(k);
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, k[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, k[2]);
            r = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            return r.width > 1f && r.height > 1f;
        }

        // copies a vanilla button; UIGamePad and Localize are stripped so they don't fight our text and input
        private UnityEngine.UI.Button MakeBarButton(InventoryGui gui, UnityEngine.UI.Button src, string name, UnityAction act, out TMPro.TMP_Text txt)
        {
            // Cloned under the container panel so it moves, grows and hides with it.
            GameObject go = UnityEngine.Object.Instantiate(src.gameObject, gui.m_container);
            go.name = name;
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string tn = c.GetType().Name;
                if (tn == "UIGamePad" || tn == "Localize")
                    UnityEngine.Object.Destroy(c);
            }
            UnityEngine.UI.Button btn = go.GetComponent<UnityEngine.UI.Button>();
            if (btn != null)
            {
                // Persistent listeners from the copied button are switched off and runtime ones
                // removed, so a click runs only act.
                for (int i = 0; i < btn.onClick.GetPersistentEventCount(); i++)
                    btn.onClick.SetPersistentListenerState(i, UnityEventCallState.Off);
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(act);
            }
            txt = go.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (txt != null)
            {
                // Auto-sizes between the original size (18 if unset) and at most 10, on one line
                // with an ellipsis, so the labels fit the fixed width.
                float size = txt.fontSize > 0f ? txt.fontSize : 18f;
                txt.enableAutoSizing = true;
                txt.fontSizeMax = size;
                txt.fontSizeMin = Mathf.Min(10f, size);
                txt.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                txt.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                txt.fontStyle = TMPro.FontStyles.Normal;
            }
            go.SetActive(true);
            return btn;
        }

        /// <summary>
        /// Writes only values that differ.
        /// </summary>
        private static void SetRt(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 size, Vector2 pos)
        {
            if (rt.anchorMin != anchor) rt.anchorMin = anchor;
            if (rt.anchorMax != anchor) rt.anchorMax = anchor;
            if (rt.pivot != pivot) rt.pivot = pivot;
            if (rt.sizeDelta != size) rt.sizeDelta = size;
            if (rt.anchoredPosition != pos) rt.anchoredPosition = pos;
        }

        // the button column hangs off the panel's top-right corner, below the search box
        private void LayoutBar(InventoryGui gui)
        {
            var firstBtn = gui.m_stackAllButton != null ? gui.m_stackAllButton.transform as RectTransform : null;
            // Button size comes from the vanilla stack-all button: its height if taller than
            // BarTop, else 34; width at least 150. OnGUI sizes the search box the same way.
            float h = (firstBtn != null && firstBtn.rect.height > BarTop) ? firstBtn.rect.height : 34f;
            float w = Mathf.Max(firstBtn == null ? 0f : firstBtn.rect.width, 150f);
            for (int i = 0; i < 3; i++)
            {
                if (_barBtn[i] == null) continue;
                var rt = _barBtn[i].transform as RectTransform;
                // Anchored and pivoted at the panel's top-right, so x = BarGap places it just
                // outside the right edge; with h = 34 the tops sit at -52, -94 and -136.
                SetRt(rt, new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(w, h),
                    new Vector2(BarGap, -(BarTop + (i + 1) * (h + BarGap))));
                if (rt.localScale != Vector3.one)
                    rt.localScale = Vector3.one;
            }
            if (_stationLine != null)
            {
                RectTransform rt = _stationLine.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(w + 40f, 400f);
                rt.anchoredPosition = new Vector2(BarGap, -(BarTop + 4f * (h + BarGap) + 6f));
            }
        }

        // uses the player grid's cell prefab and grows the panel downwards for the extra rows
        private void GrowPanel(InventoryGui gui)
        {
            // Once per grid, the container grid takes the player grid's element prefab and spacing
            // and its width field is set to -1; _drawnVersion = -1 forces UpdatePanel to redraw
            // with them.
            InventoryGrid grid = ContainerGrid(gui);
            if (grid == null || grid.m_gridRoot == null)
                return;
            InventoryGrid playerGrid = gui.m_playerGrid;
            if (_swappedGrid != grid && playerGrid != null && playerGrid.m_elementPrefab != null)
            {
                _swappedGrid = grid;
                _origPrefab = grid.m_elementPrefab;
                _origSpace = grid.m_elementSpace;
                grid.m_elementPrefab = playerGrid.m_elementPrefab;
                grid.m_elementSpace = playerGrid.m_elementSpace;
                if (F_gridWidth != null) F_gridWidth.SetValue(grid, -1);
                _drawnVersion = -1;
            }
            RectTransform panel = gui.m_container;
            // Once per layout: resets the view, records the bottom offset and lowers the panel by
            // two cell spacings for the extra rows.
            if (!_hasOrigBottom)
            {
                _hasOrigBottom = true;
                try { grid.ResetView(); } catch { }
                _origBottom = panel.offsetMin;
                float extra = _extra = 2f * grid.m_elementSpace;
                _shrink = 0f;
                panel.offsetMin = new Vector2(panel.offsetMin.x, panel.offsetMin.y - extra);
                for (Transform t = grid.m_gridRoot.parent; t != null && t != panel.transform; t = t.parent)
                {
                    var rt = t as RectTransform;
                    // Ancestors between grid root and panel whose min and max y anchors coincide
                    // are lowered by the same amount and recorded.
                    if (rt != null && Mathf.Approximately(rt.anchorMin.y, rt.anchorMax.y))
                    {
                        _grown.Add(new KeyValuePair<RectTransform, Vector2>(rt, rt.offsetMin));
                        rt.offsetMin = new Vector2(rt.offsetMin.x, rt.offsetMin.y - extra);
                    }
                }
            }
            // Fitting runs on every call; the scrollbar is placed against the resulting layout.
            FitBottom(grid, panel);
            try { FixScrollbar(gui, grid); } catch (Exception e) { WarnOnce("스크롤바", e); }
        }

        // moves the panel's bottom edge so the last grid row keeps the same margin as the side;
        // on short screens the grown parts shrink back so the panel stays on screen
        private void FitBottom(InventoryGrid g, RectTransform panel)
        {
            IList els = G_elements == null ? null : G_elements(g);
            // Needs all 48 elements; every measurement below is in screen pixels.
            if (els == null || els.Count < VCols * VRows || g.m_gridRoot == null)
                return;
            var holder = g.m_gridRoot.parent as RectTransform;
            var firstEl = els[0] as Component;
            var lastEl = els[VCols * VRows - 1] as Component;
            Rect panelR, firstR, lastR, rootR, holderR;
            if (firstEl == null || lastEl == null || holder == null
                || !ScreenRect(panel, out panelR)
                || !ScreenRect(firstEl.transform as RectTransform, out firstR)
                || !ScreenRect(lastEl.transform as RectTransform, out lastR)
                || !ScreenRect(g.m_gridRoot, out rootR)
                || !ScreenRect(holder, out holderR))
                return;
            // span is the screen height from the first row's top to the last row's bottom; under
            // five cell heights the six rows are not laid out yet.
            float span = firstR.yMax - lastR.yMin;
            if (span < firstR.height * 5f)
                return;
            // Gap above the first row inside the grid root, capped at one cell; the side margin is
            // the first cell's distance from the panel's left edge, clamped to 2..60 px.
            float top = Mathf.Clamp(rootR.yMax - firstR.yMax, 0f, firstR.height);
            float margin = Mathf.Clamp(firstR.xMin - panelR.xMin, 2f, 60f);
            // Target screen y of the panel's bottom: the holder's top minus that gap, the rows and
            // one side margin.
            float want = holderR.yMax - top - span - margin;
            // scale is panel units per screen pixel; minBottom keeps the bottom 8 panel units
            // above the screen's bottom edge.
            float scale = panel.rect.height / Mathf.Max(1f, panelR.height);
            float minBottom = 8f / Mathf.Max(0.01f, scale);
            // over is how far the target falls below minBottom in pixels; shrink is that in panel
            // units. E.g. want -20 px, minBottom 10 px, scale 1.5 -> over 30, shrink 45.
            float over = Mathf.Max(0f, minBottom - want);
            float shrink = over > 0.5f ? over * scale : 0f;
            // A shrink change over half a unit gives the grown ancestors back up to _extra of
            // their lowering.
            bool changed = Mathf.Abs(shrink - _shrink) > 0.5f;
            if (changed)
            {
                foreach (var kv in _grown)
                {
                    if (kv.Key != null)
                        kv.Key.offsetMin = new Vector2(kv.Key.offsetMin.x, kv.Value.y - _extra + Mathf.Min(shrink, _extra));
                }
                _shrink = shrink;
            }
            if (over > 0.5f)
                want = minBottom;
            // Pixel distance to the target; within 1.5 px and no ancestor change it counts as a
            // steady check for the settling phase.
            float delta = want - panelR.yMin;
            if (Mathf.Abs(delta) < 1.5f && !changed)
            {
                _fitOk++;
                return;
            }
            _fitOk = 0;
            float y = panel.offsetMin.y + delta * scale;
            // Unless shrinking for a short screen, the bottom never rises above its original, so
            // the panel never ends up shorter than before.
            if (_hasOrigBottom && over <= 0.5f)
                y = Mathf.Min(y, _origBottom.y);
            panel.offsetMin = new Vector2(panel.offsetMin.x, y);
        }

        /// <summary>
        /// Camera for screen conversions: null for overlay canvases, the root canvas camera
        /// otherwise.
        /// </summary>
        private static Camera CamOf(RectTransform rt)
        {
            Canvas c = rt != null ? rt.GetComponentInParent<Canvas>() : null;
            if (c == null)
                return null;
            c = c.rootCanvas;
            if (c.renderMode == RenderMode.ScreenSpaceOverlay)
                return null;
            return c.worldCamera;
        }

        /// <summary>
        /// Moves the grid's scrollbar into the strip between the last column and the panel's right
        /// edge, spanning the overlap of grid holder and panel with 4 px and 6 px insets. The first
        /// time a bar is seen its layout is saved for RestoreScrollbar.
        /// </summary>
        private void FixScrollbar(InventoryGui gui, InventoryGrid g)
        {
            Scrollbar bar = g.m_scrollbar;
            if (bar == null || g.m_gridRoot == null)
                return;
            var rt = bar.transform as RectTransform;
            var parent = rt != null ? rt.parent as RectTransform : null;
            var holder = g.m_gridRoot.parent as RectTransform;
            if (rt == null || parent == null || holder == null)
                return;
            IList els = G_elements == null ? null : G_elements(g);
            if (els == null || els.Count < VCols)
                return;
            var lastCol = els[VCols - 1] as Component;
            Rect panelR, holderR, colR;
            if (lastCol == null || !ScreenRect(gui.m_container, out panelR) || !ScreenRect(holder, out holderR)
                || !ScreenRect(lastCol.transform as RectTransform, out colR))
                return;
            if (_sbFor != bar)
            {
                _sbFor = bar;
                _sbAMin = rt.anchorMin;
                _sbAMax = rt.anchorMax;
                _sbPivot = rt.pivot;
                _sbPos = rt.anchoredPosition;
                _sbSize = rt.sizeDelta;
            }
            // Parent units per screen pixel, turning the pixel height into sizeDelta.
            float scale = parent.rect.width / Mathf.Max(1f, ScreenW(parent));
            float width = Mathf.Max(8f, rt.rect.width);
            float x = (colR.xMax + panelR.xMax) / 2f;
            float top = Mathf.Min(holderR.yMax, panelR.yMax) - 4f;
            float bottom = Mathf.Max(holderR.yMin, panelR.yMin) + 6f;
            Camera cam = CamOf(parent);
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, new Vector2(x, (top + bottom) / 2f), cam, out local))
                return;
            // With anchors at the parent's bottom-left, anchoredPosition is measured from
            // rect.min, hence the subtraction.
            Vector2 pos = local - parent.rect.min;
            float height = (top - bottom) * scale;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            var size = new Vector2(width, Mathf.Max(20f, height));
            // Only moves or size changes over half a unit are written.
            if ((rt.anchoredPosition - pos).sqrMagnitude > 0.25f)
                rt.anchoredPosition = pos;
            if ((rt.sizeDelta - size).sqrMagnitude > 0.25f)
                rt.sizeDelta = size;
        }

        // the grid's ScrollRect is switched off; the scrollbar drives our virtual row offset instead
        private void SyncScrollbar(InventoryGrid g)
        {
            Scrollbar bar = g.m_scrollbar;
            if (bar == null)
                return;
            // Once per window, the ScrollRect loses vertical scrolling and its scrollbar link and
            // is pinned to the top; originals are kept. Without a scrollbar of its own, the grid's
            // bar and vertical scrolling are what restoring puts back.
            if (_srFor == null && g.m_gridRoot != null)
            {
                ScrollRect sr = g.m_gridRoot.GetComponentInParent<ScrollRect>();
                if (sr != null)
                {
                    _srFor = sr;
                    _srBar = sr.verticalScrollbar;
                    _srVertical = sr.vertical;
                    if (_srBar == null)
                    {
                        _srBar = bar;
                        _srVertical = true;
                    }
                    sr.verticalScrollbar = null;
                    sr.vertical = false;
                    sr.verticalNormalizedPosition = 1f;
                }
            }
            // The listener is added once per bar object.
            if (_sbHooked != bar)
            {
                _sbHooked = bar;
                bar.onValueChanged.AddListener(OnBar);
            }
            int max = MaxScrollRow;
            // The bar is rewritten only when the row or the maximum changed.
            if (max == _sbMax && _scrollRow == _sbRow)
                return;
            _sbMax = max;
            _sbRow = _scrollRow;
            _sbSetting = true;
            try
            {
                // One step per scroll position, e.g. max 7 gives 8 steps; handle size is the
                // visible share, e.g. 6 / 13 is about 0.46, at least 0.05.
                bar.numberOfSteps = max > 0 ? max + 1 : 0;
                bar.size = Mathf.Clamp((float)VRows / TotalRows, 0.05f, 1f);
                float t = max <= 0 ? 0f : (float)_scrollRow / max;
                // Inverted for bars running bottom-to-top or right-to-left, so row 0 sits at the
                // top end.
                bar.value = bar.direction != Scrollbar.Direction.TopToBottom && bar.direction != Scrollbar.Direction.LeftToRight ? 1f - t : t;
            }
            finally
            {
                _sbSetting = false;
            }
        }

        /// <summary>
        /// Ignores its own writes and any change when nothing scrolls; the value maps back to a
        /// row, e.g. max 7 and t 0.5 give RoundToInt(3.5) = 4.
        /// </summary>
        private void OnBar(float v)
        {
            if (_sbSetting || _sbHooked == null || _srFor == null)
                return;
            int max = MaxScrollRow;
            if (max == 0)
                return;
            Scrollbar bar = _sbHooked;
            float t = bar.direction != Scrollbar.Direction.TopToBottom && bar.direction != Scrollbar.Direction.LeftToRight ? 1f - v : v;
            ScrollTo(Mathf.RoundToInt(Mathf.Clamp01(t) * max));
        }

        /// <summary>
        /// Detaches the bar listener and gives the ScrollRect back its vertical settings; -1
        /// sentinels force a full resync next time.
        /// </summary>
        private void RestoreScrollRect()
        {
            if (_sbHooked != null)
            {
                try { _sbHooked.onValueChanged.RemoveListener(OnBar); } catch { }
                _sbHooked = null;
            }
            if (_srFor != null)
            {
                _srFor.vertical = _srVertical;
                _srFor.verticalScrollbar = _srBar;
            }
            _srFor = null;
            _srBar = null;
            _sbRow = -1;
            _sbMax = -1;
        }

        /// <summary>
        /// Falls back to 1 px so callers dividing by it stay finite.
        /// </summary>
        private static float ScreenW(RectTransform rt)
        {
            Rect r;
            return ScreenRect(rt, out r) ? r.width : 1f;
        }

        /// <summary>
        /// Puts back the layout saved by FixScrollbar, once per saved bar.
        /// </summary>
        private void RestoreScrollbar()
        {
            if (_sbFor == null)
                return;
            var rt = _sbFor.transform as RectTransform;
            if (rt != null)
            {
                rt.anchorMin = _sbAMin;
                rt.anchorMax = _sbAMax;
                rt.pivot = _sbPivot;
                rt.anchoredPosition = _sbPos;
                rt.sizeDelta = _sbSize;
            }
            _sbFor = null;
        }

        /// <summary>
        /// Frames the panel's top-left stayed still while shown without the slide; at exactly 3 the
        /// position is learned.
        /// </summary>
        private int _idleStable;

        private readonly Vector3[] _corners = new Vector3[4];
        private readonly Vector3[] _bc = new Vector3[4];
        private Vector3 _idleLast;
        /// <summary>
        /// Learned settled top-left corner in world space, the slide's resting target.
        /// </summary>
        private bool _hasRest;
        private Vector3 _restTL;
        /// <summary>
        /// Local offset added by the last LateTick; UndoSlide subtracts it so layout code measures
        /// the unshifted panel.
        /// </summary>
        private Vector3 _appliedLocal;
        private RectTransform _slideRt;
        private Vector3 _lastTL;
        /// <summary>
        /// Frames the corner stayed still while sliding; 3 steady frames mark the panel as settled.
        /// </summary>
        private int _stable;
        private bool _wasOpen;
        /// <summary>
        /// Start times of slide-in and slide-out; -1 means not started.
        /// </summary>
        private float _openT = -1f, _closeT = -1f;
        /// <summary>
        /// Slide-in and slide-out durations in seconds.
        /// </summary>
        private const float SlideTime = 0.2f;
        private const float CloseTime = 0.15f;
        private bool _slideOn;
        /// <summary>
        /// PlayerPrefs key for the rest position, stored as screen key, x fraction and y fraction
        /// of the root canvas.
        /// </summary>
        private const string PrefKey = "Meldador.ChestPanelRest";

        /// <summary>
        /// Learn the panel's settled position while something else holds it open (no own slide),
        /// so the next open can slide in to it.
        /// </summary>
        private void LearnRestIdle()
        {
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_container == null || !InventoryGui.IsVisible())
            {
                _idleStable = 0;
                return;
            }
            var rt = gui.m_container;
            rt.GetWorldCorners(_corners);
            Vector3 tl = _corners[1];
            // A move under 0.1 world units (0.01 squared) counts as steady.
            _idleStable = (tl - _idleLast).sqrMagnitude < 0.01f ? _idleStable + 1 : 0;
            _idleLast = tl;
            // Saved on the third steady frame only, not on every later one.
            if (_idleStable == 3)
            {
                // A different panel object means any stored offset belonged to the old one.
                if (_slideRt != rt) { _slideRt = rt; _appliedLocal = Vector3.zero; }
                _hasRest = true;
                _restTL = tl;
                SaveRest(rt, tl);
            }
        }

        /// <summary>
        /// Starts a slide-in. A new panel object loads its rest from PlayerPrefs; without a known
        /// rest _openT stays -1 and LateTick starts the clock once the panel has settled.
        /// </summary>
        internal void SlideBegin()
        {
            var gui = InventoryGui.instance;
            if (gui != null && gui.m_container != null && _slideRt != gui.m_container)
            {
                _slideRt = gui.m_container;
                _appliedLocal = Vector3.zero;
                _hasRest = LoadRest(_slideRt);
            }
            _slideOn = true;
            _wasOpen = true;
            _openT = !_hasRest ? -1f : Time.unscaledTime;
            _closeT = -1f;
            _stable = 0;
        }

        /// <summary>
        /// Removes the display offset before the slide stops, so the panel is left at its real
        /// position.
        /// </summary>
        internal void SlideEnd()
        {
            UndoSlide();
            _slideOn = false;
        }

        /// <summary>
        /// EaseIn is t squared; EaseOut is 1 - (1 - t) cubed, fast at first, e.g. EaseOut(0.5) =
        /// 0.875.
        /// </summary>
        private static float EaseIn(float t) { t = Mathf.Clamp01(t); return t * t; }
        private static float EaseOut(float t) { t = Mathf.Clamp01(t); float u = 1f - t; return 1f - u * u * u; }

        /// <summary>
        /// Safe to call repeatedly; the offset is zeroed after removal.
        /// </summary>
        internal void UndoSlide()
        {
            if (_slideRt != null && _appliedLocal != Vector3.zero)
                _slideRt.localPosition -= _appliedLocal; // undo last frame's display offset before the measurement below
            _appliedLocal = Vector3.zero;
        }

        // canvas bounds via corners -- rect.xMin/yMin alone is wrong unless pivot is at (0,0)
        private static bool CanvasRect(RectTransform rt, out Vector3 bl, out Vector3 size)
        {
            // Root canvas world bottom-left and size; false when the canvas is missing or
            // degenerate.
            bl = size = Vector3.zero;
            Canvas c = rt == null ? null : rt.GetComponentInParent<Canvas>(true);
            var root = c == null ? null : c.rootCanvas.transform as RectTransform;
            if (root == null) return false;
            Vector3[] k = _canvasCorners;
            root.GetWorldCorners(k);
            bl = k[0];
            size = k[2] - k[0];
            return Mathf.Abs(size.x) > 1f && Mathf.Abs(size.y) > 1f;
        }

        // a saved rest position only applies to the same resolution and UI scale
        private static string ScreenKey(RectTransform rt)
        {
            Canvas c = rt == null ? null : rt.GetComponentInParent<Canvas>(true);
            float s = c == null ? 1f : c.rootCanvas.scaleFactor;
            return Screen.width + "x" + Screen.height + "@" + s.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Stores the corner as fractions of the root canvas, e.g. x 480 on a canvas from 0 to 1920
        /// stores 0.25; written only when the value differs, errors ignored.
        /// </summary>
        private void SaveRest(RectTransform rt, Vector3 tl)
        {
            try
            {
                Vector3 b, s;
                if (!CanvasRect(rt, out b, out s))
                    return;
                string v = ScreenKey(rt) + ","
                    + ((tl.x - b.x) / s.x).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ","
                    + ((tl.y - b.y) / s.y).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                if (PlayerPrefs.GetString(PrefKey, "") != v)
                    PlayerPrefs.SetString(PrefKey, v);
            }
            catch { }
        }

        /// <summary>
        /// A wrong field count, another screen key or a parse failure returns false; z comes from
        /// the panel's current position.
        /// </summary>
        private bool LoadRest(RectTransform rt)
        {
            try
            {
                var pt = PlayerPrefs.GetString(PrefKey, "").Split(',');
                if (pt.Length != 3 || pt[0] != ScreenKey(rt))
                    return false;
                float fx = float.Parse(pt[1], System.Globalization.CultureInfo.InvariantCulture);
                float fy = float.Parse(pt[2], System.Globalization.CultureInfo.InvariantCulture);
                Vector3 b, s;
                if (!CanvasRect(rt, out b, out s))
                    return false;
                _restTL = new Vector3(b.x + fx * s.x, b.y + fy * s.y, rt.position.z);
                return true;
            }
            catch { return false; }
        }

        // slides the panel in from the left edge on open and out on close;
        // a display offset only, undone at the start of every frame
        public void LateTick()
        {
            // Without an active slide, only watch for a rest position.
            if (!_slideOn)
            {
                LearnRestIdle();
                return;
            }
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_container == null) { _slideOn = false; return; }
            var rt = gui.m_container;
            // A replaced panel drops the old offset and reloads its rest.
            if (_slideRt != rt) { _slideRt = rt; _appliedLocal = Vector3.zero; _hasRest = LoadRest(rt); }
            UndoSlide();
            // Hidden panel: nothing to move; the slide ends when neither owner still holds it
            // open.
            if (!rt.gameObject.activeInHierarchy)
            {
                if (!SlideOpen) _slideOn = false;
                return;
            }
            rt.GetWorldCorners(_corners);
            Vector3 tl = _corners[1];
            // Panel width from the top-left and top-right corners.
            float pw = Mathf.Abs(_corners[2].x - _corners[1].x);
            bool vis = InventoryGui.IsVisible();
            _stable = (tl - _lastTL).sqrMagnitude < 0.01f ? _stable + 1 : 0;
            _lastTL = tl;
            // Once the open panel is steady for three frames its position becomes the rest, saved
            // on the third frame and whenever it moved.
            if (vis && SlideOpen && _stable >= 3)
            {
                if (!_hasRest || _openT < 0f)
                    if (_openT < 0f) _openT = Time.unscaledTime;
                // store the settled position every time it actually moves
                bool need = !_hasRest || (tl - _restTL).sqrMagnitude >= 0.01f;
                _hasRest = true;
                _restTL = tl;
                if (_stable == 3 || need)
                    SaveRest(rt, tl);
            }
            // The frame the owners let go starts the slide-out clock.
            if (_wasOpen && !SlideOpen) { _wasOpen = false; _closeT = Time.unscaledTime; }

            // p is 1 at rest and 0 fully off to the left: opening eases 0 to 1 over 0.2 s, closing
            // falls 1 to 0 over 0.15 s; an unstarted clock gives 0.
            float p;
            if (SlideOpen)
                p = _openT < 0f ? 0f : EaseOut((Time.unscaledTime - _openT) / SlideTime);
            else
                p = _closeT < 0f ? 0f : 1f - EaseIn((Time.unscaledTime - _closeT) / CloseTime);
            if (!_hasRest) p = 0f;  // no rest position to return to; leave it wherever it is and don't move it off-screen
            // Already at rest: no offset this frame.
            if (p >= 0.999f && Mathf.Abs(tl.y - _restTL.y) < 0.5f && Mathf.Abs(tl.x - _restTL.x) < 0.5f)
                return;

            // Canvas left edge, one panel width left of the panel when no canvas is found.
            float canvasLeft = tl.x - pw;
            var canvas = rt.GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                var root = canvas.rootCanvas.transform as RectTransform;
                if (root != null) { Vector3[] rc = _canvasCorners; root.GetWorldCorners(rc); canvasLeft = rc[0].x; }
            }
            Vector3 start = _hasRest ? new Vector3(_restTL.x, _restTL.y, tl.z) : tl;
            // The button column hangs outside the panel, so the travel width includes it.
            float rightEdge = _corners[2].x;
            for (int i = 0; i < _barBtn.Length; i++)
                if (_barBtn[i] != null && _barBtn[i].gameObject.activeInHierarchy)
                {
                    ((RectTransform)_barBtn[i].transform).GetWorldCorners(_bc);
                    rightEdge = Mathf.Max(rightEdge, _bc[2].x);
                }
            float panelW = Mathf.Max(pw, rightEdge - tl.x);
            // Distance to push fully off-screen: rest to canvas left edge, plus panel and buttons,
            // plus 10%. E.g. rest x 300, canvas left 0, width 600 -> 960; at p 0.5 the panel sits
            // 480 left of rest.
            float wDist = start.x - canvasLeft + panelW + pw * 0.1f;

            Vector3 want = new Vector3(start.x - wDist * (1f - p), start.y, tl.z);
            Vector3 world = want - tl;
            var par = rt.parent;
            // The world offset becomes the parent's local space before it is added to
            // localPosition.
            Vector3 local = par == null ? world : par.InverseTransformVector(world);
            rt.localPosition += local;
            _appliedLocal = local;
        }

        /// <summary>
        /// Undoes GrowPanel and the scrollbar changes; the swapped prefab and spacing go back only
        /// when restorePrefab is set, which RestoreVanilla passes for a real container.
        /// </summary>
        private void ShrinkPanel(bool restorePrefab)
        {
            try { RestoreScrollbar(); } catch { }
            try { RestoreScrollRect(); } catch { }
            foreach (var kv in _grown)
                if (kv.Key != null) kv.Key.offsetMin = kv.Value;
            _grown.Clear();
            var gui = InventoryGui.instance;
            if (_hasOrigBottom && gui != null && gui.m_container != null) gui.m_container.offsetMin = _origBottom;
            _hasOrigBottom = false;
            if (restorePrefab && _swappedGrid != null)
            {
                _swappedGrid.m_elementPrefab = _origPrefab;
                _swappedGrid.m_elementSpace = _origSpace;
                if (F_gridWidth != null) F_gridWidth.SetValue(_swappedGrid, -1);
                _swappedGrid = null;
            }
        }

        /// <summary>
        /// The weight label's parent when that is not the panel itself, so the whole weight area
        /// hides; otherwise the label.
        /// </summary>
        internal static GameObject WeightBox(InventoryGui gui)
        {
            if (gui.m_containerWeight == null)
                return null;
            Transform t = gui.m_containerWeight.transform;
            if (t.parent != null && gui.m_container != null && t.parent != gui.m_container.transform)
                return t.parent.gameObject;
            return t.gameObject;
        }

        /// <summary>
        /// Builds and lays out the panel additions. A new gui instance first drops every cached UI
        /// reference. Then the panel is grown, vanilla buttons and weight area hidden, and the bar
        /// buttons created once from a vanilla button, shown, labelled and laid out.
        /// </summary>
        private void EnsureExtras(InventoryGui gui)
        {
            if (_extrasFor != gui)
            {
                _extrasFor = gui;
                _stationLine = null;
                _grown.Clear();
                _hasOrigBottom = false;
                _sbFor = null; _srFor = null; _srBar = null; _sbHooked = null; _sbRow = -1; _sbMax = -1;
                for (int i = 0; i < 3; i++) { _barBtn[i] = null; _barTxt[i] = null; }
            }
            try { GrowPanel(gui); } catch (Exception e) { WarnOnce("패널 크기", e); }
            if (gui.m_container == null) return;

            // vanilla whole-pile buttons hide while ours is open
            if (gui.m_takeAllButton != null && gui.m_takeAllButton.gameObject.activeSelf)
                gui.m_takeAllButton.gameObject.SetActive(false);
            if (gui.m_stackAllButton != null && gui.m_stackAllButton.gameObject.activeSelf)
                gui.m_stackAllButton.gameObject.SetActive(false);
            _vanillaBtnHidden = true;
            // whole weight/capacity area: turns off whichever GameObject the label lives under
            GameObject wb = WeightBox(gui);
            if (wb != null && wb.activeSelf) wb.SetActive(false);

            // the bar buttons are copies of the vanilla StackAll/TakeAll button
            var baseBtn = gui.m_stackAllButton ?? gui.m_takeAllButton;
            if (baseBtn != null && _barBtn[0] == null)
            {
                // Each handler checks IsOpen, since the buttons stay alive after a close.
                _barBtn[0] = MakeBarButton(gui, baseBtn, "Meldador_Take", () => { if (IsOpen) QuickTakeFromOpened(); }, out _barTxt[0]);
                _barBtn[1] = MakeBarButton(gui, baseBtn, "Meldador_Deposit", () => { if (IsOpen) DepositAllClicked(); }, out _barTxt[1]);
                _barBtn[2] = MakeBarButton(gui, baseBtn, "Meldador_Sort", () => { if (IsOpen) SortClicked(); }, out _barTxt[2]);
            }
            for (int i = 0; i < 3; i++)
                if (_barBtn[i] != null && !_barBtn[i].gameObject.activeSelf)
                    _barBtn[i].gameObject.SetActive(true);

            SetText(_barTxt[0], "보충");
            // Label follows the undo state, switching between take back and deposit all.
            SetText(_barTxt[1], UndoReady ? "다시 꺼내기" : "전부 넣기");
            SetText(_barTxt[2], "상자 정리");

            if (StationLineEnabled && _stationLine == null && gui.m_containerName != null)
            {
                GameObject line = UnityEngine.Object.Instantiate(gui.m_containerName.gameObject, gui.m_container);
                line.name = "Meldador_StationLine";
                foreach (var c in line.GetComponents<Component>())
                    if (c != null && !(c is Transform) && !(c is CanvasRenderer) && !(c is TMPro.TMP_Text))
                        UnityEngine.Object.Destroy(c);
                _stationLine = line.GetComponent<TMPro.TMP_Text>();
                if (_stationLine != null)
                {
                    _stationLine.fontStyle = TMPro.FontStyles.Normal;
                    _stationLine.enableAutoSizing = false;
                    _stationLine.fontSize = Mathf.Clamp(gui.m_containerName.fontSize * 0.55f, 12f, 16f);
                    _stationLine.alignment = TMPro.TextAlignmentOptions.TopLeft;
                    _stationLine.textWrappingMode = TMPro.TextWrappingModes.Normal;
                    _stationLine.overflowMode = TMPro.TextOverflowModes.Overflow;
                    _stationLine.richText = true;
                    _stationLine.raycastTarget = false;
                }
            }

            LayoutBar(gui);
            if (_stationLine != null)
            {
                bool show = StationLineEnabled && CraftActive;
                if (_stationLine.gameObject.activeSelf != show) _stationLine.gameObject.SetActive(show);
                if (show) _stationLine.text = StationLine();
            }
        }

        /// <summary>Only writes when the text actually changed.</summary>
        private static void SetText(TMPro.TMP_Text t, string s)
        {
            // Null labels are ignored.
            if (t == null) return;
            if (t.text != s)
                t.text = s;
        }

        /// <summary>
        /// Hands the panel back: stops the slide, sets the game's first-update flag so the next
        /// update counts as the first, and shrinks the panel. Buttons and weight area are restored
        /// only when they belong to this gui.
        /// </summary>
        internal void RestoreVanilla(InventoryGui gui, bool realContainer)
        {
            if (gui == null) return;
            try { SlideEnd(); } catch { }
            if (realContainer)
            {
                try { SpawnPicker.UnfitPanel(); } catch { }
            }
            try
            {
                if (F_firstContainerUpdate != null)
                    F_firstContainerUpdate.SetValue(gui, true);
            }
            catch { }
            try { ShrinkPanel(realContainer); } catch { }
            if (_extrasFor != gui) return;
            if (_vanillaBtnHidden)
            {
                GameObject wb = WeightBox(gui);
                if (wb != null) wb.SetActive(true);
                if (gui.m_takeAllButton != null) gui.m_takeAllButton.gameObject.SetActive(true);
                if (gui.m_stackAllButton != null) gui.m_stackAllButton.gameObject.SetActive(true);
                _vanillaBtnHidden = false;
            }
            for (int i = 0; i < 3; i++)
                if (_barBtn[i] != null)
                    _barBtn[i].gameObject.SetActive(false);
            if (_stationLine != null)
                _stationLine.gameObject.SetActive(false);
        }

        // SetupDragItem(null,...) is the stock way to cancel a drag
        private static void CancelDrag(InventoryGui gui)
        {
            // The drag is cleared before any chest work starts.
            M_setupDrag.Invoke(gui, new object[] { null, null, 1 });
        }

        /// <summary>
        /// Key of the virtual cell a drag started from, read when the drag is dropped on the player
        /// grid.
        /// </summary>
        private string _dragKey;
        /// <summary>
        /// True only during ShowVanilla's Show call.
        /// </summary>
        private bool _showingSelf;

        // true while the last deposit all can still be taken back
        internal bool UndoReady { get { return _undo != null; } }
        internal bool ShowingSelf { get { return _showingSelf; } }
        internal Inventory Virtual { get { return _vinv; } }

        // handles a click on either grid while the virtual panel is shown; true when the click was consumed
        internal bool HandleSelected(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            // The game's drag state is read by reflection at the start.
            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null || _vinv == null || grid == null)
                return false;
            Inventory pinv = localPlayer.GetInventory();
            InventoryGrid contGrid = ContainerGrid(gui);
            var dragGo = F_dragGo.GetValue(gui) as GameObject;
            var dragItem = F_dragItem.GetValue(gui) as ItemDrop.ItemData;
            var dragInv = DragInv(gui);
            int dragAmount = (int)F_dragAmount.GetValue(gui);
            // Click on the virtual grid.
            if (grid == contGrid)
            {
                // A drop on the virtual grid always ends the drag; only a drag of an item still in
                // the player's inventory is deposited, with the dragged amount.
                if (dragGo != null)
                {
                    // deposit only when the drag came from the player's own inventory
                    if (dragInv == pinv && dragItem != null && pinv.ContainsItem(dragItem))
                    {
                        CancelDrag(gui);
                        Deposit(dragItem, Mode.Stack, dragAmount);
                    }
                    else
                    {
                        CancelDrag(gui);
                    }
                    _dirty = true;
                    return true;
                }
                if (item == null) return true;
                string vkey = KeyOfVirtual(item);
                if (vkey == null) return true;

                // One click handles at most one stack, e.g. a total of 230 with max 50 offers 50.
                int vmax = Math.Max(1, item.m_shared.m_maxStackSize);
                int avail = Math.Min(item.m_stack, vmax);
                switch (mod)
                {
                    // Split drags half of that, rounded up: 50 -> 25, 1 -> 1.
                    case InventoryGrid.Modifier.Split:
                        int half = Math.Max(1, (avail + 1) / 2);
                        _dragKey = vkey;
                        M_setupDrag.Invoke(gui, new object[] { item, _vinv, half });
                        return true;
                    case InventoryGrid.Modifier.Move:
                        Take(vkey, Mode.Stack);
                        _dirty = true;
                        return true;
                    // Drop does nothing on virtual cells but still consumes the click.
                    case InventoryGrid.Modifier.Drop:
                        return true;
                    // A plain click picks up the clone as a drag of one stack; nothing leaves the
                    // chests until it is dropped.
                    default:
                        _dragKey = vkey;
                        M_setupDrag.Invoke(gui, new object[] { item, _vinv, avail });
                        return true;
                }
            }
            // Click on the player grid.
            if (grid == gui.m_playerGrid)
            {
                // Dropping a virtual drag: on an equipment-slot row only equipable items are used
                // from a chest; elsewhere the amount is placed into the clicked cell.
                if (dragGo != null && dragInv == _vinv)
                {
                    string key = _dragKey ?? KeyOfVirtual(dragItem);
                    CancelDrag(gui);
                    if (key != null && dragItem != null &&
                        Equip.Api.IsSlotCell(pinv, pos.y))
                    {
                        if (dragItem.IsEquipable())
                            UseFromChest(key);
                    }
                    else if (key != null && dragItem != null)
                    {
                        // a split drag keeps its custom count, so place through an explicit HeldItem
                        _held = new HeldItem { Key = key, Sample = dragItem, Amount = Math.Max(1, dragAmount) };
                        ValidateHeld();
                        if (_held != null)
                            PlaceFromChest(pos.x, pos.y);
                        _held = null;
                    }
                    _dragKey = null;
                    _dirty = true;
                    return true;
                }
                // A move click on an own item deposits it.
                if (dragGo == null && item != null && mod == InventoryGrid.Modifier.Move)
                {
                    Deposit(item, Mode.Stack);
                    _dirty = true;
                    return true;
                }
            }
            return false;
        }

        // ctrl + right-click: take or deposit half of the stack (at least one)
        internal bool CtrlRightHalf(InventoryGui gui, InventoryGrid grid, Vector2i pos)
        {
            // Half rounded up, e.g. 7 -> 4; on the virtual grid the amount is first capped at one
            // stack.
            if (_vinv == null || grid == null) return false;
            var player = Player.m_localPlayer;
            if (player == null) return false;
            if (grid == ContainerGrid(gui))
            {
                var vitem = _vinv.GetItemAt(pos.x, pos.y);
                string vkey = vitem == null ? null : KeyOfVirtual(vitem);
                if (vkey == null) return true;
                int vmax = Math.Min(vitem.m_stack, Math.Max(1, vitem.m_shared.m_maxStackSize));
                Take(vkey, Mode.Stack, Math.Max(1, (vmax + 1) / 2));
                _dirty = true;
                return true;
            }
            if (grid == gui.m_playerGrid)
            {
                var citem = player.GetInventory().GetItemAt(pos.x, pos.y);
                // Empty or equipped cells consume the click without moving anything.
                if (citem == null || player.IsItemEquiped(citem)) return true;
                Deposit(citem, Mode.Stack, Math.Max(1, (citem.m_stack + 1) / 2));
                _dirty = true;
                return true;
            }
            return false;
        }

        internal bool HandleRightClick(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Any right click on the virtual grid is consumed; on a virtual item it uses or equips
            // it straight from a chest.
            if (_vinv == null || grid == null || grid != ContainerGrid(gui))
                return false;
            string key = KeyOfVirtual(item);
            if (key != null)
            {
                UseFromChest(key);
                _dirty = true;
            }
            return true;
        }

        // the search box: about as tall as the upgrade tab, never taller than the bar buttons
        internal static float SearchBoxHeight(InventoryGui gui, float buttonH)
        {
            // 85% of the upgrade tab's height capped by the button height, e.g. tab 40 px and
            // button 30 -> min(34, 30) = 30; without a usable tab, 75% of the button height.
            var tab = gui != null && gui.m_tabUpgrade != null ? gui.m_tabUpgrade.transform as RectTransform : null;
            Rect r;
            if (tab != null && ScreenRect(tab, out r) && r.height > 8f)
                return Mathf.Round(Mathf.Min(r.height * 0.85f, buttonH > 0f ? buttonH : r.height));
            return Mathf.Round(buttonH * 0.75f);
        }

        public void OnGUI()
        {
            // Draws the IMGUI search field beside the panel, level with the top slot of the button
            // column, and tracks its focus in SearchFocused.
            if (!IsOpen)
            {
                SearchFocused = false;
                return;
            }

            // painting after the panel closes (e.g. the build menu just opened) would grab the mouse
            var gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible() || gui.m_container == null || !gui.m_container.gameObject.activeInHierarchy)
            {
                SearchFocused = false;
                return;
            }

            // faded or hidden panels: don't draw the search box over them
            int frame = Time.frameCount;
            // The CanvasGroup alpha product is computed once per frame and reused.
            float alpha;
            if (frame == _alphaFrame)
            {
                alpha = _alpha;
            }
            else
            {
                alpha = 1f;
                _cgTmp.Clear();
                gui.m_container.GetComponentsInParent<CanvasGroup>(false, _cgTmp);
                for (int ci = 0; ci < _cgTmp.Count; ci++) alpha *= _cgTmp[ci].alpha;
                _cgTmp.Clear();
                _alpha = alpha;
                _alphaFrame = frame;
            }
            // Below 0.6 the box is not drawn and focus is dropped.
            if (alpha < 0.6f)
            {
                SearchFocused = false;
                return;
            }

            Rect sr;
            if (!ScreenRect(gui.m_container, out sr))
                return;
            // Screen pixels per panel unit, scaling button sizes to GUI pixels.
            float s = sr.width / Mathf.Max(1f, gui.m_container.rect.width);
            var firstBtn = gui.m_stackAllButton != null ? gui.m_stackAllButton.transform as RectTransform : null;
            float baseH = (firstBtn != null && firstBtn.rect.height > BarTop) ? firstBtn.rect.height : 34f;
            float h = baseH * s;
            float w = Mathf.Max(firstBtn == null ? 0f : firstBtn.rect.width, 150f) * s;
            // level with the first button slot of the bar, vertically centered
            float boxH = SearchBoxHeight(gui, h);
            // GUI y counts from the top, hence Screen.height - yMax; the box is centred in the
            // first slot.
            var r = new Rect(sr.xMax + BarGap * s,
                             Screen.height - sr.yMax + BarTop * s + (h - boxH) * 0.5f, w, boxH);
            // a tooltip over the box: skip painting then
            if (!SearchFocused && TooltipCovers(r)) return;
            UiSkin.Ensure();
            if (_field == null)
            {
                _field = new GUIStyle(UiSkin.FieldStyle);
                _ph = new GUIStyle(UiSkin.Placeholder);
                _ph.fontStyle = FontStyle.Normal;
            }
            var f = _field;
            // Font size 55% of the box height, 11 to 22.
            int sz = Mathf.Clamp(Mathf.RoundToInt(boxH * 0.55f), 11, 22);
            _ph.fontSize = sz;
            f.fontSize = sz;
            Event e = Event.current;
            var oldColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.SetNextControlName("meldador_search");
            // At most 40 characters.
            _search = GUI.TextField(r, _search ?? "", 40, _field);
            bool focused = GUI.GetNameOfFocusedControl() == "meldador_search";
            if (string.IsNullOrEmpty(_search) && !focused)
                GUI.Label(r, "아이템 검색…", _ph);
            GUI.color = oldColor;
            // consume confirm/dismiss keys here (the game's Return would open chat)
            if (focused && e.type == EventType.KeyDown &&
                (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Return
                 || e.keyCode == KeyCode.KeypadEnter || e.keyCode == KeyCode.Tab))
            {
                GUI.FocusControl(null);
                e.Use();
                focused = false;
            }
            // Clicking outside the box drops focus.
            if (focused && e.type == EventType.MouseDown && !r.Contains(e.mousePosition))
            {
                GUI.FocusControl(null);
                focused = false;
            }
            // IME on while typing into the box
            if (focused != SearchFocused)
            {
                try { Input.imeCompositionMode = focused ? IMECompositionMode.On : IMECompositionMode.Auto; }
                catch { }
            }
            SearchFocused = focused;
        }

        // ---- repair -----------------------------------------------------------------------

        // cached: ObjectDB.GetRecipe walks every recipe
        private static Recipe RecipeOf(ItemDrop.ItemData item)
        {
            // Cached by shared item name; a cached null means no recipe, and a cached recipe is
            // returned only while its item name still matches.
            ObjectDB db = ObjectDB.instance;
            if (db == null || item == null || item.m_shared == null)
                return null;
            if (!ReferenceEquals(db, _recipeDb) || db.m_recipes == null || db.m_recipes.Count != _recipeCount)
            {
                _recipeOf.Clear();
                _recipeDb = db;
                _recipeCount = db.m_recipes == null ? -1 : db.m_recipes.Count;
            }
            string name = item.m_shared.m_name;
            if (name == null)
                return db.GetRecipe(item);
            Recipe r;
            if (_recipeOf.TryGetValue(name, out r))
            {
                // ReferenceEquals tests a stored null without Unity's overloaded equality.
                if (ReferenceEquals(r, null))
                    return null;
                if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == name)
                    return r;
            }
            r = db.GetRecipe(item);
            _recipeOf[name] = r;
            return r;
        }

        private static bool CanRepairAt(ItemDrop.ItemData item, CraftingStation st, out string why)
        {
            return CanRepairAt(item, st, true, out why);
        }

        private static bool CanRepairAt(ItemDrop.ItemData item, CraftingStation st, bool wantWhy, out string why)
        {
            // Checks in order: repairable flag, a recipe with some station, a given station,
            // station match, level. Any station passes for items from an earlier world level;
            // levels above 4 count as 4. The reason text is built only when wantWhy.
            why = null;
            if (item == null || item.m_shared == null || !item.m_shared.m_canBeReparied)
            {
                if (wantWhy) why = "수리할 수 없는 아이템";
                return false;
            }
            Recipe recipe = RecipeOf(item);
            if (recipe == null || (recipe.m_craftingStation == null && recipe.m_repairStation == null))
            {
                if (wantWhy) why = "수리할 수 없는 아이템";
                return false;
            }
            if (st == null)
            {
                if (wantWhy) why = ContainerAccess.Localize((recipe.m_repairStation ?? recipe.m_craftingStation).m_name) + " 없음";
                return false;
            }
            bool atRepair = recipe.m_repairStation != null && recipe.m_repairStation.m_name == st.m_name;
            bool atCraft = recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == st.m_name;
            if (!atRepair && !atCraft && item.m_worldLevel >= Game.m_worldLevel)
            {
                if (wantWhy) why = ContainerAccess.Localize((recipe.m_repairStation ?? recipe.m_craftingStation).m_name) + " 없음";
                return false;
            }
            int level = 1;
            try { level = st.GetLevel(true); } catch { }
            if (Mathf.Min(level, 4) < recipe.m_minStationLevel)
            {
                if (wantWhy) why = ContainerAccess.Localize(st.m_name) + " Lv" + recipe.m_minStationLevel + " 필요";
                return false;
            }
            return true;
        }

        private CraftingStation RepairStationFor(ItemDrop.ItemData item, out string why)
        {
            // First station able to repair wins. Otherwise the reason prefers a level shortfall
            // over a missing station, and if one of the item's own stations exists but is
            // unusable, its unusable reason is returned instead.
            why = null;
            string best = null;
            foreach (CStation c in _stationList)
            {
                if (c.Best == null) continue;
                string w;
                if (CanRepairAt(item, c.Best, out w))
                    return c.Best;
                if (best == null || (w != null && w.Contains("Lv")))
                    best = w;
            }
            string none;
            CanRepairAt(item, null, out none);
            why = best == null || !best.Contains("Lv") ? none : best;
            Recipe recipe = RecipeOf(item);
            if (recipe != null)
            {
                foreach (CraftingStation st in new CraftingStation[] { recipe.m_repairStation, recipe.m_craftingStation })
                {
                    CStation c;
                    if (st != null && _stations.TryGetValue(st.m_name, out c) && c.Best == null)
                        return Fail(out why, c.Name + " " + (c.Why ?? "사용 불가"));
                }
            }
            return null;
        }

        private static CraftingStation Fail(out string why, string s)
        {
            why = s;
            return null;
        }

        private static bool RepairItem(Player p, ItemDrop.ItemData item, CraftingStation st, bool effects)
        {
            // Full durability returns false; the crafting skill rises by the missing fraction,
            // e.g. 30 of 120 durability raises it by 0.75.
            if (p == null || item == null || st == null)
                return false;
            string why;
            if (!CanRepairAt(item, st, out why))
                return false;
            float max = item.GetMaxDurability();
            if (item.m_durability >= max)
                return false;
            p.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / max);
            item.m_durability = max;
            if (effects && st.m_repairItemDoneEffects != null)
                st.m_repairItemDoneEffects.Create(st.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            return true;
        }

        private int RepairAll(Player p, bool showMsg)
        {
            // Repairs every worn item at its station without per-item effects, then plays one
            // effect at the last station used; a copy of the worn list is iterated.
            if (p == null)
                return 0;
            _wornTmp.Clear();
            p.GetInventory().GetWornItems(_wornTmp);
            int count = 0;
            CraftingStation last = null;
            foreach (ItemDrop.ItemData it in _wornTmp.ToArray())
            {
                string why;
                CraftingStation st = RepairStationFor(it, out why);
                if (st != null && RepairItem(p, it, st, false))
                {
                    count++;
                    last = st;
                }
            }
            if (count > 0)
            {
                try { last.m_repairItemDoneEffects.Create(last.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID)); }
                catch { }
            }
            _craftPanelDirty = true;
            return count;
        }

        private void AutoRepairOnOpen(Player p)
        {
            try
            {
                // Needs crafting, the player module and auto-repair all switched on; stations are
                // scanned first if Open did not.
                if (p == null || !Plugin.CraftEnabled.Value
                    || PlayerModule.PlayerOn == null || !PlayerModule.PlayerOn.Value
                    || PlayerModule.AutoRepair == null || !PlayerModule.AutoRepair.Value
                    || ObjectDB.instance == null)
                    return;
                if (_stationList.Count == 0)
                {
                    ScanStations(p);
                    _stationNext = Time.time + 2f;
                }
                RepairAll(p, false);
            }
            catch (Exception e)
            {
                Plugin.Warn("통합 창 자동 수리: " + e.Message);
            }
        }

        internal bool CanRepairNearby(ItemDrop.ItemData item)
        {
            foreach (CStation c in _stationList)
            {
                string why;
                if (c.Best != null && CanRepairAt(item, c.Best, false, out why))
                    return true;
            }
            return false;
        }

        internal void RepairOneNearby(bool effects)
        {
            // Repairs the first worn item that can be repaired here, with effects and a centre
            // message; otherwise reports that nothing is left.
            Player p = Player.m_localPlayer;
            if (p == null)
                return;
            _wornTmp.Clear();
            p.GetInventory().GetWornItems(_wornTmp);
            foreach (ItemDrop.ItemData it in _wornTmp.ToArray())
            {
                string why;
                CraftingStation st = RepairStationFor(it, out why);
                if (st != null && RepairItem(p, it, st, effects))
                {
                    p.Message(MessageHud.MessageType.Center, ContainerAccess.Localize(it.m_shared.m_name) + " 수리됨", 0, null, false);
                    return;
                }
            }
            p.Message(MessageHud.MessageType.Center, "No more item to repair", 0, null, false);
        }

        internal bool HaveRepairableNearby()
        {
            // True when any worn item could be repaired at a nearby usable station.
            Player p = Player.m_localPlayer;
            if (p == null)
                return false;
            _wornTmp.Clear();
            p.GetInventory().GetWornItems(_wornTmp);
            foreach (ItemDrop.ItemData it in _wornTmp)
            {
                if (CanRepairNearby(it))
                    return true;
            }
            return false;
        }

        // ---- chest ownership queue -------------------------------------------------------

        // runs act once every chest is owned locally (or the acquire timed out)
        internal void WithChests(List<Container> chests, Action act)
        {
            // Deduplicated valid chests, each asked to become owned. Runs at once only when all
            // are owned and nothing is queued, keeping order with earlier ops; otherwise queued
            // with a 1.5 s deadline and the current session.
            var list = new List<Container>();
            if (chests != null)
            {
                foreach (Container c in chests)
                {
                    if (c != null && ContainerAccess.IsValid(c) && !list.Contains(c))
                        list.Add(c);
                }
            }
            bool ready = true;
            foreach (Container c in list)
            {
                if (!ContainerAccess.EnsureOwned(c))
                    ready = false;
            }
            if (ready && _ops.Count == 0)
            {
                RunOp(list, act);
                return;
            }
            _ops.Add(new PendingOp { Chests = list, Act = act, Start = Time.time, Deadline = Time.time + AcquireTimeout, Session = _session });
        }

        private void TickOps()
        {
            // Processes the queue head while it is ready: stale sessions are dropped; an op is
            // ready at its deadline or when each valid chest is owned or was refused since the op
            // started. An unready head blocks all behind it.
            while (_ops.Count > 0)
            {
                PendingOp op = _ops[0];
                if (op.Session != _session)
                {
                    _ops.RemoveAt(0);
                    continue;
                }
                bool ready = Time.time >= op.Deadline;
                if (!ready)
                {
                    ready = true;
                    foreach (Container c in op.Chests)
                    {
                        if (c != null && ContainerAccess.IsValid(c) && !ContainerAccess.StillOwned(c) && !(ContainerAccess.DeniedAt(c) >= op.Start))
                        {
                            ready = false;
                            break;
                        }
                    }
                }
                if (!ready)
                    break;
                _ops.RemoveAt(0);
                RunOp(op.Chests, op.Act);
            }
        }

        private void RunOp(List<Container> chests, Action act)
        {
            // Owned chests are refreshed before the action and the view marked dirty after;
            // exceptions are logged and not rethrown.
            foreach (Container c in chests)
            {
                if (ContainerAccess.IsValid(c) && ContainerAccess.StillOwned(c))
                    ContainerAccess.Refresh(c);
            }
            try
            {
                act();
            }
            catch (Exception e)
            {
                Debug.LogError("[Meldador 상자] " + e);
            }
            _dirty = true;
        }

        private static List<Container> Owned(List<Container> list)
        {
            // The subset of list still owned locally, in the same order.
            var owned = new List<Container>();
            foreach (Container c in list)
            {
                if (ContainerAccess.StillOwned(c))
                    owned.Add(c);
            }
            return owned;
        }

        private ItemDrop.ItemData SampleOf(string key)
        {
            // Prefers the entry's sample, then scans the opened chests; null when no chest has the
            // key.
            foreach (Entry e in _entries)
            {
                if (e.Key == key)
                    return e.Sample;
            }
            foreach (Container c in _opened)
            {
                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (ContainerAccess.HasKey(it, key))
                        return it;
                }
            }
            return null;
        }

        // nearest chests holding the key, until they cover amount
        private List<Container> ChestsWithKey(string key, int amount)
        {
            // Walks _opened nearest first and stops once the summed stacks reach amount; e.g. want
            // 100 with chests holding 60, 30 and 50 picks all three.
            var list = new List<Container>();
            long total = 0;
            foreach (Container c in _opened)
            {
                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                int n = 0;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (ContainerAccess.HasKey(it, key))
                        n += it.m_stack;
                }
                if (n > 0)
                {
                    list.Add(c);
                    total += n;
                    if (total >= amount)
                        break;
                }
            }
            return list;
        }

        // chests already holding the item, plus up to two with free slots
        private List<Container> DepositTargets(ItemDrop.ItemData item)
        {
            // Spare chests are the first two lacking the item with an empty slot, in _opened
            // order.
            var list = new List<Container>();
            int spare = 0;
            foreach (Container c in _opened)
            {
                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                if (ChestIndex.Has(inv, item.m_shared.m_name))
                {
                    list.Add(c);
                }
                else if (spare < 2 && inv.GetEmptySlots() > 0)
                {
                    list.Add(c);
                    spare++;
                }
            }
            return list;
        }

        // ---- crafting from chests -----------------------------------------------------------

        // a craft that needs chest materials waits until those chests are owned, then runs DoCrafting itself
        internal void OnCraftStarted(InventoryGui gui)
        {
            // Only while open with a pool; a negative craft timer ends it here.
            if (!IsOpen || _pool == null || F_gRecipe == null)
                return;
            try
            {
                if (F_craftTimer != null && CraftTimer(gui) < 0f)
                    return;
            }
            catch { }
            var recipe = F_gRecipe.GetValue(gui) as Recipe;
            if (recipe == null)
                return;
            var upgrade = F_gUpgrade != null ? F_gUpgrade.GetValue(gui) as ItemDrop.ItemData : null;
            // Upgrades ask for the next quality and one item, e.g. upgrading quality 2 asks for
            // quality 3; the multi-craft amount applies only to new items.
            int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
            bool multi = F_gMulti != null && (bool)F_gMulti.GetValue(gui);
            int amount = upgrade != null || !multi ? 1 : Math.Max(1, gui.m_multiCraftAmount);
            List<Container> chests = _pool.ChestsToAcquire(recipe, quality, amount);
            // No chests to acquire leaves the game's craft alone.
            if (chests.Count == 0)
                return;
            _craftWaiting = true;
            _craftDeferred = false;
            _craftWaitSession = _session;
            // The token makes only the newest request act.
            int token = ++_craftToken;
            WithChests(chests, () =>
            {
                if (token != _craftToken)
                    return;
                bool deferred = _craftDeferred;
                _craftWaiting = false;
                _craftDeferred = false;
                // DoCrafting runs here only when the game's craft was deferred meanwhile and the
                // same session is still open.
                if (!deferred || !IsOpen || _craftWaitSession != _session)
                    return;
                Player p = Player.m_localPlayer;
                InventoryGui g = InventoryGui.instance;
                if (p == null || g == null || M_gDoCrafting == null)
                    return;
                try
                {
                    M_gDoCrafting.Invoke(g, new object[] { p });
                }
                catch (Exception e)
                {
                    Plugin.Warn("제작 실행 실패: " + (e.InnerException ?? e).Message);
                }
            });
        }

        internal bool DeferDoCrafting()
        {
            // True holds back a craft while a chest wait of this session is pending and marks it
            // for the op to run; otherwise any wait is cleared.
            if (!_craftWaiting || _craftWaitSession != _session || !IsOpen)
            {
                _craftWaiting = false;
                return false;
            }
            _craftDeferred = true;
            return true;
        }

        internal static float CraftTimer(InventoryGui gui)
        {
            // Compiled getter when available, reflection otherwise.
            if (G_craftTimer != null)
                return G_craftTimer(gui);
            return (float)F_craftTimer.GetValue(gui);
        }

        private void CraftTick()
        {
            // Every 2 s rescans stations; a changed station signature forces a full panel refresh,
            // a changed chest set rebuilds the pool.
            if (!CraftActive)
                return;
            Player p = Player.m_localPlayer;
            if (p == null)
                return;
            if (Time.time >= _stationNext)
            {
                _stationNext = Time.time + 2f;
                try
                {
                    ScanStations(p);
                    string sig = StationSig();
                    if (sig != _stationSig)
                    {
                        _stationSig = sig;
                        _craftPanelDirty = true;
                        _craftFullDirty = true;
                    }
                    if (PoolSig() != _poolSig)
                    {
                        RefreshPool();
                        _craftPanelDirty = true;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Warn("제작대 검사 실패: " + e.Message);
                }
            }
            if (_craftPanelDirty)
                RefreshCraftPanel();
        }

        private string StationSig()
        {
            // One key:usable:level:max record per station, in list order.
            var sb = new System.Text.StringBuilder();
            foreach (CStation c in _stationList)
                sb.Append(c.Key).Append(':').Append(c.Best != null ? 1 : 0).Append(':').Append(c.Level).Append(':').Append(c.MaxLevel).Append(';');
            return sb.ToString();
        }

        private void RefreshCraftPanel()
        {
            // Throttled and skipped while the craft timer is non-negative. A light recolor via
            // CraftRecolor is tried first; a full UpdateCraftingPanel runs when stations changed,
            // another tab is shown, known recipes changed or the recolor declined. The next
            // refresh waits 0.4 s after a full one, 0.15 s otherwise.
            var gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible() || M_updateCraftingPanel == null || Time.time < _nextCraftRefresh)
                return;
            try
            {
                if (F_craftTimer != null && CraftTimer(gui) >= 0f)
                    return;
            }
            catch { }
            bool full = _craftFullDirty || !gui.InCraftTab() || KnownRecipesChanged();
            _nextCraftRefresh = Time.time + (full ? 0.4f : 0.15f);
            _craftPanelDirty = false;
            if (!full && CraftRecolor.Run(gui))
                return;
            _craftFullDirty = false;
            try
            {
                // Forced is set only for the duration of the full refresh, reset in finally.
                CraftRecolor.Forced = true;
                M_updateCraftingPanel.Invoke(gui, new object[] { false });
            }
            catch (Exception e)
            {
                Plugin.Warn("제작 창 갱신 실패: " + (e.InnerException ?? e).Message);
            }
            finally
            {
                CraftRecolor.Forced = false;
            }
        }

        private bool KnownRecipesChanged()
        {
            // Compares only the count of known recipes; -1 when unavailable.
            Player p = Player.m_localPlayer;
            HashSet<string> known = p != null && G_knownRecipes != null ? G_knownRecipes(p) : null;
            int count = known == null ? -1 : known.Count;
            if (count == _knownCount)
                return false;
            _knownCount = count;
            return true;
        }

        // crafting stations inside the player's base area, best usable one per station type
        private void ScanStations(Player p)
        {
            // Candidates are stations inside the base cluster around the player, valid, and
            // allowed by PrivateArea. They are sorted by level descending, then distance, then
            // discovery order, and the first usable one per name becomes Best.
            _stations.Clear();
            _stationList.Clear();
            Vector3 pos = p.transform.position;
            List<Vector3> area = BaseArea.Cluster(pos);
            _cands.Clear();
            foreach (CraftingStation s in CraftBridge.AllStations())
            {
                // Upgrader pieces and unnamed stations are skipped.
                if (s == null || s.m_upgrader || string.IsNullOrEmpty(s.m_name))
                    continue;
                float d2 = (s.transform.position - pos).sqrMagnitude;
                if (!BaseArea.Inside(s.transform.position, area, 0f) || !CraftBridge.IsValid(s)
                    || !PrivateArea.CheckAccess(s.transform.position, 0f, false, false))
                    continue;
                CStation info;
                if (!_stations.TryGetValue(s.m_name, out info))
                {
                    info = new CStation { Key = s.m_name, Name = ContainerAccess.Localize(s.m_name) };
                    _stations[s.m_name] = info;
                    _stationList.Add(info);
                }
                info.Count++;
                int level = 1;
                try { level = s.GetLevel(true); } catch { }
                info.MaxLevel = Math.Max(info.MaxLevel, level);
                _cands.Add(new Cand { Info = info, Station = s, Level = level, D2 = d2, Order = _cands.Count });
            }
            _cands.Sort((a, b) =>
            {
                int c = b.Level.CompareTo(a.Level);
                if (c != 0) return c;
                c = a.D2.CompareTo(b.D2);
                if (c != 0) return c;
                return a.Order.CompareTo(b.Order);
            });
            for (int i = 0; i < _cands.Count; i++)
            {
                Cand cand = _cands[i];
                CStation info = cand.Info;
                if (info.Best != null)
                    continue;
                // Unusable candidates leave the reason of the highest-ordered one checked before a
                // usable one was found.
                if (!Usable(cand.Station, p))
                {
                    if (cand.Order > info.WhyOrder)
                    {
                        info.WhyOrder = cand.Order;
                        info.Why = CraftBridge.WhyUnusable(cand.Station);
                    }
                }
                else
                {
                    info.Best = cand.Station;
                    info.Level = cand.Level;
                    info.Why = null;
                }
            }
            _cands.Clear();
            // Sorted by localized name for display and for StationSig.
            _stationList.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            _missingStations.Clear();
            if (!StationLineEnabled)
                return;
            try
            {
                var needed = new HashSet<string>();
                if (ObjectDB.instance != null)
                {
                    foreach (Recipe r in ObjectDB.instance.m_recipes)
                    {
                        if (r == null || r.m_item == null || !r.m_enabled || r.m_craftingStation == null || r.m_craftingStation.m_upgrader)
                            continue;
                        if (p.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name))
                            needed.Add(r.m_craftingStation.m_name);
                    }
                }
                foreach (string name in needed)
                {
                    if (!_stations.ContainsKey(name))
                        _missingStations.Add(ContainerAccess.Localize(name));
                }
                _missingStations.Sort(StringComparer.CurrentCulture);
            }
            catch { }
        }

        /// <summary>
        /// Scratch candidate list for ScanStations, emptied after each scan.
        /// </summary>
        private readonly List<Cand> _cands = new List<Cand>();
        /// <summary>
        /// True when the next panel refresh must be full; Open sets it false.
        /// </summary>
        private bool _craftFullDirty = true;
        private string _stationSig = "";

        private readonly Dictionary<string, CStation> _stations = new Dictionary<string, CStation>();
        private readonly List<CStation> _stationList = new List<CStation>();
        private readonly List<string> _missingStations = new List<string>();

        // -1 forces the first check to refresh
        private int _knownCount = -1;

        private int _craftWaitSession;

        private readonly List<ItemDrop.ItemData> _wornTmp = new List<ItemDrop.ItemData>();

        /// <summary>
        /// Forces every station to be rechecked on the next Usable call.
        /// </summary>
        internal static void ClearUsableCache()
        {
            _usable.Clear();
        }

        // the roof half of the check is skipped while the no-roof bench option is on
        private static bool RoofCheckOn(CraftingStation s)
        {
            if (PlayerModule.BenchOn != null && PlayerModule.NoRoofCheck != null
                && PlayerModule.BenchOn.Value && PlayerModule.NoRoofCheck.Value)
                return false;
            return s.m_craftRequireRoof;
        }

        // the roof check raycasts, so its result is cached for a few seconds
        private static bool Usable(CraftingStation s, Player p)
        {
            // Only roof-checked stations are cached, for 5 s; a cached time ahead of now is
            // ignored. Other stations are checked every call, and a throwing check counts as
            // unusable.
            bool roof = RoofCheckOn(s);
            int id = s.GetInstanceID();
            float now = Time.time;
            KeyValuePair<float, bool> kv;
            if (roof && _usable.TryGetValue(id, out kv) && now - kv.Key < UsableTtl && now >= kv.Key)
                return kv.Value;
            var hit = false;
            try { hit = s.CheckUsable(p, false); } catch { }
            if (roof)
            {
                if (_usable.Count > 512) _usable.Clear();
                _usable[id] = new KeyValuePair<float, bool>(now, hit);
            }
            return hit;
        }

        internal CraftingStation Best(string name)
        {
            CStation c;
            // Best usable station of that name, or null.
            return name != null && _stations.TryGetValue(name, out c) ? c.Best : null;
        }

        internal CraftingStation Primary()
        {
            // The workbench when usable, else the first usable station in name order.
            CraftingStation hit = null;
            foreach (var c in _stationList)
            {
                if (c.Best == null) continue;
                if (c.Key == "$piece_workbench") return c.Best;
                if (hit == null) hit = c.Best;
            }
            return hit;
        }

        internal CraftingStation RepairCapable()
        {
            // Primary if it repairs, else any usable repairing station, else Primary anyway.
            CraftingStation p = Primary();
            if (p != null && p.m_canRepair) return p;
            foreach (var c in _stationList)
                if (c.Best != null && c.Best.m_canRepair) return c.Best;
            return p;
        }

        internal bool RequiredStation(Recipe recipe, int quality, bool checkLevel)
        {
            // No required station passes; otherwise the best usable one of that name must exist
            // and, when asked, meet the level for this quality.
            if (recipe == null) return false;
            CraftingStation req = recipe.GetRequiredStation(quality);
            if (req == null) return true;
            CraftingStation s = Best(req.m_name);
            if (s == null) return false;
            if (checkLevel)
            {
                int level = 1;
                try { level = s.GetLevel(true); } catch { }
                if (level < recipe.GetRequiredStationLevel(quality)) return false;
            }
            return true;
        }

        internal string StationLine()
        {
            string line;
            if (_stationList.Count == 0)
                line = "기지(작업대 범위) 안에 제작대 없음";
            else
            {
                var parts = new List<string>();
                foreach (var c in _stationList)
                {
                    parts.Add(c.Best != null
                        ? c.Name + " Lv" + c.Level
                        : "<color=#c8a070>" + c.Name + " Lv" + c.MaxLevel + "(" + (c.Why ?? "사용 불가") + ")</color>");
                }
                line = "기지 안 제작대\n" + string.Join("\n", parts.ToArray());
            }

            if (_missingStations.Count > 0)
                line += "\n\n<color=#e08070>없는 제작대\n" + string.Join("\n", _missingStations.ToArray()) + "</color>";
            return line;
        }

        private List<Container> CraftChests()
        {
            // Empty unless crafting from chests is on.
            var list = new List<Container>();
            if (Player.m_localPlayer != null && Plugin.CraftFromChests)
                foreach (Container c in _opened)
                    if (c != null) list.Add(c);
            return list;
        }

        private long PoolSig()
        {
            // Order-independent sum of mixed instance ids of the opened chests.
            long sig = 17L;
            if (Player.m_localPlayer == null || !Plugin.CraftFromChests)
                return sig;
            foreach (Container c in _opened)
            {
                if (c != null)
                    sig += Mix(c.GetInstanceID());
            }
            return sig;
        }

        private void RefreshPool()
        {
            // Releases the pool when crafting is off; never takes the override slot from another
            // owner.
            if (!CraftActive)
            {
                ReleasePool();
                return;
            }
            MaterialPool old = _pool;
            _pool = new MaterialPool(CraftChests());
            _poolSig = PoolSig();
            if (Meldador.Convenience.CraftChests.Override == null || Meldador.Convenience.CraftChests.Override == old)
                Meldador.Convenience.CraftChests.Override = _pool;
        }

        private void ReleasePool()
        {
            // Clears the override only when it is this window's pool.
            if (_pool != null && Meldador.Convenience.CraftChests.Override == _pool)
                Meldador.Convenience.CraftChests.Override = null;
            _pool = null;
        }

        // ---- open / close / tick ----------------------------------------------------------

        public void Open()
        {
            // Opens and shows the game's inventory.
            Open(false);
        }

        public void Open(bool attach)
        {
            Player player = Player.m_localPlayer;
            // Does nothing without a player, when already open, or with no chest nearby. Otherwise
            // starts a session, resets per-open state, captures the base area, scans stations when
            // crafting is on, queues auto-repair for the next Tick, refreshes each found chest,
            // builds the pool and starts the slide; unless attaching, it shows the game's
            // inventory and closes again if that fails.
            if (player == null || IsOpen)
                return;
            try { SpawnPicker.UnfitPanel(); } catch { }
            List<Container> found = ContainerAccess.FindNearby(player.transform.position, Plugin.MaxContainers.Value);
            bool craft = Plugin.CraftEnabled.Value;
            if (found.Count == 0)
                return;
            IsOpen = true;
            _session++;
            _opened.Clear();
            _entries.Clear();
            _actions.Clear();
            _ops.Clear();
            _origin = player.transform.position;
            _area = new List<Vector3>(BaseArea.Cluster(_origin));
            _dirty = true;
            _clones.Clear();
            _cloneKey.Clear();
            if (_vinv != null)
                RebuildVirtual();
            _stationNext = 0f;
            _craftPanelDirty = true;
            _stationList.Clear();
            _stations.Clear();
            if (craft)
            {
                ScanStations(player);
                _stationNext = Time.time + 2f;
            }
            _actions.Enqueue(() =>
            {
                Player p = Player.m_localPlayer;
                if (p != null)
                    AutoRepairOnOpen(p);
            });
            // Zeroed signatures plus _dirty make the first Tick rebuild fully.
            _lastSig = 0L;
            _lastChestSig = 0L;
            _contentSig = long.MinValue;
            _nextCraftRefresh = 0f;
            _craftFullDirty = false;
            // Takes the known-recipe baseline so the first refresh can stay light.
            KnownRecipesChanged();
            _openedAt = Time.unscaledTime;
            _scrollRow = 0;
            _fitOk = 0;
            _drawnVersion = -1;
            _countText.Clear();
            foreach (Container c in found)
            {
                ContainerAccess.Refresh(c);
                _opened.Add(c);
            }
            RefreshPool();
            _lastChestSig = ChestSig();
            SlideBegin();
            if (!attach && !ShowVanilla())
                Close(false);
        }

        public void Close(bool markFrame)
        {
            // The session bump drops every queued op and craft wait. Chest, entry and key caches,
            // the undo offer and the pool are cleared, search and IME reset, keyboard focus
            // released, and the inventory hidden if shown.
            if (!IsOpen)
                return;
            IsOpen = false;
            _session++;
            _ops.Clear();
            _craftWaiting = _craftDeferred = false;
            _held = null;
            _opened.Clear();
            _entries.Clear();
            _map.Clear();
            _keyCache.Clear();
            _actions.Clear();
            _undo = null;
            ReleasePool();
            if (SearchFocused)
            {
                try { Input.imeCompositionMode = IMECompositionMode.Auto; } catch { }
            }
            SearchFocused = false;
            _search = "";
            _lastSearch = "";
            try
            {
                if (GUIUtility.keyboardControl != 0)
                    GUIUtility.keyboardControl = 0;
            }
            catch { }
            _dragKey = null;
            try
            {
                if (InventoryGui.instance != null && InventoryGui.IsVisible())
                    InventoryGui.instance.Hide();
            }
            catch { }
        }

        public void Tick()
        {
            // Closes on death, teleport, missing player, or leaving the base area by more than 15
            // units.
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting())
            {
                Close(false);
                return;
            }
            if (!BaseArea.Inside(player.transform.position, _area, 15f))
            {
                Close(false);
                return;
            }
            // Destroyed chests are dropped back to front so indices stay valid.
            for (int i = _opened.Count - 1; i >= 0; i--)
            {
                if (!ContainerAccess.IsValid(_opened[i]))
                {
                    _opened.RemoveAt(i);
                    _dirty = true;
                }
            }
            // Ownership ops first, then every queued action, each marking the view dirty.
            TickOps();
            while (_actions.Count > 0)
            {
                Action act = _actions.Dequeue();
                try
                {
                    act();
                }
                catch (Exception e)
                {
                    Debug.LogError("[Meldador 상자] " + e);
                }
                _dirty = true;
            }
            // An action may have closed the window.
            if (!IsOpen)
                return;
            CheckUndo();
            if (_search != _lastSearch)
            {
                _lastSearch = _search;
                _dirty = true;
                _allowShrink = true;
            }
            // A search change or dirty flag rebuilds; otherwise once a second the revision hash is
            // compared, and if unchanged the chests are resorted after the player moved more than
            // 1 unit.
            if (_dirty)
            {
                Rebuild();
            }
            else if (Time.time >= _nextRebuild)
            {
                if (ContentSig() != _contentSig)
                {
                    Rebuild();
                }
                else
                {
                    _nextRebuild = Time.time + 1f;
                    if ((player.transform.position - _sortedAt).sqrMagnitude > 1f)
                    {
                        _sortedAt = player.transform.position;
                        _opened.Sort(ContainerAccess.ByDistance(_sortedAt));
                    }
                }
            }
            CraftTick();
        }

        private long ContentSig()
        {
            // Folds each chest's id and revision; without the revision field it returns the frame
            // count, which differs at each one-second check and so rebuilds every second.
            if (GetLastRevision == null)
                return Time.frameCount;
            long sig = _opened.Count;
            for (int i = 0; i < _opened.Count; i++)
            {
                Container c = _opened[i];
                sig = sig * 31L + (c != null ? c.GetInstanceID() + GetLastRevision(c) * 7919L : 0L);
            }
            return sig;
        }

        private void Rebuild()
        {
            // Merges every chest's items by key into entries with total and chest count, filters
            // by the trimmed search on the localized name ignoring case, and hashes the result. An
            // unchanged hash leaves the virtual inventory alone; otherwise entries are sorted and
            // the window rebuilt.
            _dirty = false;
            _nextRebuild = Time.time + 1f;
            _contentSig = ContentSig();
            // Nearest first, so each entry's Sample comes from the nearest chest holding it.
            _opened.Sort(ContainerAccess.ByDistance(Player.m_localPlayer.transform.position));
            Dictionary<string, Entry> map = _map;
            map.Clear();
            foreach (Container c in _opened)
            {
                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                HashSet<string> seen = _seen;
                seen.Clear();
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    string key = CachedKey(it);
                    Entry en;
                    if (!map.TryGetValue(key, out en))
                    {
                        en = new Entry { Key = key, Sample = it, Name = CachedName(it.m_shared.m_name) };
                        map[key] = en;
                    }
                    en.Total += it.m_stack;
                    // Chests counts each chest once per key.
                    if (seen.Add(key))
                        en.Chests++;
                }
            }
            List<Entry> next = _nextEntries;
            next.Clear();
            string filter = (_search ?? "").Trim();
            foreach (Entry en in map.Values)
            {
                if (filter.Length <= 0 || en.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    next.Add(en);
            }
            long chestSig = ChestSig();
            long sig = chestSig * 31L + next.Count;
            foreach (Entry en in next)
                sig += Mix(en.Key.GetHashCode()) ^ en.Total * 2654435761L;
            if (sig == _lastSig && _vinv != null)
            {
                next.Clear();
                return;
            }
            _lastSig = sig;
            next.Sort(ByEntry);
            _entries.Clear();
            _entries.AddRange(next);
            next.Clear();
            RebuildVirtual();
            // The pool is rebuilt only when the chest set changed or no pool exists.
            if (chestSig != _lastChestSig || _pool == null)
            {
                _lastChestSig = chestSig;
                RefreshPool();
            }
            _craftPanelDirty = true;
        }

        private static string CachedKey(ItemDrop.ItemData it)
        {
            KeyCache kc;
            // Reuses the key while the name reference, quality, variant and world level are
            // unchanged.
            if (_keyCache.TryGetValue(it, out kc) && ReferenceEquals(kc.Name, it.m_shared.m_name)
                && kc.Quality == it.m_quality && kc.Variant == it.m_variant && kc.WorldLevel == it.m_worldLevel)
                return kc.Key;
            if (_keyCache.Count > 8000)
                _keyCache.Clear();
            kc = new KeyCache { Name = it.m_shared.m_name, Quality = it.m_quality, Variant = it.m_variant, WorldLevel = it.m_worldLevel, Key = ContainerAccess.KeyOf(it) };
            _keyCache[it] = kc;
            return kc.Key;
        }

        private long ChestSig()
        {
            // Chest count plus the summed mixed ids, independent of order.
            long sig = 17L + _opened.Count * 1000003L;
            foreach (Container c in _opened)
            {
                if (c != null)
                    sig += Mix(c.GetInstanceID());
            }
            return sig;
        }

        private static long Mix(int v)
        {
            // Multiplies the id read as unsigned by a fixed constant with wrapping, then folds
            // high bits down with a 29-bit shift so nearby ids spread apart.
            unchecked
            {
                long h = (long)(uint)v * -7046029254386353131L;
                return h ^ (long)((ulong)h >> 29);
            }
        }

        private static string CachedName(string token)
        {
            string name;
            // Localizes each token once.
            if (_nameCache.TryGetValue(token, out name))
                return name;
            name = ContainerAccess.Localize(token);
            if (_nameCache.Count > 5000)
                _nameCache.Clear();
            _nameCache[token] = name;
            return name;
        }

        // ---- take / deposit / place ---------------------------------------------------------

        private void Take(string key, Mode mode, int amount = -1)
        {
            // How much the chest set must cover: the explicit amount, 1 for One, everything for
            // All, or two stack sizes for Stack, e.g. max 50 acquires chests until 100 are found;
            // an unknown item acquires every chest with the key.
            int want;
            if (amount > 0)
                want = amount;
            else
                want = mode == Mode.All ? int.MaxValue : mode == Mode.One ? 1 : 0;
            if (want == 0)
            {
                ItemDrop.ItemData sample = SampleOf(key);
                want = sample == null ? int.MaxValue : Math.Max(1, sample.m_shared.m_maxStackSize) * 2;
            }
            WithChests(ChestsWithKey(key, want), () =>
            {
                using (ContainerAccess.Batch())
                    TakeCore(key, mode, amount);
            });
        }

        private void TakeCore(string key, Mode mode, int amount = -1)
        {
            // Counts the key across owned chests, picks the amount, caps it by the total, then
            // pulls from chests nearest first.
            Inventory inv = Player.m_localPlayer.GetInventory();
            ItemDrop.ItemData sample = null;
            int total = 0;
            foreach (Container c in _opened)
            {
                if (!ContainerAccess.StillOwned(c)) continue;
                foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                {
                    if (!ContainerAccess.HasKey(it, key)) continue;
                    total += it.m_stack;
                    if (sample == null)
                        sample = it;
                }
            }
            if (sample == null)
                return;
            int want;
            switch (mode)
            {
                case Mode.One:
                    want = 1;
                    break;
                case Mode.Stack:
                    want = Math.Max(1, sample.m_shared.m_maxStackSize);
                    break;
                default:
                    want = int.MaxValue;
                    break;
            }
            bool topUpOnly = false;
            if (amount > 0)
            {
                want = amount;
            }
            else if (mode == Mode.Stack && sample.m_shared.m_maxStackSize > 1)
            {
                // a stack take first fills the partial stacks the player already carries
                int room = 0;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (ContainerAccess.HasKey(it, key) && it.m_stack < it.m_shared.m_maxStackSize)
                        room += it.m_shared.m_maxStackSize - it.m_stack;
                }
                if (room > 0)
                {
                    want = room;
                    topUpOnly = true;
                }
            }
            want = Math.Min(want, total);
            int left = want;
            // Two passes unless topping up; the last Move flag is set only on the second pass.
            for (int pass = 0; pass < (topUpOnly ? 1 : 2); pass++)
            {
                if (left <= 0) break;
                foreach (Container c in _opened)
                {
                    if (left <= 0) break;
                    if (!ContainerAccess.StillOwned(c)) continue;
                    Inventory src = c.GetInventory();
                    // Copied because Move can remove items from the chest.
                    foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(src.GetAllItems()))
                    {
                        if (left <= 0) break;
                        if (ContainerAccess.HasKey(it, key))
                            left -= ContainerAccess.Move(src, it, inv, left, true, pass == 1);
                    }
                }
            }
        }

        private void Deposit(ItemDrop.ItemData item, Mode mode, int amount = -1)
        {
            if (item == null)
                return;
            List<Container> targets = DepositTargets(item);
            WithChests(targets, () =>
            {
                // refused: chests were targeted but none ended up owned.
                bool refused = targets.Count > 0 && !targets.Exists(ContainerAccess.StillOwned);
                using (ContainerAccess.Batch())
                    DepositCore(item, mode, amount, refused);
            });
        }

        private static bool HasStackRoom(Inventory inv, ItemDrop.ItemData item)
        {
            // True when a partial stack of the same type exists; unstackable items never have
            // room.
            if (item.m_shared.m_maxStackSize <= 1)
                return false;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it.IsSameType(item) && it.m_stack < it.m_shared.m_maxStackSize)
                    return true;
            }
            return false;
        }

        private void DepositCore(ItemDrop.ItemData item, Mode mode, int amount, bool refused = false)
        {
            Player player = Player.m_localPlayer;
            Inventory inv = player.GetInventory();
            // Returns without moving anything unless some owned chest has an empty slot or a
            // partial stack of the item. Equipped items are unequipped first except in All mode,
            // which skips equipped items entirely.
            if (item == null || !inv.ContainsItem(item))
                return;
            bool owned = false;
            bool room = false;
            foreach (Container c in _opened)
            {
                if (!ContainerAccess.StillOwned(c)) continue;
                owned = true;
                Inventory dst = c.GetInventory();
                if (dst == null) continue;
                if (dst.GetEmptySlots() > 0 || HasStackRoom(dst, item))
                {
                    room = true;
                    break;
                }
            }
            if (!owned || !room)
                return;
            if (item.m_equipped && mode != Mode.All)
            {
                player.RemoveEquipAction(item);
                player.UnequipItem(item, false);
            }
            var items = new List<ItemDrop.ItemData>();
            // All collects every same-type item not in an equipment slot and not locked, though
            // the clicked item may be locked.
            if (mode == Mode.All)
            {
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (it.m_equipped || !it.IsSameType(item)) continue;
                    if (it != item && SlotLocks.IsLocked(it)) continue;
                    if (Equip.Api.IsSlotItem(it)) continue;
                    items.Add(it);
                }
            }
            else
            {
                items.Add(item);
            }
            foreach (ItemDrop.ItemData it in items)
            {
                // One moves 1; a given amount caps only the clicked item, others move whole; e.g.
                // amount 10 on a stack of 6 moves 6.
                int left = mode == Mode.One ? 1 : amount <= 0 || it != item ? it.m_stack : Math.Min(amount, it.m_stack);
                // Same pass rule as deposit all: first into chests holding the name, pass 2 into
                // any chest with room.
                for (int pass = 0; pass < 3; pass++)
                {
                    if (left <= 0) break;
                    foreach (Container c in _opened)
                    {
                        if (left <= 0) break;
                        if (!inv.ContainsItem(it)) break;
                        if (!ContainerAccess.StillOwned(c)) continue;
                        Inventory dst = c.GetInventory();
                        if (dst == null) continue;
                        bool has = ChestIndex.Has(dst, it.m_shared.m_name);
                        if (!(pass >= 2 || has)) continue;
                        if (!has && ContainerAccess.IsFull(dst)) continue;
                        left -= ContainerAccess.Move(inv, it, dst, left, false, pass >= 1);
                    }
                }
            }
        }

        private int ChestTotal(string key)
        {
            // Counts across all opened chests, owned or not.
            int total = 0;
            foreach (Container c in _opened)
            {
                foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                {
                    if (ContainerAccess.HasKey(it, key))
                        total += it.m_stack;
                }
            }
            return total;
        }

        private void ValidateHeld()
        {
            // Drops the held item when chests have none left, else caps Amount at their total.
            if (_held == null)
                return;
            int total = ChestTotal(_held.Key);
            if (total <= 0)
            {
                _held = null;
                return;
            }
            _held.Amount = Math.Min(_held.Amount, total);
        }

        private void PlaceFromChest(int x, int y)
        {
            // Acquires chests covering the amount and, when the target cell holds another item,
            // chests that could take it.
            HeldItem h = _held;
            if (h == null)
                return;
            List<Container> chests = ChestsWithKey(h.Key, h.Amount);
            ItemDrop.ItemData at = Player.m_localPlayer.GetInventory().GetItemAt(x, y);
            if (at != null && !ContainerAccess.HasKey(at, h.Key))
            {
                // the occupant of the target cell goes back into a chest first
                foreach (Container c in DepositTargets(at))
                {
                    if (!chests.Contains(c))
                        chests.Add(c);
                }
            }
            WithChests(chests, () =>
            {
                HeldItem prev = _held;
                _held = h;
                try
                {
                    using (ContainerAccess.Batch())
                        PlaceFromChestCore(x, y);
                }
                finally
                {
                    // _held is restored to what it was unless that was this placement.
                    _held = prev != h ? prev : null;
                }
            });
        }

        private void PlaceFromChestCore(int x, int y)
        {
            // Gives up if no owned chest still has the key.
            Inventory inv = Player.m_localPlayer.GetInventory();
            ItemDrop.ItemData at = inv.GetItemAt(x, y);
            string key = _held.Key;
            bool found = false;
            foreach (Container c in _opened)
            {
                if (found) break;
                if (!ContainerAccess.StillOwned(c)) continue;
                foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                {
                    if (ContainerAccess.HasKey(it, key))
                    {
                        found = true;
                        break;
                    }
                }
            }
            if (!found)
            {
                _held = null;
                return;
            }
            // Another key, or a full stack, in the target cell is deposited first; a full stack of
            // this key or an occupant that could not leave stops the placement.
            if (at != null && (!ContainerAccess.HasKey(at, key) || at.m_stack >= at.m_shared.m_maxStackSize))
            {
                if (at.m_shared.m_name == _held.Sample.m_shared.m_name && ContainerAccess.HasKey(at, key))
                    return;
                DepositCore(at, Mode.Stack, -1, false);
                if (inv.ContainsItem(at))
                    return;
            }
            int left = _held.Amount;
            foreach (Container c in _opened)
            {
                if (left <= 0) break;
                if (!ContainerAccess.StillOwned(c)) continue;
                Inventory src = c.GetInventory();
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(src.GetAllItems()))
                {
                    if (left <= 0) break;
                    if (!ContainerAccess.HasKey(it, key)) continue;
                    ItemDrop.ItemData cur = inv.GetItemAt(x, y);
                    // Room in the target cell: what the stack there can still take, or a full
                    // stack size when empty; e.g. 40 of max 50 and 100 held move 10.
                    int room = cur != null ? cur.m_shared.m_maxStackSize - cur.m_stack : Math.Max(1, it.m_shared.m_maxStackSize);
                    int n = Math.Min(Math.Min(left, it.m_stack), room);
                    // No room ends the whole placement.
                    if (n <= 0)
                    {
                        left = 0;
                        break;
                    }
                    int before = it.m_stack;
                    inv.MoveItemToThis(src, it, n, x, y);
                    // A whole stack moves as it is and leaves the chest.
                    int moved = src.ContainsItem(it) ? before - it.m_stack : before;
                    if (moved <= 0)
                    {
                        left = 0;
                        break;
                    }
                    left -= moved;
                }
            }
            _held = null;
        }

        private void UseFromChest(string key)
        {
            // Only the nearest chest holding one unit is acquired.
            WithChests(ChestsWithKey(key, 1), () =>
            {
                using (ContainerAccess.Batch())
                    UseFromChestCore(key);
            });
        }

        private void UseFromChestCore(string key)
        {
            // Acts on the first match: equipables move to the player and are equipped, anything
            // else is used from the chest inventory.
            Player player = Player.m_localPlayer;
            foreach (Container c in _opened)
            {
                if (!ContainerAccess.StillOwned(c)) continue;
                foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                {
                    if (!ContainerAccess.HasKey(it, key)) continue;
                    if (it.IsEquipable())
                    {
                        EquipFromChest(c, it);
                        return;
                    }
                    player.UseItem(c.GetInventory(), it, true);
                    return;
                }
            }
        }

        // moves one into the player's inventory, then equips that copy
        private void EquipFromChest(Container c, ItemDrop.ItemData it)
        {
            Player player = Player.m_localPlayer;
            Inventory inv = player.GetInventory();
            // Snapshot to find the item object the move created.
            var before = new HashSet<ItemDrop.ItemData>(inv.GetAllItems());
            string key = ContainerAccess.KeyOf(it);
            if (ContainerAccess.Move(c.GetInventory(), it, inv, 1, true, true) <= 0)
                return;
            ItemDrop.ItemData moved = null;
            foreach (ItemDrop.ItemData x in inv.GetAllItems())
            {
                if (!before.Contains(x) && ContainerAccess.HasKey(x, key))
                {
                    moved = x;
                    break;
                }
            }
            // When the unit merged into an existing stack, an unequipped item of that name is used
            // instead.
            if (moved == null)
            {
                foreach (ItemDrop.ItemData x in inv.GetAllItems())
                {
                    if (!x.m_equipped && x.m_shared.m_name == it.m_shared.m_name)
                    {
                        moved = x;
                        break;
                    }
                }
            }
            if (moved != null)
                player.UseItem(inv, moved, true);
        }

        // ---- bar buttons ----------------------------------------------------------------------

        public void QuickTakeFromOpened()
        {
            QuickTakeCore();
        }

        private void QuickTakeCore()
        {
            // Refill: acquires chests holding any key the player can refill or any material of the
            // selected build piece, then tops up same-kind stacks and gathers the piece's needs.
            _actions.Enqueue(() =>
            {
                Player player = Player.m_localPlayer;
                HashSet<string> keys = ContainerAccess.RefillableKeys(player.GetInventory());
                Piece build = ContainerAccess.SelectedBuildPiece(player);
                var pieceKeys = new HashSet<string>();
                ContainerAccess.AddPieceKeys(build, pieceKeys);
                var chests = new List<Container>();
                foreach (Container c in _opened)
                {
                    Inventory inv = c.GetInventory();
                    if (inv == null) continue;
                    bool hit = ContainerAccess.ContainsAnyKey(inv, keys);
                    if (!hit && pieceKeys.Count > 0)
                    {
                        foreach (ItemDrop.ItemData it in inv.GetAllItems())
                        {
                            if (it != null && pieceKeys.Contains(it.m_shared.m_name))
                            {
                                hit = true;
                                break;
                            }
                        }
                    }
                    if (hit)
                        chests.Add(c);
                }
                WithChests(chests, () =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null)
                        return;
                    List<Container> owned = Owned(_opened);
                    using (ContainerAccess.Batch())
                    {
                        int units, containersUsed;
                        ContainerAccess.TakeSameKind(p.GetInventory(), owned, out units, out containersUsed);
                        if (build != null)
                        {
                            int taken = 0;
                            ContainerAccess.TakeForPiece(p.GetInventory(), owned, build, ref taken, new HashSet<Container>());
                        }
                    }
                });
            });
        }

        public void QuickDepositIntoOpened()
        {
            QuickDepositCore();
        }

        private void QuickDepositCore()
        {
            // Acquires chests holding any depositable name, then deposits same-kind items into the
            // owned ones.
            _actions.Enqueue(() =>
            {
                HashSet<string> names = ContainerAccess.DepositableNames(Player.m_localPlayer.GetInventory(), Plugin.ExcludeHotbar.Value);
                var chests = new List<Container>();
                foreach (Container c in _opened)
                {
                    if (c.GetInventory() != null && ContainerAccess.ContainsAnyName(c.GetInventory(), names))
                        chests.Add(c);
                }
                WithChests(chests, () =>
                {
                    using (ContainerAccess.Batch())
                    {
                        int units, containersUsed;
                        ContainerAccess.DepositSameKind(Player.m_localPlayer.GetInventory(), Owned(_opened), Plugin.ExcludeHotbar.Value, out units, out containersUsed);
                    }
                });
            });
        }

        private void SortClicked()
        {
            // Acquires every opened chest, then sorts inside a batch.
            _actions.Enqueue(() =>
            {
                WithChests(new List<Container>(_opened), DoSort);
            });
        }

        private void DoSort()
        {
            using (ContainerAccess.Batch())
                DoSortCore();
        }

        private void DoSortCore()
        {
            // One owned chest is tidied alone; several are sorted together with the player
            // inventory passed in.
            var invs = new List<Inventory>();
            foreach (Container c in _opened)
            {
                if (ContainerAccess.StillOwned(c))
                    invs.Add(c.GetInventory());
            }
            if (invs.Count == 1)
            {
                Sorter.TidyOne(invs[0]);
                return;
            }
            if (invs.Count == 0)
                return;
            Sorter.Run(invs, Player.m_localPlayer.GetInventory());
        }

        private static string FormatCount(int n)
        {
            // Below 10000 the plain number; up to 99999 one decimal, e.g. 12345 -> 12.3k; from
            // 100000 whole thousands by integer division, e.g. 234567 -> 234k.
            if (n >= 100000)
                return (n / 1000) + "k";
            if (n >= 10000)
                return (n / 1000f).ToString("0.#") + "k";
            return n.ToString();
        }

        /// <summary>
        /// One move of deposit all: chest, item key, units and the player cell it came from.
        /// </summary>
        private sealed class Deposited
        {
            public Container C;
            public string Key;
            public int Count;
            public Vector2i Pos;
        }

        /// <summary>
        /// Start separates refusals that came after queuing; Deadline is Start plus AcquireTimeout.
        /// </summary>
        private class PendingOp
        {
            public List<Container> Chests;
            public Action Act;
            public float Start;
            public float Deadline;
            public int Session;
        }

        /// <summary>
        /// Per station name: best usable instance and its level, highest level seen, candidate
        /// count, and the unusable reason with the order of the candidate it came from.
        /// </summary>
        private class CStation
        {
            public string Key;
            public string Name;
            public CraftingStation Best;
            public int Level;
            public int MaxLevel;
            public int Count;
            public string Why;
            public int WhyOrder = -1;
        }

        /// <summary>
        /// One merged item: key, localized name, a sample from the nearest chest, total units and
        /// how many chests hold it.
        /// </summary>
        private class Entry
        {
            public string Key;
            public string Name;
            public ItemDrop.ItemData Sample;
            public int Total;
            public int Chests;
        }

        /// <summary>
        /// Key, sample and amount of a virtual item being placed.
        /// </summary>
        private class HeldItem
        {
            public string Key;
            public ItemDrop.ItemData Sample;
            public int Amount;
        }

        /// <summary>
        /// One station instance found by ScanStations, with level, squared distance and discovery
        /// order for sorting.
        /// </summary>
        private struct Cand
        {
            public CStation Info;
            public CraftingStation Station;
            public int Level;
            public float D2;
            public int Order;
        }

        /// <summary>
        /// The fields an item key depends on, with the key they produced.
        /// </summary>
        private struct KeyCache
        {
            public string Name;
            public string Key;
            public int Quality;
            public int Variant;
            public int WorldLevel;
        }

        /// <summary>
        /// How much a take or deposit moves: one unit, one stack or everything of the kind.
        /// </summary>
        private enum Mode
        {
            One,
            Stack,
            All
        }
    }
}
