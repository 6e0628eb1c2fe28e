/*
 * Moves the cells of the equipment-slot row out of the player inventory grid into a separate area
 * beside it and draws a background there. Relocate shrinks the grid to the rows above the slot
 * row, reparents the first six slot cells into a cached container at fixed offsets from Base, and
 * parks any further cells in an inactive container. It also labels each cell with its slot name
 * and tints cells red when the dragged item can't go there. UpdateBackground clones the panel's
 * "Bkg" image once, places it behind the slot area and keeps its sprite and colour in step with
 * the original. Created objects and lookups live in static fields until Clear drops them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Meldador.Equip
{
    // 장비 슬롯 영역 패널: 장비칸 행의 칸을 인벤토리 옆으로 옮기고 뒷배경을 그림
    static class Panel
    {
        /// <summary>
        /// Every slot cell position and the background centre are computed from this point.
        /// </summary>
        public static readonly Vector2 Base = new Vector2 (615, 20); // 패널 기준 위치

        // ===== 리플렉션 / 상수 =====

        static readonly FieldInfo F_elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        /// <summary>
        /// Relocate reads this list row-major: the cell in column s of the slot row is element row
        /// * width + s.
        /// </summary>
        static readonly Func<InventoryGrid, IList> G_elements = Fast.Getter<InventoryGrid, IList>(F_elements);

        // 칸 오프셋(Base 기준): 첫 열 x=60.5, 둘째 열 x=140.5; 행 y=-27, -107, -187 (칸 간격 80)
        static readonly Vector2 Origin = new Vector2(60.5f, -27f);
        /// <summary>
        /// Indexed by slot number: slots 0–2 run down the first column and 3–5 down the second.
        /// Slot 4 lands at Base + Origin + (80,-80) = (755.5, -87).
        /// </summary>
        static readonly Vector2[] Offsets = new Vector2[]
        {
            new Vector2(0, 0), new Vector2(0, -80), new Vector2(0, -160),
            new Vector2(80, 0), new Vector2(80, -80), new Vector2(80, -160)
        };

        // 뒷배경(원본 Bkg 이미지 복사본)
        static readonly Vector2 BgCenter = new Vector2(135.5f, -139f);   // 중심(Base 기준)
        /// <summary>
        /// Centred at Base + BgCenter = (750.5, -119), spanning x 661.5–839.5 and y 11 to -249,
        /// around all six cell positions.
        /// </summary>
        static readonly Vector2 BgSize = new Vector2(178, 260);      // 크기

        // ===== 캐시 =====
        static RectTransform _slotRoot;             // 슬롯 칸 컨테이너
        static RectTransform _hiddenRoot;           // 숨긴 칸을 두는 비활성 컨테이너
        static RectTransform _bg;                   // 배경(생성된 사본)
        static Image _bkgImage;                     // 원본 배경
        static Image _bgImage;                      // Image 생성된 사본
        /// <summary>
        /// Color.clear also marks the button colours as not yet cached; SetColor fills them on
        /// first use.
        /// </summary>
        static Color _normal = Color.clear, _highlight = Color.clear;    // 버튼 기본색 캐시
        static float _labelFont = -1f;              // 원본 글꼴 크기(-1=미캐시)

        // ===== 라벨 캐시 =====
        static readonly Dictionary<InventoryElement, TMP_Text> _labels = new Dictionary<InventoryElement, TMP_Text>();

        /// <summary>
        /// Drops references only; objects already created are not destroyed, and the next calls
        /// build or look up fresh ones.
        /// </summary>
        public static void Clear()
        {
            _slotRoot = null; _hiddenRoot = null; _bg = null; _bkgImage = null; _bgImage = null; _labels.Clear();
            _normal = _highlight = Color.clear; _labelFont = -1f;
        }

        public static void UpdateBackground()
        {
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null) return;

            // Until the panel has a "Bkg" child with an Image, nothing is drawn and the call
            // returns early.
            if (_bkgImage == null) // 원본 배경 이미지 찾기 (없으면 그리지 않음)
            {
                Transform src = gui.m_player.Find("Bkg");
                if (src == null) return;
                _bkgImage = src.GetComponent<Image>();
                if (_bkgImage == null) return;
            }
            if (_bg == null) // 원본 배경 복사
            {
                var src = (RectTransform)_bkgImage.transform;
                _bg = UnityEngine.Object.Instantiate(src, gui.m_player, false);
                _bg.name = "LanremexEquipBkg";
                Transform darken = gui.m_player.Find("Darken");
                // Later siblings render on top, so the copy draws just above Darken, or the
                // original, and below the slot container, which is made the last sibling.
                int idx = (darken != null ? darken.GetSiblingIndex() : src.GetSiblingIndex()) + 1;
                _bg.SetSiblingIndex(idx); // Darken(없으면 원본) 바로 다음
                _bg.anchorMin = _bg.anchorMax = new Vector2(0f, 1f); _bg.pivot = new Vector2(0.5f, 0.5f); _bg.localScale = Vector3.one;
                // Removes the cloned children so only the background image itself remains.
                for (int i = _bg.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_bg.GetChild(i).gameObject); // 자식 제거
                var img = _bg.GetComponent<Image>();
                // Lets the copy receive pointer raycasts over the slot area.
                if (img != null) img.raycastTarget = true;
            }

            // The background is shown only while a slot row exists.
            bool on = Slots.Row >= 0;
            if (_bg.gameObject.activeSelf != on) _bg.gameObject.SetActive(on);
            if (!on) return;
            // Each property is written only when it differs, so repeated calls leave unchanged
            // values alone.
            if (_bg.sizeDelta != BgSize) _bg.sizeDelta = BgSize;
            Vector2 c = Base + BgCenter; // 앵커=좌상, 피벗=중심
            if (_bg.anchoredPosition != c) _bg.anchoredPosition = c;
            if (_bgImage == null) _bgImage = _bg.GetComponent<Image>();
            var d = _bgImage;
            if (d != null)
            {
                if (d.sprite != _bkgImage.sprite) d.sprite = _bkgImage.sprite;
                if (d.overrideSprite != _bkgImage.overrideSprite) d.overrideSprite = _bkgImage.overrideSprite;
                if (d.color != _bkgImage.color) d.color = _bkgImage.color; // 원본/테마가 색 바꾸면 동기화
            }
        }

        // ===== 슬롯 컨테이너(패널 직속, 앵커 좌하, 그리드 원점 위치) =====
        static RectTransform EnsureSlotRoot(InventoryGrid grid, RectTransform player)
        {
            // Returns null when the grid root, its parent or the panel is missing; otherwise the
            // container is built once and reused.
            var gridRoot = grid.m_gridRoot;
            if (gridRoot == null || gridRoot.parent == null || player == null) return null;
            if (_slotRoot != null) return _slotRoot;
            // 한 번 만들고 캐시
            _slotRoot = new GameObject("LanremexEquipSlotRoot", typeof(RectTransform)).GetComponent<RectTransform>();
            _slotRoot.SetParent(player, false);
            _slotRoot.localScale = Vector3.one; _slotRoot.localRotation = Quaternion.identity;
            _slotRoot.SetAsLastSibling();
            _slotRoot.anchorMin = _slotRoot.anchorMax = Vector2.zero;
            // Same pivot and size as the grid root, so reparented cells keep consistent local
            // coordinates.
            _slotRoot.pivot = gridRoot.pivot;
            // 크기는 그리드와 같게
            _slotRoot.sizeDelta = gridRoot.rect.size;
            // 위치: 그리드 원점을 패널 공간으로 변환
            Vector3 p = gridRoot.localPosition - (Vector3)gridRoot.anchoredPosition;
            if (ToPanelSpace(gridRoot.parent, player, p, out Vector3 loc)) _slotRoot.localPosition = loc;
            else _slotRoot.position = gridRoot.parent.TransformPoint(p); // 패널 아래가 아니면 월드 좌표로
            return _slotRoot;
        }

        // from 로컬 점을 panel 로컬 공간으로 변환
        static bool ToPanelSpace(Transform from, Transform panel, Vector3 p, out Vector3 result)
        {
            // Applies each transform's local scale, rotation and translation while walking up to
            // panel. If panel is never reached, false is returned with the point in world space.
            for (Transform t = from; t != null; t = t.parent)
            {
                if (t == panel) { result = p; return true; }
                p = t.localPosition + t.localRotation * Vector3.Scale(t.localScale, p); // = TransformPoint
            }
            result = p;
            return false;
        }

        // 숨긴 칸 보관용 비활성 컨테이너
        static RectTransform EnsureHiddenRoot(RectTransform player)
        {
            // Built once; with no panel, the current value, possibly null, is returned.
            if (_hiddenRoot != null || player == null) return _hiddenRoot;
            _hiddenRoot = new GameObject("LanremexEquipHidden", typeof(RectTransform)).GetComponent<RectTransform>();
            _hiddenRoot.SetParent(player, false);
            _hiddenRoot.anchorMin = _hiddenRoot.anchorMax = Vector2.zero;
            // Inactive and far off-screen, so parked cells neither render nor take input.
            _hiddenRoot.anchoredPosition = new Vector2(-100000, 0);
            _hiddenRoot.gameObject.SetActive(false);
            return _hiddenRoot;
        }

        public static void Relocate(InventoryGrid grid)
        {
            InventoryGui gui = InventoryGui.instance;
            // Only the player's own grid is rearranged, and only while a slot row exists.
            if (gui == null || grid != gui.m_playerGrid || Slots.Row < 0 || G_elements == null) return;
            Inventory inv = grid.GetInventory();
            if (!Slots.IsPlayerInv(inv)) return;
            IList elements = G_elements(grid);
            if (elements == null) return;
            int width = inv.GetWidth();
            int row = Slots.Row;
            int first = row * width;
            // The list must reach past the whole slot row: width 8 and row 4 use elements 32–39,
            // so at least 40 are needed.
            if (elements.Count < first + width) return; // 아직 만들어지지 않은 상태 → 다음 프레임

            // 그리드 높이를 보이는 행까지로
            if (grid.m_gridRoot != null)
            {
                // Height covers the rows above the slot row: row 4 with an element space of 70
                // gives 280.
                float vis = row * grid.m_elementSpace;
                if (Mathf.Abs(grid.m_gridRoot.rect.height - vis) > 0.01f)
                    grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, vis);
            }

            RectTransform slotRoot = EnsureSlotRoot(grid, gui.m_player);
            RectTransform hidden = EnsureHiddenRoot(gui.m_player);
            // Falls back to the grid root if the slot container could not be made.
            Transform parent = slotRoot != null ? slotRoot : grid.m_gridRoot; // 슬롯 컨테이너가 없으면 그리드에
            ItemDrop.ItemData dragging = Drag.CurrentDragItem();

            for (int s = 0; s < width; s++)
            {
                var e = elements[first + s] as InventoryElement;
                if (e == null) continue;
                GameObject go = e.gameObject;
                // Only six positions exist, so columns from 6 up are hidden.
                if (s >= 6)
                {
                    if (go.activeSelf) go.SetActive(false);
                    if (hidden != null && go.transform.parent != hidden) go.transform.SetParent(hidden, false);
                    continue;
                }
                if (!go.activeSelf) go.SetActive(true);
                if (parent != null && go.transform.parent != parent) go.transform.SetParent(parent, false);
                var rt = go.transform as RectTransform;
                if (rt != null)
                {
                    Vector2 pos = Base + Origin + Offsets[s];
                    if (rt.anchoredPosition != pos) rt.anchoredPosition = pos; // 바뀔 때만 설정
                }
                SetLabel(e, s);
                // Red only while something is being dragged and it doesn't fit this slot;
                // otherwise the cached default colours.
                SetColor(e.m_button, dragging != null && !Drag.WouldFit(s, dragging));
            }
        }

        // 칸 라벨(슬롯 이름) 표시
        static void SetLabel(InventoryElement e, int slot)
        {
            TMP_Text tx;
            if (!_labels.TryGetValue(e, out tx) || tx == null)
            {
                // The cache is bounded by clearing it entirely once it holds more than 64 entries.
                if (_labels.Count > 64) _labels.Clear();
                Transform bind = e.transform.Find("binding");
                tx = bind == null ? null : bind.GetComponent<TMP_Text>();
                if (tx == null) return;
                _labels[e] = tx;
            }

            GameObject go = tx.gameObject;
            if (!go.activeSelf) go.SetActive(true);
            if (!tx.enabled) tx.enabled = true;
            // The first label seen sets the reference size, later used as the auto-size maximum.
            if (_labelFont < 0) _labelFont = tx.fontSize; // 원본 글꼴 크기 캐시
            string text = Slots.Names[slot]; // 슬롯 이름
            if (tx.text != text) tx.text = text;
            RectTransform r = tx.rectTransform;
            if (r != null)
            {
                var top = new Vector2(0.5f, 1f); if (r.anchorMin != top) r.anchorMin = top;
                if (r.anchorMax != top) r.anchorMax = top;
                // Top-centre anchor with a bottom pivot puts the 78×15 label just above its cell.
                var bottom = new Vector2(0.5f, 0f); if (r.pivot != bottom) r.pivot = bottom; // 칸 위쪽 가운데, 아래쪽 기준
                var pos = new Vector2(0f, 1f); if (r.anchoredPosition != pos) r.anchoredPosition = pos;
                var size = new Vector2(78f, 15f); if (r.sizeDelta != size) r.sizeDelta = size;
            }
            if (tx.textWrappingMode != TextWrappingModes.NoWrap) tx.textWrappingMode = TextWrappingModes.NoWrap; // 줄바꿈 없음
            if (tx.alignment != TextAlignmentOptions.Bottom) tx.alignment = TextAlignmentOptions.Bottom;
            // Auto-sizing runs between 8 and the original size, and only once that size is known.
            if (_labelFont > 0)
            {
                if (tx.fontSizeMax != _labelFont) tx.fontSizeMax = _labelFont;
                if (tx.fontSizeMin != 8f) tx.fontSizeMin = 8f;
                if (!tx.enableAutoSizing) tx.enableAutoSizing = true; // 긴 이름은 자동으로 줄임
            }
        }

        // 끌고 있는 아이템이 맞지 않는 칸은 붉게 표시(기본색 캐시)
        static void SetColor(Button button, bool unfit)
        {
            if (button == null) return;
            ColorBlock cb = button.colors;
            // Defaults are read from the first button seen and reused for every other cell.
            if (_normal == Color.clear) { _normal = cb.normalColor; _highlight = cb.highlightedColor; }
            Color normal = unfit ? new Color(0.80f, 0.20f, 0.20f, 0.50f) : _normal;
            Color highlight = unfit ? new Color(0.90f, 0.30f, 0.30f, 0.70f) : _highlight;
            // Colours are reassigned only when they change.
            if (cb.normalColor != normal || cb.highlightedColor != highlight)
            {
                cb.normalColor = normal; cb.highlightedColor = highlight;
                button.colors = cb;
            }
        }
    }
}
