/*
 * Draws an IMGUI search field over the crafting panel while the storage window is open, and uses
 * its trimmed text to narrow recipe lists. Filter drops recipes whose localized item name lacks
 * the query. On the craft tab it also adds enabled, non-DLC, unknown recipes that match and whose
 * station is nearby, and remembers them in _unknown so MarkUnknown can tag their rows. OnGUI
 * places the field once per frame from the panel and upgrade-tab rects and handles focus and IME
 * mode. When the query differs from _applied on a repaint, it calls the private
 * UpdateCraftingPanel(false).
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Meldador.Storage
{
    // 통합 창이 열린 동안 제작 목록 위에 놓이는 레시피 검색칸입니다.
    internal static class CraftSearch
    {
        /// <summary>
        /// These are per-frame caches, because IMGUI calls OnGUI once per event and so several
        /// times in one frame.
        /// </summary>
        static int _rectFrame = -1;
        /// <summary>
        /// _q holds the raw typed text. _applied holds the query last taken by Filter or by the
        /// repaint refresh, so a mismatch means the list is out of date.
        /// </summary>
        static string _q = string.Empty, _applied = string.Empty;
        /// <summary>
        /// _cr and _tr are the screen rects of the crafting panel and the upgrade tab. _rectOk is
        /// true only when both were resolved this frame.
        /// </summary>
        static Rect _cr, _tr; static bool _rectOk;

        static GUIStyle _field, _ph;
        static bool _tipCovers; static int _tipFrame = -1;
        // 번역된 이름 캐시(4096개를 넘으면 비움)와, 검색으로 덧붙인 미습득 레시피. 후보가 있을 때만 MarkUnknown이 작업합니다.
        static readonly Dictionary<string, string> _names = new Dictionary<string, string>();
        static readonly HashSet<Recipe> _unknown = new HashSet<Recipe>();
        /// <summary>
        /// When the field can't be found this is null, and MarkUnknown then does nothing.
        /// </summary>
        static readonly System.Reflection.FieldInfo F_avail = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        /// <summary>
        /// Passing null gives an empty string, and the token itself is kept when Localize returns
        /// null. Because the cache is cleared only once its count is already above 4096, it holds
        /// at most 4097 names.
        /// </summary>
        static string L(string t)
        {
            if (t == null) return string.Empty;
            string v;
            if (_names.TryGetValue(t, out v)) return v;
            v = ContainerAccess.Localize(t) ?? t;
            if (_names.Count > 4096) _names.Clear();
            _names[t] = v;
            return v;
        }

        // 레시피 이름에 검색어가 들어가는 것만 남깁니다.
        public static string Query
        {
            // When the window is closed this is empty, so Filter only clears _unknown and leaves
            // the list as it is.
            get { return Active ? (_q ?? string.Empty).Trim() : string.Empty; }
        }
        public static void Filter(List<Recipe> recipes)
        {
            string q = Query;
            _applied = q;
            // _unknown is cleared before the empty check, so tags from an earlier search disappear
            // once the query is emptied.
            _unknown.Clear();
            if (q.Length == 0 || recipes == null) return;
            // The match is ordinal and ignores case on the localized name. For example, the query
            // "axe" keeps a recipe named "Battleaxe".
            recipes.RemoveAll(r => r == null || r.m_item == null || L(r.m_item.m_itemData.m_shared.m_name).IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0);

            // 제작 탭에서는 아직 모르는 레시피 중 이름이 맞고 필요한 제작대가 가까이 있는 것도 덧붙입니다.
            var gui = InventoryGui.instance;
            var me = Player.m_localPlayer;
            if (gui == null || me == null || ObjectDB.instance == null || !gui.InCraftTab()) return;
            // Recipes already in the list are skipped, so none is added twice.
            var have = new HashSet<Recipe>(recipes);
            foreach (var rec in ObjectDB.instance.m_recipes)
            {
                if (rec == null || !rec.m_enabled || rec.m_item == null || have.Contains(rec)) continue;
                var sh = rec.m_item.m_itemData.m_shared;
                if (!string.IsNullOrEmpty(sh.m_dlc) || me.IsRecipeKnown(sh.m_name)) continue;
                if (L(sh.m_name).IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool okStation;
                // A throw from the station check counts as no station nearby.
                try { okStation = me.RequiredCraftingStation(rec, 1, false); } catch { okStation = false; }
                if (!okStation) continue;
                recipes.Add(rec);
                _unknown.Add(rec);
            }
        }

        // 덧붙인 레시피의 목록 줄 이름 뒤에 "(미습득)"을 붙입니다.
        public static bool IsUnknown(Recipe r) { return r != null && _unknown.Count > 0 && _unknown.Contains(r); }
        public static void MarkUnknown(InventoryGui gui)
        {
            // It returns at once when this search added nothing.
            if (_unknown.Count == 0 || gui == null || F_avail == null) return;
            var list = F_avail.GetValue(gui) as System.Collections.IList;
            if (list == null || !RecipePairs.Init(list)) return;
            for (int i = 0; i < list.Count; i++)
            {
                Recipe rec; ItemDrop.ItemData it; GameObject go; bool canCraft;
                RecipePairs.Read(list, i, out rec, out it, out go, out canCraft);
                // Only rows whose recipe was added by Filter are touched.
                if (rec == null || go == null || !_unknown.Contains(rec)) continue;
                var t = go.transform.Find("name");
                TMP_Text txt = t != null ? t.GetComponent<TMP_Text>() : null;
                if (txt == null) continue;
                // Without this check, repeated calls on the same row text would append the tag
                // again and again.
                if (txt.text.IndexOf("(미습득)", StringComparison.Ordinal) < 0)
                    txt.text += " <color=#a08060>(미습득)</color>";
            }
        }

        static readonly Color FrameColor = new Color32(110, 82, 50, 255);
        /// <summary>
        /// Draws four strips of thickness t just outside r, restoring GUI.color afterwards. For a
        /// 200-wide r and t of 1, the top and bottom strips are 202 wide and start at x - 1.
        /// </summary>
        static void DrawFrame(Rect r, float t)
        {
            var old = GUI.color; GUI.color = FrameColor;
            Texture2D w = Texture2D.whiteTexture;
            GUI.DrawTexture(new Rect(r.x - t, r.y - t, r.width + 2 * t, t), w);
            GUI.DrawTexture(new Rect(r.x - t, r.yMax, r.width + 2 * t, t), w);
            GUI.DrawTexture(new Rect(r.x - t, r.y, t, r.height), w);
            GUI.DrawTexture(new Rect(r.xMax, r.y, t, r.height), w);
            GUI.color = old;
        }
        static bool Active { get { return Plugin.Window != null && Plugin.Window.IsOpen; } }

        /// <summary>
        /// P_Search_Button reads this flag to block game button input while the user types.
        /// </summary>
        public static bool Focused;
        public static void OnGUI()
        {
            var gui = InventoryGui.instance;
            if (gui == null || !Active || !InventoryGui.IsVisible() || gui.m_crafting == null || !gui.m_crafting.gameObject.activeInHierarchy)
            {
                if (Focused) { Focused = false; try { Input.imeCompositionMode = IMECompositionMode.Auto; } catch { } }
                // The query is reset only when the window or the inventory closes. It is kept
                // while just the crafting panel is inactive.
                if (gui == null || !Active || !InventoryGui.IsVisible()) { _q = string.Empty; _applied = string.Empty; }
                return;
            }
            if (Time.frameCount != _rectFrame)
            {
                _rectFrame = Time.frameCount;
                RectTransform trw = gui.m_tabUpgrade != null ? gui.m_tabUpgrade.transform as RectTransform : null;
                _rectOk = StorageWindow.ScreenRect(gui.m_crafting, out _cr) && trw != null && StorageWindow.ScreenRect(trw, out _tr);
            }
            if (!_rectOk) return;
            Rect cr = _cr, tr = _tr;
            // This is the number of screen pixels per panel unit, with Max guarding against a zero
            // width. For a 400-unit panel drawn 800 px wide, it is 2, so the gutter is 16 px and
            // the right margin is 88 px.
            float canvasScale = cr.width / Mathf.Max(1f, gui.m_crafting.rect.width);
            float gutterW = 8f * canvasScale;
            float left = tr.xMax + gutterW;
            float right = cr.xMax - 44f * canvasScale;
            // The field is skipped when less than 60 scaled units of width remain.
            if (right - left < 60f * canvasScale) return;
            float h = Mathf.Round(tr.height * 0.7f);
            float upY = tr.height * 0.47f;
            // Screen.height - tr.yMax turns the tab's top edge into IMGUI's top-down y. For a
            // 40-px tab, h is 28 and the field's centre sits 18.8 px below that edge.
            var r = new Rect(left, Mathf.Round(Screen.height - tr.yMax + upY - h * 0.5f), right - left, h);
            if (Time.frameCount != _tipFrame) { _tipFrame = Time.frameCount; _tipCovers = StorageWindow.TooltipCoversCore(r); }
            // A tooltip hides the field only while the field isn't focused, so typing is never cut
            // off.
            if (!Focused && _tipCovers) return;

            UiSkin.Ensure();
            if (_field == null)
            {
                _field = new GUIStyle(UiSkin.FieldStyle);
                _ph = new GUIStyle(UiSkin.Placeholder); _ph.fontStyle = FontStyle.Normal;
            }
            { int fsc = Mathf.Clamp(Mathf.RoundToInt(h * 0.55f), 11, 22); _ph.fontSize = fsc; _field.fontSize = fsc; }
            Event ev = Event.current;
            if (ev.type == EventType.Repaint) DrawFrame(r, 1f);
            // Naming the control lets GetNameOfFocusedControl tell whether this field has focus.
            GUI.SetNextControlName("meldador_craftsearch");
            _q = GUI.TextField(r, _q ?? string.Empty, 40, _field);
            bool focused = GUI.GetNameOfFocusedControl() == "meldador_craftsearch";
            if (string.IsNullOrEmpty(_q) && !focused) GUI.Label(r, "레시피 검색…", _ph);
            // Escape, Enter and Tab drop focus and consume the key, so the game doesn't react to
            // it.
            if (focused && ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Escape || ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter || ev.keyCode == KeyCode.Tab)) { GUI.FocusControl(null); ev.Use(); focused = false; }
            // A click outside the field drops focus, but the event isn't consumed, so the click
            // still reaches whatever is under it.
            if (focused && ev.type == EventType.MouseDown && !r.Contains(ev.mousePosition)) { GUI.FocusControl(null); focused = false; }
            // IME composition is switched only when focus changes. It is on while typing and back
            // to Auto otherwise.
            if (focused != Focused) { try { Input.imeCompositionMode = focused ? IMECompositionMode.On : IMECompositionMode.Auto; } catch { } }
            Focused = focused;
            // _applied is set before the invoke, so each change refreshes the panel once and a
            // throwing refresh isn't retried every frame. Running only on Repaint skips the other
            // events.
            if (ev.type == EventType.Repaint && Query != _applied && M_updatePanel != null) { _applied = Query; try { M_updatePanel.Invoke(gui, new object[] { false }); } catch { } }
        }

        /// <summary>
        /// When the method isn't found this is null, and the refresh in OnGUI is skipped.
        /// </summary>
        static readonly System.Reflection.MethodInfo M_updatePanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel", new Type[] { typeof(bool) });
    }
}
