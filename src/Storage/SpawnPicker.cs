/*
 * Builds a clickable grid of trophies for the monsters that can spawn in the local player's
 * current biome, and stores the clicked monster so nearby spawn attempts for it succeed every
 * time. When the inventory opens outside a base, OnShow calls Build, which collects spawn entries
 * from every SpawnSystem's lists, filters them and sorts them by health. Build then fills a
 * private Inventory, or reuses it when the same monsters come back in the same order. Draw then
 * shows that inventory in the container panel, folding the panel up when there are fewer than four
 * rows. Click stores the pick in the player's ZDO, Tick clears it on death or biome change, and
 * NearPicks and Wanted read the picks of nearby players during spawning.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using Meldador.Combat;
using Meldador.Convenience;
using UnityEngine;
using UnityEngine.UI;

namespace Meldador.Storage
{
    // 스폰율 증가
    //
    // 지금 서 있는 바이옴에서 언제든 스폰 가능한 몬스터를 전부 모아, 그 트로피를 칸에 늘어놓는다.
    // 한 칸을 누르면 내 주변에서 그 몬스터가 스폰을 시도할 때마다 확률이 100%가 된다.
    internal static class SpawnPicker
    {
        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Stable hash of a fixed string, used as the ZDO key under which each player's chosen
        /// monster hash is stored and read back by NearPicks.
        /// </summary>
        internal static readonly int KeyPick = "Meldador_spawnpick".GetStableHashCode();

        /// <summary>
        /// The feature counts as on only when its own setting is true and BaseNoSpawn.SpawnOn is
        /// either absent or also true, so turning that setting off disables picking too.
        /// </summary>
        public static bool On => Enabled != null && Enabled.Value && (BaseNoSpawn.SpawnOn == null || BaseNoSpawn.SpawnOn.Value);

        public static void Init(ConfigFile config, ServerSync sync)
        {
            // The same section name is used for the bound entry, and the entry is registered
            // through sync.AddWorld, so the value follows the server's copy.
            string tag = "04-08 전투 · 스폰";
            Enabled = config.Bind(tag, "스폰율 증가", true,
                "기지 밖에서 인벤토리를 열면 상자 칸에 지금 바이옴 몬스터의 트로피가 나옵니다. 누르면 내 주변에서 그 몬스터가 스폰을 시도할 때마다 100% 나옴. 다시 누르거나 바이옴을 옮기면 풀림. (항상 서버 값)");
            sync.AddWorld(Enabled);
        }

        static bool InBase(Player p)
        {
            // A non-empty cluster around the player's position means the player stands in a base.
            // Any exception counts as being outside a base.
            try
            {
                var c = BaseArea.Cluster(p.transform.position);
                return c != null && c.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Keys are the cloned ItemData objects placed in _inv, so a grid item can be mapped back
        /// to its monster by reference.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData, int> _mobOf = new Dictionary<ItemDrop.ItemData, int>();   // 트로피별 몬스터 해시
        static readonly Dictionary<int, string> _mobName = new Dictionary<int, string>();                        // 표기명
        static readonly Dictionary<int, SpawnSystem.SpawnData> _sdOf = new Dictionary<int, SpawnSystem.SpawnData>(); // 몬스터별 스폰 조건표
        static string _pickName = string.Empty;
        /// <summary>
        /// Compared with _version in Draw. A value of -1 forces the title to be rewritten on the
        /// next draw.
        /// </summary>
        static int _drawn = -1;   // 마지막으로 그린 버전


        // 해시를 구하는 것만으로도 몬스터마다 한 번씩 쓰는데, 여기서는 수백 번을 돈다.
        static readonly Dictionary<GameObject, int> _hashOf = new Dictionary<GameObject, int>();

        /// <summary>
        /// Each GameObject's name hash is computed once and then served from _hashOf. A null prefab
        /// gives 0, which is also the value meaning no pick.
        /// </summary>
        internal static int PrefabHash(GameObject go)
        {
            if (go == null) return 0;
            int h;
            if (!_hashOf.TryGetValue(go, out h)) { h = go.name.GetStableHashCode(); _hashOf[go] = h; }
            return h;
        }

        /// <summary>
        /// Reflected static list of all live SpawnSystem instances. Build reads it each time the
        /// picker opens.
        /// </summary>
        static readonly FieldInfo F_instances = AccessTools.Field(typeof(SpawnSystem), "m_instances");
        /// <summary>
        /// Compiled getter for the inventory a grid is currently showing. ShowsPicker and IsMine
        /// use it to tell whether the grid shows this picker's inventory.
        /// </summary>
        static readonly Func<InventoryGrid, Inventory> G_gridInv = Fast.Getter<InventoryGrid, Inventory>(AccessTools.Field(typeof(InventoryGrid), "m_inventory"));
        static Inventory _inv;
        static Heightmap.Biome _shownBiome;

        // ─ 목록

        static string BiomeName(Heightmap.Biome b)
        {
            // Builds a localization token such as "$biome_meadows" from the enum name. If the
            // lookup throws, the raw enum name is used instead.
            try { return ContainerAccess.Localize("$biome_" + b.ToString().ToLowerInvariant()); }
            catch { return b.ToString(); }
        }

        // 몬스터 하나의 트로피. 드랍 목록에서 처음 나오는 트로피를 쓴다.
        static ItemDrop Trophy(GameObject mob)
        {
            // Only the first drop whose prefab carries an ItemDrop of type Trophy counts, so a
            // monster with several trophies shows the earliest one in its drop list.
            var cd = mob != null ? mob.GetComponent<CharacterDrop>() : null;
            if (cd == null || cd.m_drops == null) return null;
            foreach (var dr in cd.m_drops)
            {
                var itemDrop = dr != null && dr.m_prefab != null ? dr.m_prefab.GetComponent<ItemDrop>() : null;
                if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) return itemDrop;
            }
            return null;
        }

        // 글로벌 키 조건을 맞춘 것만.
        static bool KeysOk(SpawnSystem.SpawnData sd)
        {
            try
            {
                // Without a ZoneSystem instance no key can be checked, so every entry passes. An
                // exception while checking also lets the entry pass.
                var zs = ZoneSystem.instance;
                if (zs == null) return true;
                if (!string.IsNullOrEmpty(sd.m_requiredGlobalKey) && !zs.GetGlobalKey(sd.m_requiredGlobalKey)) return false;
            }
            catch { }
            return true;
        }

        // 체력으로 정렬하고, 체력이 같으면 원래 순서로 갈라서 목록이 열 때마다 섞이지 않게 한다.
        // 풀 구성이 바뀌지 않으면 값도 그대로라 몬스터별 체력을 캐시한다.
        static readonly Dictionary<int, float> _hpOf = new Dictionary<int, float>();
        static readonly Dictionary<SpawnSystem.SpawnData, int> _order = new Dictionary<SpawnSystem.SpawnData, int>();
        static readonly List<SpawnSystem.SpawnData> _found = new List<SpawnSystem.SpawnData>();
        static readonly List<int> _builtFor = new List<int>();   // _found의 몹을 순서대로. 순서가 다르면 같은 것들로도 다시 짠다

        // 몬스터 하나의 체력. 프리팹에 Character가 없으면 0으로 둔다.
        static float BaseHp(SpawnSystem.SpawnData sd)
        {
            // Health is cached by prefab hash, so entries that share a prefab share one value.
            int h = PrefabHash(sd.m_prefab);
            float hp;
            if (!_hpOf.TryGetValue(h, out hp))
            {
                var ch = sd.m_prefab != null ? sd.m_prefab.GetComponent<Character>() : null;
                hp = ch != null ? ch.m_health : 0f;
                _hpOf[h] = hp;
            }
            return hp;
        }

        static int ByStrength(SpawnSystem.SpawnData a, SpawnSystem.SpawnData b)
        {
            // Sorts weakest first. On equal health, the index recorded in _order before sorting
            // decides, because List.Sort is not stable. A monster missing from _order would read
            // index 0.
            int c = BaseHp(a).CompareTo(BaseHp(b));
            if (c != 0) return c;
            int oa, ob;
            _order.TryGetValue(a, out oa); _order.TryGetValue(b, out ob);
            return oa.CompareTo(ob);
        }

        // 트로피를 찾는 것도 수십~수백 번을 돌고, 풀이 바뀌기 전에는 같은 몬스터에 같은 트로피가 있다.
        static readonly Dictionary<int, ItemDrop> _trophyOf = new Dictionary<int, ItemDrop>();

        static ItemDrop TrophyOf(GameObject prefab, int h)
        {
            ItemDrop t;
            // Unity's overloaded == treats a destroyed object as null while the C# reference is
            // not null. The check returns a live trophy, or a cached real null meaning "no
            // trophy", but looks up again when the cached trophy was destroyed.
            if (_trophyOf.TryGetValue(h, out t)) { if (t != null || (object)t == null) return t; }   // Unity가 해제한 것만 다시 찾는다
            t = Trophy(prefab);
            _trophyOf[h] = t;
            return t;
        }

        static readonly HashSet<int> _seen = new HashSet<int>();
        static readonly List<SpawnSystemList> _lists = new List<SpawnSystemList>();

        static void Build(Heightmap.Biome biome)
        {
            // _seen holds prefab hashes already accepted, so a monster listed by several spawners
            // appears once, with its first matching spawn entry.
            _seen.Clear(); _lists.Clear(); _found.Clear();
            var inst = F_instances != null ? F_instances.GetValue(null) as List<SpawnSystem> : null;
            // Several SpawnSystem instances can point at the same SpawnSystemList, so lists are
            // de-duplicated by reference before their spawners are scanned.
            if (inst != null) foreach (var ss in inst)
            {
                if (ss == null || ss.m_spawnLists == null) continue;
                foreach (var sl in ss.m_spawnLists)
                {
                    if (sl != null && !_lists.Contains(sl)) _lists.Add(sl);
                }
            }
            foreach (var sl in _lists)
            {
                if (sl.m_spawners == null) continue;
                foreach (var sd in sl.m_spawners)
                {
                    if (sd == null || !sd.m_enabled || sd.m_prefab == null) continue;
                    // Biome is a bit mask, so an entry passes when any of its biome bits overlaps
                    // the current biome.
                    if ((sd.m_biome & biome) == 0) continue;   // 이 바이옴에서 못 나오는 몬스터는 빼고
                    if (!KeysOk(sd)) continue;
                    int h = PrefabHash(sd.m_prefab);
                    if (!_seen.Add(h)) continue;
                    if (TrophyOf(sd.m_prefab, h) == null) continue; // 트로피가 없으면 칸으로 고를 수 없어 뺀다
                    _sdOf[h] = sd;
                    _found.Add(sd);
                }
            }
            _lists.Clear();
            // Records each entry's discovery index so ByStrength can break health ties. The map is
            // cleared right after the sort.
            for (int i = 0; i < _found.Count; i++) _order[_found[i]] = i;
            _found.Sort(ByStrength);
            _order.Clear();

            // 데이터가 그대로면 다시 지을 이유가 없다.
            bool same = _inv != null && _builtFor.Count == _found.Count;
            if (same) foreach (var kv in _mobOf)
            {
                // 드랍 대상이 파괴된 뒤에 들어오면 _builtFor는 그대로인데 트로피는 없다.
                if (kv.Key.m_dropPrefab == null) { same = false; break; }
            }
            for (int i = 0; same && i < _found.Count; i++)
                same = _builtFor[i] == PrefabHash(_found[i].m_prefab);
            if (same)
            {
                // The reuse path still updates the shown biome and calls Mark, so the pick
                // highlight and _version stay current without rebuilding the slots.
                _shownBiome = biome;
                _found.Clear();
                Mark();
                return;
            }

            // _mobName is kept across rebuilds, unlike _mobOf and _builtFor, because a monster's
            // display name does not depend on the biome.
            _mobOf.Clear();
            _builtFor.Clear();

            int w = 8;
            int n = _found.Count;
            // Eight columns with at least two rows. For example, 11 monsters give (11+7)/8 = 2
            // rows, 3 monsters still give 2 rows, and 17 give 3 rows.
            int rows = Mathf.Max(2, (n + w - 1) / w);
            _inv = new Inventory("Meldador_spawnpick", null, w, rows);
            int k = 0;
            foreach (var sd in _found)
            {
                int h = PrefabHash(sd.m_prefab);
                // Each slot holds a clone of the trophy's shared ItemData, so marking it equipped
                // or positioning it leaves the prefab's own item data untouched.
                var trophyData = TrophyOf(sd.m_prefab, h).m_itemData.Clone();
                trophyData.m_dropPrefab = TrophyOf(sd.m_prefab, h).gameObject;
                trophyData.m_stack = 1;
                trophyData.m_equipped = false;
                // Fills slots row by row from the sorted order. For example, index k = 9 lands at
                // column 1, row 1.
                trophyData.m_gridPos = new Vector2i(k % w, k / w);
                // Items are appended straight to the inventory's item list at precomputed
                // positions, instead of going through any placement logic.
                _inv.GetAllItems().Add(trophyData);
                k++;
                _mobOf[trophyData] = h;
                _builtFor.Add(h);
                if (!_mobName.ContainsKey(h))
                {
                    var ch = sd.m_prefab.GetComponent<Character>();
                    _mobName[h] = ch != null ? ContainerAccess.Localize(ch.m_name) : sd.m_prefab.name;
                }
            }
            if (_builtFor.Count != _found.Count) _builtFor.Clear();
            _found.Clear();
            _shownBiome = biome;
            Mark();
        }

        // 몬스터가 바뀌면 칸을 새로 만들지 않고 이 표시만 바뀐다.
        static void Mark()
        {
            if (_inv == null) return;
            // Slot m_equipped doubles as the pick marker. Only the trophy whose monster hash
            // equals _pick is flagged, and none are flagged when _pick is 0.
            foreach (var kv in _mobOf) kv.Key.m_equipped = _pick != 0 && kv.Value == _pick;
            // Raising the version triggers a title rewrite in Draw and clears the tooltip cache,
            // so the "click to pick/unpick" hint follows the new pick.
            _version++;
        }

        static int _version;   // Mark가 올림. 같으면 다시 그리지 않는다
        static int _settle;
        static bool _wasHover;

        internal static bool Active;
        static int _pick;                 // 누른 몬스터. 0이면 풀림
        static Heightmap.Biome _pickBiome;
        static bool _btnHidden;

        static void SetPick(Player p, int hash, Heightmap.Biome biome)
        {
            // The biome is kept with the pick so Tick can drop it once the player moves into a
            // different biome.
            _pick = hash; _pickBiome = biome;
            string name;
            _pickName = hash == 0 || !_mobName.TryGetValue(hash, out name) ? string.Empty : name;

            // 고른 몬스터는 내 Player의 ZDO에 심어 주변 스폰에서 읽는다.
            try
            {
                var nv = p != null ? p.GetComponent<ZNetView>() : null;
                // Only the owner of the player's ZNetView writes the ZDO. A hash of 0 overwrites
                // an earlier pick, which NearPicks then ignores.
                if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(KeyPick, hash);
            }
            catch { }
            Mark();

            // 보이는 효과가 없어 누른 쪽이 확인할 수 있게 알린다.
            try { if (p != null) p.Message(MessageHud.MessageType.TopLeft, hash == 0 ? "스폰율 증가를 풀었습니다" : "이 근처에서 " + _pickName + "이(가) 더 자주 나옵니다", 0, null); }
            catch { }
        }

        /// <summary>
        /// Row count of the unmodified container grid. FitPanel folds away the difference when the
        /// picker needs fewer rows.
        /// </summary>
        const int VanillaRows = 4;
        static readonly List<RectTransform> _fitInner = new List<RectTransform>();
        static RectTransform _fitPanel;
        static float _fitCut;
        static ScrollRect _sr;
        static Scrollbar _srBar;
        static Scrollbar _barHidden;
        static bool _srVertical;

        // 스크롤 칸에 세로 스크롤바가 빠져 있으면 다시 붙인다.
        static void HealScroll(InventoryGui gui)
        {
            try
            {
                // Re-attaches the grid's own m_scrollbar when the ScrollRect above the grid has no
                // vertical scrollbar, and turns vertical scrolling back on.
                var g = gui != null ? StorageWindow.ContainerGrid(gui) : null;
                if (g == null || g.m_gridRoot == null || g.m_scrollbar == null) return;
                var sr = g.m_gridRoot.GetComponentInParent<ScrollRect>();
                if (sr == null || sr.verticalScrollbar != null) return;
                sr.vertical = true;
                sr.verticalScrollbar = g.m_scrollbar;
            }
            catch { }
        }

        internal static void HandOff(InventoryGui gui)
        {
            // Used when the mod's storage window takes over. It undoes the fold and re-shows only
            // the weight box. The take-all and stack-all buttons are left as they are.
            UnfitPanel();
            if (!_btnHidden) return;
            try
            {
                var box = gui != null ? StorageWindow.WeightBox(gui) : null;
                if (box != null) box.SetActive(true);
            }
            catch { }
            _btnHidden = false;
        }
        internal static void OnShow(InventoryGui gui, Container container)
        {
            // Active is reset first, so any early return below leaves the picker inactive for this
            // opening.
            Active = false;
            // A real container is being opened, so everything the picker changed is put back and
            // the picker stays off.
            if (container != null) { RestoreButtons(gui); return; }
            if (!On) return;
            // 상자 창이 열려 있으면 그쪽에 양보한다.
            if (Plugin.Window != null && Plugin.Window.IsOpen) { HandOff(gui); return; }
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.GetCurrentCraftingStation() != null) return;
            if (InBase(player)) return;
            var biome = player.GetCurrentBiome();
            if (biome == Heightmap.Biome.None) return;
            // Any earlier fold is undone before Build, because FitPanel only folds when nothing is
            // already folded, and the row count may change.
            UnfitPanel();
            Build(biome);
            // Nothing to show when no monster in this biome has a trophy, so the picker stays
            // inactive.
            if (_inv == null || _mobOf.Count == 0) return;
            Active = true;
            _drawn = -1;
            // Draw calls ResetView on the grid for the next six calls while the panel settles
            // after opening.
            _settle = 6;
            try { if (Plugin.Window != null) Plugin.Window.SlideBegin(); }
            catch { }

        }

        internal static void OnHide(InventoryGui gui)
        {
            Active = false;
        }

        internal static void RestoreButtons(InventoryGui gui)
        {
            // Undoes the fold and restores the scrollbar on every call. The button restore below
            // runs only if Draw had hidden the buttons.
            UnfitPanel();
            HealScroll(gui);
            if (!_btnHidden) return;
            try
            {
                if (gui != null)
                {
                    if (gui.m_takeAllButton != null) gui.m_takeAllButton.gameObject.SetActive(true);
                    if (gui.m_stackAllButton != null) gui.m_stackAllButton.gameObject.SetActive(true);
                    var box = StorageWindow.WeightBox(gui);
                    if (box != null) box.SetActive(true);
                }
            }
            catch { }
            _btnHidden = false;
        }

        // 몬스터 칸이 기본 줄 수보다 적으면 상자 창과 그 안의 세로 고정 칸들을 그만큼 위로 접는다.
        static void FitPanel(InventoryGui gui, InventoryGrid g)
        {
            // Folds at most once until UnfitPanel clears _fitPanel, so repeated Draw calls do not
            // shrink the panel further.
            if (_fitPanel != null || gui.m_container == null || g.m_gridRoot == null || _inv == null) return;
            // For example, a two-row picker cuts (4 - 2) × m_elementSpace. With four or more rows
            // the cut is not positive and nothing is folded.
            float cut = (VanillaRows - _inv.GetHeight()) * g.m_elementSpace;
            if (cut <= 0f) return;
            var panel = _fitPanel = gui.m_container;
            _fitCut = cut;
            // Raising offsetMin.y lifts the panel's bottom edge by the cut.
            panel.offsetMin = new Vector2(panel.offsetMin.x, panel.offsetMin.y + cut);

            _fitInner.Clear();
            for (var t = g.m_gridRoot.parent; t != null && t != panel.transform; t = t.parent)
            {
                var rt = t as RectTransform;
                // Only ancestors whose vertical anchors coincide have a fixed height and would not
                // follow the panel, so only they get the same cut. The cut transforms are
                // remembered for undoing.
                if (rt == null || !Mathf.Approximately(rt.anchorMin.y, rt.anchorMax.y)) continue;
                _fitInner.Add(rt);
                rt.offsetMin = new Vector2(rt.offsetMin.x, rt.offsetMin.y + cut);
            }

            // 세로 스크롤을 끄고 맨 위로 둔다. 원래 값은 UnfitPanel에서 되돌린다.
            var sr = g.m_gridRoot.GetComponentInParent<ScrollRect>();
            if (sr != null)
            {
                _sr = sr;
                _srBar = sr.verticalScrollbar;
                _srVertical = sr.vertical;
                // 프리팹의 m_scrollbar는 scrollRect의 verticalScrollbar와 별개의 자리다.
                if (_srBar == null && g.m_scrollbar != null) { _srBar = g.m_scrollbar; _srVertical = true; }
                sr.verticalScrollbar = null;
                sr.vertical = false;
                sr.verticalNormalizedPosition = 1f;
            }
            var bar = g.m_scrollbar != null ? g.m_scrollbar : _srBar;
            // The bar is hidden only if it was active, and is remembered so UnfitPanel re-shows
            // just that one.
            if (bar != null && bar.gameObject.activeSelf) { bar.gameObject.SetActive(false); _barHidden = bar; }

            try { g.ResetView(); } catch { }
        }

        internal static void UnfitPanel()
        {
            // Reverses FitPanel using the stored cut. With nothing folded, the lists are empty,
            // the references are null and the cut is 0, so calling it again changes nothing.
            if (_sr != null) { _sr.vertical = _srVertical; _sr.verticalScrollbar = _srBar; }
            if (_barHidden != null) _barHidden.gameObject.SetActive(true);
            _sr = null; _srBar = null; _barHidden = null;
            foreach (var rt in _fitInner)
                if (rt != null) rt.offsetMin = new Vector2(rt.offsetMin.x, rt.offsetMin.y - _fitCut);
            _fitInner.Clear();
            if (_fitPanel != null) _fitPanel.offsetMin = new Vector2(_fitPanel.offsetMin.x, _fitPanel.offsetMin.y - _fitCut);
            _fitPanel = null;
            _fitCut = 0f;
        }

        internal static void Draw(InventoryGui gui)
        {
            // Cancels the storage window's slide that OnShow started, before the picker takes over
            // the container panel.
            try { if (Plugin.Window != null) Plugin.Window.UndoSlide(); } catch { }
            var g = StorageWindow.ContainerGrid(gui);
            if (g == null || _inv == null) return;
            var container = gui.m_container;
            if (!container.gameObject.activeSelf) container.gameObject.SetActive(true);
            // The take-all and stack-all buttons and the weight box are hidden once per showing.
            // _btnHidden records it so RestoreButtons and HandOff know to bring them back.
            if (!_btnHidden)
            {
                if (gui.m_takeAllButton != null) gui.m_takeAllButton.gameObject.SetActive(false);
                if (gui.m_stackAllButton != null) gui.m_stackAllButton.gameObject.SetActive(false);
                var sbox = StorageWindow.WeightBox(gui);
                if (sbox != null) sbox.SetActive(false);
                _btnHidden = true;
            }

            // 바뀐 것이 있거나 마우스가 창 위에 있을 때만 다시 그린다.
            bool gp = ZInput.IsGamepadActive();
            bool settling = _settle > 0;
            // The grid is forced to redraw while the version changed, while settling, before the
            // fold, or while a gamepad is active.
            bool label = _drawn != _version || settling || _fitPanel == null || gp;
            Rect cr;
            // If the panel's screen rect cannot be read, the mouse is treated as inside, so the
            // grid keeps redrawing.
            bool inside = !StorageWindow.ScreenRect(container, out cr) || cr.Contains(Input.mousePosition);
            // _wasHover adds one more redraw on the frame the mouse leaves, so hover effects are
            // cleared.
            bool redraw = label || inside || _wasHover;
            _wasHover = inside;
            if (redraw)
            {
                // Redrawing the grid resets its equip markers from the items, so PaintPick must
                // run right after it.
                g.UpdateInventory(_inv, null, null);
                PaintPick(g);
            }
            FitPanel(gui, g);
            if (settling)
            {
                _settle--;
                try { g.ResetView(); } catch { }
            }
            if (_drawn != _version)
            {
                _drawn = _version;
                if (gui.m_containerName != null)
                    gui.m_containerName.text = _pick == 0 || _pickBiome != _shownBiome || string.IsNullOrEmpty(_pickName) ? BiomeName(_shownBiome) : _pickName;
            }
        }

        // 고름을 m_label이 아니라 칸의 장착 표시로 칠한다.
        static readonly Func<InventoryGrid, List<InventoryElement>> G_elements =
            Fast.Getter<InventoryGrid, List<InventoryElement>>(AccessTools.Field(typeof(InventoryGrid), "m_elements"));

        static void PaintPick(InventoryGrid g)
        {
            // Reads the grid's element list through a compiled field getter. If the getter or the
            // list is missing, nothing is painted.
            var elements = G_elements == null ? null : G_elements.Invoke(g);
            if (elements == null) return;
            bool has = false;
            Vector2i paintAt = default(Vector2i);
            // Finds the first trophy that Mark flagged. The markers are enabled only at that grid
            // position and switched off everywhere else.
            foreach (var kv in _mobOf) if (kv.Key.m_equipped) { paintAt = kv.Key.m_gridPos; has = true; break; }
            foreach (var e in elements)
            {
                if (e == null || e.m_equiped == null) continue;
                bool on = has && e.Position.x == paintAt.x && e.Position.y == paintAt.y;
                // Writes to the marker only when its state differs, to avoid needless UI changes.
                if (e.m_equiped.enabled != on) e.m_equiped.enabled = on;
            }
        }

        internal static bool ShowsPicker(InventoryGrid grid)
        {
            if (grid == null || _inv == null) return false;
            // True whenever the grid holds the picker inventory, even after the picker was
            // deactivated. IsMine adds the Active check.
            try { return G_gridInv != null && G_gridInv.Invoke(grid) == _inv; }
            catch { return false; }
        }

        internal static bool IsMine(InventoryGrid grid)
        {
            if (!Active || grid == null || _inv == null) return false;
            try { return G_gridInv != null && G_gridInv.Invoke(grid) == _inv; }
            catch { return false; }
        }

        internal static void Click(ItemDrop.ItemData item)
        {
            int mob;
            if (item == null || !_mobOf.TryGetValue(item, out mob)) return;
            var p = Player.m_localPlayer;
            if (p == null) return;
            // Clicking the picked monster again passes 0 and releases it. Clicking any other
            // trophy replaces the pick.
            SetPick(p, _pick == mob ? 0 : mob, _shownBiome);
            // Forces the title to be rewritten on the next Draw.
            _drawn = -1;
        }

        static int _topicFor;
        static string _topic;

        /// <summary>
        /// Every defined Biome value, including combined and None values. Biomes filters it down to
        /// single bits.
        /// </summary>
        static readonly Heightmap.Biome[] AllBiomes = (Heightmap.Biome[])System.Enum.GetValues(typeof(Heightmap.Biome));
        /// <summary>툴팁은 바뀌지 않는 자료로 짠다.</summary>
        static readonly Dictionary<int, string> _tipCache = new Dictionary<int, string>();
        static int _tipVer = -1;

        static readonly System.Reflection.FieldInfo F_near = AccessTools.Field(typeof(SpawnSystem), "m_tempNearPlayers");
        /// <summary>
        /// Picks of the players near the current spawn check. NearPicks refills it and Wanted reads
        /// it.
        /// </summary>
        static System.Collections.Generic.HashSet<int> _picks = new System.Collections.Generic.HashSet<int>();
        static System.Collections.Generic.List<Player> _near;

        static readonly System.Func<Character, ZNetView> G_nview =
            Fast.Getter<Character, ZNetView>(AccessTools.Field(typeof(Character), "m_nview"));

        static string Biomes(Heightmap.Biome flags)
        {
            List<string> r = new List<string>();
            // Heightmap.Biome은 비트 마스크라 이름표는 비트마다 따로 붙인다.
            foreach (Heightmap.Biome b in AllBiomes)
            {
                if (b == Heightmap.Biome.None) continue;
                // A value with more than one bit shares a bit with itself minus one. For example,
                // 0b0110 & 0b0101 = 0b0100 is skipped, while 0b0100 & 0b0011 = 0 is kept.
                if ((b & (b - 1)) != 0) continue;                           // 한 비트만 선 것이 아니면 건너뜀
                if ((flags & b) != 0) r.Add(BiomeName(b));
            }
            // A mask with no single-bit match shows "-".
            return r.Count > 0 ? string.Join(", ", r) : "-";
        }
        static string Row(string k, string v) { return k + ": <color=orange>" + v + "</color>\n"; }
        /// <summary>
        /// Whole values print without decimals, for example 120 gives "120", while 7.5 keeps one
        /// decimal as "7.5".
        /// </summary>
        static string Num(float f) { return Mathf.Approximately(f, Mathf.Round(f)) ? Mathf.RoundToInt(f).ToString() : f.ToString("0.#"); }

        internal static string Tooltip(ItemDrop.ItemData item)
        {
            int h;
            if (!Active || item == null || !_mobOf.TryGetValue(item, out h)) return null;
            // 만들어 둔 자료는 몹과 바이옴의 설계라 버전이 같으면 바뀌지 않는다.
            if (_tipVer != _version) { _tipCache.Clear(); _tipVer = _version; }
            string cached;
            if (!_tipCache.TryGetValue(h, out cached)) { cached = BuildTooltip(h); _tipCache[h] = cached; }
            return cached;

        }
        static string BuildTooltip(int h)
        {
            SpawnSystem.SpawnData sd;
            if (!_sdOf.TryGetValue(h, out sd) || sd == null) return null;
            var sb = new System.Text.StringBuilder();
            // 바이옴의 가장자리·안쪽 조건도 같이 적는다.
            string area = sd.m_biomeArea == Heightmap.BiomeArea.Edge ? " (가장자리만)" : sd.m_biomeArea == Heightmap.BiomeArea.Median ? " (안쪽만)" : "";
            sb.Append(Row("바이옴", Biomes(sd.m_biome) + area));
            sb.Append(Row("시간", sd.m_spawnAtDay && sd.m_spawnAtNight ? "낮과 밤 모두" : sd.m_spawnAtDay ? "낮에만" : sd.m_spawnAtNight ? "밤에만" : "-"));
            // 날씨 조건이 있으면.
            if (sd.m_requiredEnvironments != null && sd.m_requiredEnvironments.Count > 0)
                sb.Append(Row("날씨", string.Join(", ", sd.m_requiredEnvironments.ToArray()) + "일 때만"));
            sb.Append(Row("고도", "해발 " + Num(sd.m_minAltitude) + "~" + Num(sd.m_maxAltitude) + "m"));
            if (sd.m_minOceanDepth > 0f || sd.m_maxOceanDepth > 0f)
                sb.Append(Row("바다 깊이", Num(sd.m_minOceanDepth) + "~" + Num(sd.m_maxOceanDepth) + "m"));
            if (sd.m_inForest != sd.m_outsideForest)
                sb.Append(Row("숲", sd.m_inForest ? "숲 안에서만" : "숲 밖에서만"));
            // 초 단위로는 감이 잡히지 않아 분으로 풀어 같이 쓴다.
            float interval = sd.m_spawnInterval;
            string chance = "기본 확률 " + Num(sd.m_spawnChance) + "% (고르면 100%)";
            sb.Append(Row("스폰 시도", Num(interval) + "초(" + Num(interval / 60f) + "분)마다, " + chance));
            sb.Append(Row("무리 크기", sd.m_groupSizeMin != sd.m_groupSizeMax ? sd.m_groupSizeMin + "~" + sd.m_groupSizeMax + "마리" : sd.m_groupSizeMin + "마리"));
            sb.Append(Row("최대 수", "주변에 " + sd.m_maxSpawned + "마리까지"));
            // A negative override means none is set, and the tooltip then shows 10% as the
            // level-up chance.
            float lvl = sd.m_overrideLevelupChance >= 0f ? sd.m_overrideLevelupChance : 10f;
            sb.Append(Row("레벨(별)", sd.m_minLevel + "~" + sd.m_maxLevel + ", 레벨업 확률 " + Num(lvl) + "%"));
            // 월드 중앙에서의 거리.
            if (sd.m_minDistanceFromCenter > 0f || sd.m_maxDistanceFromCenter > 0f)
                sb.Append(Row("월드 중심 거리", Num(sd.m_minDistanceFromCenter) + "~" + (sd.m_maxDistanceFromCenter > 0f ? Num(sd.m_maxDistanceFromCenter) : "∞") + "m"));
            sb.Append("\n<color=#aaaaaa>" + (_pick != h ? "누르면 이 몬스터가 더 자주 나오게 합니다" : "누르면 고르기를 풉니다") + "</color>");
            return sb.ToString();
        }

        /// <summary>칸의 이름 자리를 고른 몹의 이름으로 고친다. 같은 칸·버전이면 캐시를 쓴다.</summary>
        static int _topicVer = -1;

        internal static string Topic(ItemDrop.ItemData item)
        {
            int h;
            if (!Active || item == null || !_mobOf.TryGetValue(item, out h)) return null;
            // Only the last item's text is cached. It is reused while the same monster is asked
            // for again and the version has not changed.
            if (h == _topicFor && _topicVer == _version) return _topic;
            // A monster without a cached display name falls back to its prefab name, or "?" when
            // even the spawn entry is unavailable.
            string name; if (!_mobName.TryGetValue(h, out name)) { SpawnSystem.SpawnData d; name = _sdOf.TryGetValue(h, out d) && d != null && d.m_prefab != null ? d.m_prefab.name : "?"; }
            _topicFor = h; _topicVer = _version;
            _topic = _pick != h ? name : name + " <color=#7fbfff>(고름)</color>";
            return _topic;
        }

        internal static bool NearPicks()
        {
            _picks.Clear();
            // _picks is cleared before the early returns, so Wanted never sees picks from an
            // earlier check.
            if (!On || F_near == null) return false;
            // The static near-player list reference is fetched once and then reused, so later
            // calls read that same list's current contents.
            var list = _near ?? (_near = F_near.GetValue(null) as List<Player>);
            if (list == null || list.Count == 0) return false;
            foreach (var p in list)
            {
                if (p == null) continue;
                // The compiled getter is preferred, and GetComponent is used only when the getter
                // could not be built.
                var nv = G_nview == null ? p.GetComponent<ZNetView>() : G_nview(p);
                var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // A player with no valid ZDO, or with a stored 0, contributes no pick. The same
                // monster picked by two players is stored once.
                int pick = z != null ? z.GetInt(KeyPick) : 0;
                if (pick != 0) _picks.Add(pick);
            }
            return _picks.Count > 0;
        }

        internal static bool Wanted(SpawnSystem.SpawnData sd)
        {
            // Valid only after NearPicks has filled _picks for the current check. A spawn entry is
            // wanted when its prefab's name hash matches any nearby player's pick.
            return sd != null && sd.m_prefab != null && _picks.Contains(PrefabHash(sd.m_prefab));
        }

        public static void Tick()
        {
            if (_pick == 0) return;
            var p = Player.m_localPlayer;
            // Without a local player the pick is cleared only in memory, because there is no ZDO
            // to write.
            if (p == null) { _pick = 0; return; }
            bool drop = !On || p.IsDead();
            if (!drop)
            {
                // 바이옴을 알 수 없는 곳에서는 풀지 않는다.
                var now = p.GetCurrentBiome();
                // A biome of None is ignored, so passing through a place with an unknown biome
                // keeps the pick. Only a known, different biome releases it.
                if (now != Heightmap.Biome.None && now != _pickBiome) drop = true;
            }
            if (drop) SetPick(p, 0, Heightmap.Biome.None);
        }
    }
}
