/*
 * Turns a press, drag and release of the cultivator's place button into one planting of a whole
 * rectangle of cells. On press, Input records an anchor, horizontal row and column unit axes, and
 * step lengths from the current placement state. While the button is held, Layout projects the
 * ghost's offset onto those axes to get a row and column count, caps the total, resizes the ghost
 * grid, and pins the base back to the anchor. On release, Release writes the current time into
 * Player's place-press field so the existing placement path runs with the overridden grid. After
 * then clears that field and resets the shared static state once Player.Update has run.
 * PlantConfig exposes the drag size only while Override is set, binds the module's settings, and a
 * Harmony postfix adds a key hint to beehive hover text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Farm.Plant
{
    /// <summary>
    /// 쇠스랑 드래그 심기.
    ///
    /// 드래그로 정한 직사각형만큼의 격자를 이미 있는 심기 코드에 한 번에 넘긴다
    /// (상호작용은 쇠스랑의 버튼·사운드 경로 그대로). 설정 '드래그로 심기'로 켜고 끈다.
    /// </summary>
    internal static class DragPlant
    {
        /// <summary>드래그로 정한 격자 크기를 쓰는 중인가.</summary>
        public static bool Override;

        /// <summary>
        /// Reflection handle to Player's private press-time field. Release writes Time.time into it
        /// to start a placement, and After writes -9999 to clear it. If the field is not found,
        /// Release ends the session without placing.
        /// </summary>
        private static readonly FieldInfo F_pressed = AccessTools.Field(typeof(Player), "m_placePressedTime");

        /// <summary>
        /// Drag size in cells. End resets it to 1×1, and PlantConfig.Rows/Columns publish it only
        /// while Override is true.
        /// </summary>
        public static int Rows = 1, Cols = 1;

        /// <summary>
        /// _pressing means a press session is live, _dragged latches once the ghost leaves the
        /// first cell, and _placing spans from Release to After, during which Input does nothing.
        /// </summary>
        private static bool _pressing, _dragged, _placing;
        private static Vector3 _anchor, _rUnit, _cUnit;   // 격자 시작 위치, 격자선 방향(수평)
        private static float _rStep, _cStep;              // 격자선 사이 거리
        private static bool _endAfter;                    // Player.Update 뒤에 풀기

        private static string _cropName;
        private static bool _snapped, _aligned;           // 기존 작물 격자에 붙었는지, 정렬 켜짐 여부
        private static float _spacing;                    // 작물 간격

        // 드래그로 본 식물은 진단 로그를 한 번만 남긴다
        private static readonly HashSet<string> _logged = new HashSet<string>();

        /// <summary>
        /// True from press until Release issues the placement; false again once placing starts or
        /// the session ends.
        /// </summary>
        public static bool Suppress => _pressing && !_placing;

        /// <summary>
        /// All conditions must hold: local player only, the module and drag setting on, a
        /// cultivator held, place mode, ghost and selected piece both plants or pickables, and no
        /// bulk planting already in progress.
        /// </summary>
        private static bool Usable(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return false;
            PlantConfig cfg = PlantModule.Cfg;
            if (!cfg.ModActive || !cfg.DragPlanting || !ModUtils.HoldingCultivator) return false;
            if (!p.InPlaceMode()) return false;

            GameObject ghost = PlacementState.PlacementGhost;
            if (!ghost || !ModUtils.IsPlantOrPickable(ghost)) return false;

            if (PlacementController.IsPlanting) return false;

            Piece target = p.GetSelectedPiece();
            return target != null && ModUtils.IsPlantOrPickable(target.gameObject);
        }

        /// <summary>
        /// Down is true only on the frame the mouse attack or gamepad place button goes down; Held
        /// stays true while either is held.
        /// </summary>
        private static bool Down() => ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace");
        private static bool Held() => ZInput.GetButton("Attack") || ZInput.GetButton("JoyPlace");

        /// <summary>간격을 0.5 m의 배수로 올림한다(최소 0.5 m).</summary>
        private static float GridStep(float step)
            => Mathf.Max(0.5f, Mathf.Ceil(step / 0.5f - 0.001f) * 0.5f);

        /// <summary>
        /// 누르면 이번 드래그의 기준점·방향을 잡고, 떼면 놓기를 시작한다.
        /// </summary>
        public static void Input(Player p, bool takeInput)
        {
            // While placing, everything is ignored. When idle, only a fresh press with input
            // allowed goes on. During a session, takeInput is not required, so a release is still
            // seen.
            if (_placing || (!_pressing && (!takeInput || !Down()))) return;

            // If the conditions stop holding mid-drag (for example, the tool is switched), the
            // session is cancelled, which also restores the normal grid.
            if (!Usable(p))
            {
                if (_pressing) Cancel();
                return;
            }

            if (!_pressing)
            {
                if (!takeInput || !Down()) return;

                GameObject ghost = PlacementState.PlacementGhost;
                // A hidden ghost or an open radial menu ignores the press without starting a
                // session.
                if (!ghost.activeSelf || Hud.InRadial()) return;

                // The anchor is taken before Layout moves anything. The row and column vectors
                // carry spacing as their length and are flattened so steps are horizontal.
                _anchor = PlacementState.BasePosition;
                Vector3 rowStep = PlacementState.RowDirection;
                Vector3 colStep = PlacementState.ColumnDirection;
                float spacing = ModUtils.GetPieceSpacing(ghost);
                rowStep.y = 0f; colStep.y = 0f;
                // A vector of length 0.01 or less counts as absent. The step then falls back to
                // the ghost's spacing, and the row axis to world forward.
                _rStep = rowStep.magnitude > 0.01f ? rowStep.magnitude : spacing;
                _cStep = colStep.magnitude > 0.01f ? colStep.magnitude : spacing;

                _rUnit = rowStep.magnitude > 0.01f ? rowStep.normalized : Vector3.forward;
                // Cross(up, row) is the horizontal perpendicular. With row = forward (0,0,1), it
                // gives (1,0,0), world right.
                _cUnit = colStep.magnitude > 0.01f ? colStep.normalized : Vector3.Cross(Vector3.up, _rUnit);

                // With alignment on and a snap to an existing crop, the snap's axes and steps are
                // kept unchanged. Only an unsnapped ghost uses its own rotation axes.
                if (GridGate.Aligning())
                {
                    if (PlacementState.SnapDirection == Vector3.zero)
                    {
                        // 기존 작물에 붙지 않았으면 고스트 회전 축을 격자 방향으로 쓴다.
                        Quaternion rot = ghost.transform.rotation;
                        Vector3 fwd = rot * Vector3.forward;
                        Vector3 rgt = rot * Vector3.right;
                        fwd.y = 0f; rgt.y = 0f;
                        // 간격은 0.5의 배수로 맞춘다.
                        if (fwd.sqrMagnitude > 0.0001f && rgt.sqrMagnitude > 0.0001f)
                        {
                            _rUnit = fwd.normalized; _cUnit = rgt.normalized;
                            // Steps round up to 0.5 m multiples, minimum 0.5. For 0.8: 0.8/0.5 −
                            // 0.001 = 1.599, ceil 2, so 1.0. For exactly 1.0: 1.999, ceil 2, still
                            // 1.0, because the 0.001 keeps exact multiples from growing a step.
                            // For 0.2: 0.5.
                            _rStep = GridStep(_rStep);
                            _cStep = GridStep(_cStep);
                        }
                    }
                }
                else
                {
                    // With alignment off, rows follow the flattened view direction. Looking
                    // straight up or down falls back to the body's forward. If both are
                    // degenerate, the earlier axes remain and the steps are never rounded.
                    Vector3 look = p.GetLookDir(); look.y = 0f;
                    if (look.sqrMagnitude < 0.0001f) { look = p.transform.forward; look.y = 0f; }
                    if (look.sqrMagnitude > 0.0001f)
                    {
                        _rUnit = look.normalized;
                        _cUnit = Vector3.Cross(Vector3.up, _rUnit).normalized;
                    }
                }

                _pressing = true;
                _dragged = false;
                // Crop name, snap and alignment flags, and spacing are captured only for the
                // diagnostic log.
                _cropName = Utils.GetPrefabName(ghost);
                _snapped = PlacementState.SnapDirection != Vector3.zero;
                _aligned = GridGate.Aligning();
                _spacing = spacing;

                // 캐시한 상태표를 지운다.
                GhostStatus.ClearCache();

                // The session starts at 1×1 with Override still false; Layout sets it once the
                // ghost leaves the first cell.
                Rows = Cols = 1;
                return;
            }

            // 드래그 중 조각 선택 창이 열리면 취소한다.
            if (Hud.IsPieceSelectionVisible()) { Cancel(); return; }

            // The first frame without the button held triggers the release.
            if (!Held())
                Release(p);
        }

        /// <summary>
        /// 고스트 위치로 드래그한 칸 수를 정하고, 격자 기준을 누른 곳에 고정한다.
        /// 드래그 중이면 true.
        /// </summary>
        public static bool Layout(Player p)
        {
            // False means no session, or a press that has not left its first cell yet, so callers
            // keep normal single placement.
            if (!_pressing) return false;

            GameObject ghost = PlacementState.PlacementGhost;
            if (!ghost) return false;

            // The horizontal offset is projected on each axis and rounded to whole steps. With a
            // row step of 1 and 2.4 m along the row, r = 2 and rows = 3. With a column step of 0.5
            // and −1.6 m, c = −3 and cols = 4, with the column direction flipped.
            Vector3 off = ghost.transform.position - _anchor;
            off.y = 0f;
            int r = Mathf.RoundToInt(Vector3.Dot(off, _rUnit) / _rStep);
            int c = Mathf.RoundToInt(Vector3.Dot(off, _cUnit) / _cStep);

            // _dragged latches, so returning to the first cell still reports a drag at 1×1 instead
            // of single placement.
            if (!_dragged)
            {
                // 첫 칸에서 벗어나기 전에는 드래그가 아니다.
                if (r == 0 && c == 0) return false;
                _dragged = true;
            }

            int rows = Mathf.Abs(r) + 1, cols = Mathf.Abs(c) + 1;
            // 전체 칸 수를 상한 이하로 줄이되, 더 긴 쪽부터 줄인다.
            int max = Mathf.Max(1, PlantModule.Cfg.MaxConcurrentPlacements);
            // The larger side is trimmed first, with rows winning ties. With a cap of 500 and
            // 30×20 = 600, rows drop to 25, since 25×20 = 500.
            while (rows * cols > max)
            {
                if (rows >= cols && rows > 1) rows--;
                else if (cols > 1) cols--;
                else break;
            }

            // Resize only on the first override or a size change, so the ghost grid is not rebuilt
            // every frame.
            bool changed = !Override || rows != Rows || cols != Cols;
            Rows = rows; Cols = cols; Override = true;
            if (changed) GhostGrid.ApplyResize(ghost);

            // 기준 위치는 누른 곳에 고정하고, 방향만 드래그 쪽으로 뒤집는다.
            Vector3 basePos = _anchor;
            // Base height follows the terrain when a height is found; otherwise the anchor's
            // stored height is kept.
            if (Heightmap.GetHeight(basePos, out float y)) basePos.y = y;
            ghost.transform.position = basePos;
            PlacementState.BasePosition = basePos;
            PlacementState.BaseRotation = ghost.transform.rotation;
            // The signs point the grid from the anchor toward the ghost; zero counts as positive.
            PlacementState.RowDirection = _rUnit * _rStep * (r >= 0 ? 1f : -1f);
            PlacementState.ColumnDirection = _cUnit * _cStep * (c >= 0 ? 1f : -1f);
            // Snap direction is zeroed every frame while dragging, so the axes captured at press
            // time are the only ones used.
            PlacementState.SnapDirection = Vector3.zero;
            return true;
        }

        private static void Release(Player p)
        {
            // Without the field nothing can trigger placement, so the session just ends.
            if (F_pressed == null) { End(); return; }

            // _placing blocks Input until After. _pressing stays true only after a real drag, so
            // Layout keeps the enlarged grid for this placement; a click that never moved gets
            // normal single placement.
            _placing = true;
            _pressing = _dragged;
            // ForceFull is set only for a real drag and cleared again in After.
            GhostGrid.ForceFull = _dragged;

            if (_dragged)
            {
                // 드래그한 전체 칸의 상태를 다시 계산한다.
                try { GhostGrid.Update(p); } catch { }
            }
            // Logging runs after the grid update, so it reads freshly computed statuses.
            if (_dragged) LogOnce();

            // Writing the current time is what sets off the existing placement code; cleanup is
            // deferred until After runs.
            F_pressed.SetValue(p, Time.time);
            _endAfter = true;
        }

        public static void After(Player p)
        {
            // After does nothing unless Release ran; the flag makes cleanup run once per release.
            if (!_endAfter) return;
            _endAfter = false;
            // 놓기 입력이 남지 않게 지운다
            try { if (F_pressed != null && p != null) F_pressed.SetValue(p, -9999f); } catch { }
            // Order matters: ForceFull and _placing are cleared before End restores the normal
            // grid.
            GhostGrid.ForceFull = false;
            _placing = false;
            End();
        }

        /// <summary>
        /// A cancel is a plain End: nothing is placed, and _placing is untouched because Input
        /// never reaches here while placing.
        /// </summary>
        private static void Cancel() => End();

        /// <summary>
        /// Labels for the diagnostic log; any other status prints its enum name.
        /// </summary>
        private static string StatusName(Status s) => s switch
        {
            Status.LackResources => "재료 부족",
            Status.NotCultivated => "경작 안 된 땅",
            Status.WrongBiome => "맞지 않는 바이옴",
            Status.NoSpace => "자리 없음(겹침)",
            Status.NoSun => "햇빛 없음",
            Status.Invalid => "놓을 수 없음",
            Status.NoAttachPiece => "붙일 곳 없음",
            Status.TooHot => "너무 더움",
            Status.TooCold => "너무 추움",
            Status.Blocked => "와드·건축 금지",
            _ => s.ToString(),
        };

        // 드래그 결과를 작물마다 한 번 진단 로그로 남긴다.
        private static void LogOnce()
        {
            try
            {
                // A missing PerfLog.Enabled entry still allows logging; only an explicit false
                // stops it.
                if (PerfLog.Enabled != null && !PerfLog.Enabled.Value) return;
                // Logs once per crop prefab name; nothing here clears the set, so later drags of
                // the same crop are not logged.
                if (string.IsNullOrEmpty(_cropName) || !_logged.Add(_cropName)) return;

                int count = Rows * Cols;
                int ok = 0;
                Dictionary<Status, int> counts = new Dictionary<Status, int>();
                List<Status> statuses = GhostGrid.GhostPlacementStatus;
                // Only the first Rows×Cols statuses are counted, and never past the list's length.
                for (int i = 0; i < count && i < statuses.Count; i++)
                {
                    if (statuses[i] == Status.Valid) { ok++; continue; }
                    counts.TryGetValue(statuses[i], out int n);
                    counts[statuses[i]] = n + 1;
                }

                // The line records spacing, alignment mode, snap state, signed-free axis vectors
                // with their steps, the cell total, and valid versus problem counts.
                StringBuilder sb = new StringBuilder("[드래그 진단] 농사 ").Append(_cropName)
                    // 간격이 틀어진 이유와 실제 심기 방향이 로그에서 바로 보여야 한다.
                    .Append(" 간격=").Append(_spacing.ToString("F2"))
                    .Append(" 그리드 정렬=").Append(!_aligned ? "꺼짐(바라보는 방향)" : "켜짐(정렬 축·0.5 m 칸)")
                    .Append(" 기존 작물 스냅=").Append(_snapped)
                    .Append(" 방향: 앞 ").Append((_rUnit * _rStep).ToString("F2"))
                    .Append(" 옆 ").Append((_cUnit * _cStep).ToString("F2"))
                    .Append(" 칸=").Append(Rows).Append('×').Append(Cols).Append('=').Append(count)
                    .Append(" 정상 칸=").Append(ok)
                    .Append(" 문제 칸=").Append(count - ok);
                // The per-reason breakdown is appended only when some cell is not valid.
                if (counts.Count > 0)
                {
                    sb.Append(" (");
                    bool first = true;
                    foreach (var kv in counts)
                    {
                        if (!first) sb.Append(", ");
                        first = false;
                        sb.Append(StatusName(kv.Key)).Append(' ').Append(kv.Value);
                    }
                    sb.Append(')');
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch { }
        }

        private static void End()
        {
            // The grid is rebuilt back to normal size only if an override was active and no bulk
            // planting is still running.
            bool wasOverride = Override;
            _pressing = false; _dragged = false; Override = false;
            Rows = Cols = 1;
            GhostStatus.ClearCache();
            if (wasOverride && !PlacementController.IsPlanting) GhostGrid.ResizeGrid();
        }
    }

    /// <summary>
    /// Used as the tag object of each setting's description to carry the display order that Bind
    /// computes.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }

    /// <summary>기존 작물의 격자선에 맞출 후보.</summary>
    internal sealed class SnapPoint
    {
        public Vector3 pos;
        public Vector3 rowDir;
        public Vector3 colDir;
        public Vector3 origin;     // 작물이 실제로 심긴 위치
        public bool isCardinal;    // 동·서·남·북 격자인가
    }

    /// <summary>
    /// Holds the farming module's BepInEx settings. Many public properties AND a section's 'use'
    /// switch with the specific entry, so turning a section off disables its options. Some values
    /// are fixed constants rather than settings.
    /// </summary>
    internal sealed class PlantConfig
    {
        // 섹션 이름 앞 숫자는 표시 순서용이다.
        public const string S_General = "1. 일반";
        public const string S_Controls = "2. 조작키";
        public const string S_Grid = "3. 격자";
        public const string S_Difficulty = "4. 난이도";
        public const string S_Harvest = "5. 수확";
        public const string S_Pickables = "6. 채집물";
        public const string S_UI = "8. UI";

        /// <summary>
        /// Config is the file all entries bind to; Sync receives entries bound with sync set;
        /// _sectionOrder holds each section's next display order.
        /// </summary>
        private readonly ConfigFile Config;
        private readonly ServerSync Sync;
        private readonly Dictionary<string, int> _sectionOrder = new Dictionary<string, int>();

        // (KeyCode 이름: https://docs.unity3d.com/ScriptReference/KeyCode.html) — 설정의 이름 값이 KeyCode 열거형 멤버 이름이라는 뜻
        private const string KeyDoc = " (KeyCode 이름: https://docs.unity3d.com/ScriptReference/KeyCode.html)";

        private readonly ConfigEntry<KeyboardShortcut> keyboardHarvestModifierKey;

        private readonly ConfigEntry<bool> preventPartialPlanting;
        private readonly ConfigEntry<bool> preventInvalidPlanting;

        private readonly ConfigEntry<bool> dragPlant, modActive, snapActive, harvestOn, pickOn, uiOn;
        private readonly ConfigEntry<bool> globallyAlignGridDirections, minimizeGridSpacing, forceAltPlacement;
        private readonly ConfigEntry<float> extraCropSpacing, extraSaplingSpacing;
        private readonly ConfigEntry<bool> enableBulkHarvest, replantOnHarvest;
        private readonly ConfigEntry<HarvestStyle> harvestStyle;
        private readonly ConfigEntry<float> harvestRadius;
        private readonly ConfigEntry<ReplantStyle> replantStyle;
        /// <summary>
        /// Only the shortcut's main key is exposed; any modifiers stored in the KeyboardShortcut
        /// are not read here.
        /// </summary>
        public KeyCode KeyboardHarvestModifierKey => keyboardHarvestModifierKey.Value.MainKey;

        public bool PreventPartialPlanting => preventPartialPlanting.Value;

        public bool PreventInvalidPlanting => preventInvalidPlanting.Value;

        public bool ModActive => modActive.Value;

        public bool SnapActive => snapActive.Value;

        /// <summary>드래그로 꽉 채운 칸 수. 그 밖에는 1×1.</summary>
        public int Rows => DragPlant.Override ? DragPlant.Rows : 1;
        /// <summary>
        /// Same rule as Rows: the drag's column count while Override is set, else 1.
        /// </summary>
        public int Columns => DragPlant.Override ? DragPlant.Cols : 1;

        /// <summary>쇠스랑 드래그로 여러 작물을 한 번에 심기.</summary>
        public bool DragPlanting => dragPlant.Value;

        public bool GloballyAlignGridDirections => globallyAlignGridDirections.Value;
        public bool MinimizeGridSpacing => minimizeGridSpacing.Value;

        /// <summary>
        /// Fixed value, not a setting.
        /// </summary>
        public GridSnappingStyle GridSnappingStyle => GridSnappingStyle.Intelligent;
        public bool ForceAltPlacement => forceAltPlacement.Value;
        public float ExtraCropSpacing => extraCropSpacing.Value;
        public float ExtraSaplingSpacing => extraSaplingSpacing.Value;

        /// <summary>
        /// Both harvest features also require the harvest section's 'use' switch.
        /// </summary>
        public bool EnableBulkHarvest => harvestOn.Value && enableBulkHarvest.Value;
        public HarvestStyle HarvestStyle => harvestStyle.Value;
        public float HarvestRadius => harvestRadius.Value;

        public bool ReplantOnHarvest => harvestOn.Value && replantOnHarvest.Value;
        public ReplantStyle ReplantStyle => replantStyle.Value;

        /// <summary>
        /// Fixed limits. The 500 caps the cell count in DragPlant.Layout, which also floors it at
        /// 1.
        /// </summary>
        public int MaxConcurrentPlacements => 500;
        public int GhostUpdateBatchSize => 20;
        public int BulkPlantingBatchSize => 2;
        private readonly ConfigEntry<bool> preventOverlappingPlacements;
        /// <summary>
        /// Overlap prevention also requires the pickables section's 'use' switch.
        /// </summary>
        public bool PreventOverlappingPlacements =>
            pickOn.Value && preventOverlappingPlacements.Value;

        private readonly ConfigEntry<float> defaultGridSpacing;
        public float DefaultGridSpacing => defaultGridSpacing.Value;
        public bool PickableOn => pickOn.Value;

        private readonly ConfigEntry<bool> showHoverKeyHints;
        public bool ShowHoverKeyHints => uiOn.Value && showHoverKeyHints.Value;

        /// <summary>마우스오버의 다시 심기 안내 줄.</summary>
        public bool ShowHoverReplantHint => uiOn.Value && showHoverKeyHints.Value;

        private readonly ConfigEntry<bool> showGhostsDuringPlacement;
        public bool ShowGhostsDuringPlacement => uiOn.Value && showGhostsDuringPlacement.Value;

        private readonly ConfigEntry<bool> highlightRootPlacementGhost;
        public bool HighlightRootPlacementGhost => uiOn.Value && highlightRootPlacementGhost.Value;
        public Color RootGhostHighlightColor => Color.green;

        public PlantConfig(ConfigFile config, ServerSync sync)
        {
            Config = config; Sync = sync;

            // 이 모드는 바인드를 많이 만든다. 만들 때마다 파일에 쓰지 않도록 평소 설정값을 잠시 끄고,
            // 다 만든 뒤 저장하고 원래대로 돌려놓는다.
            bool oldSaveOnConfigSet = config.SaveOnConfigSet;
            // Autosave is switched off during binding; the previous value is restored after one
            // explicit save.
            config.SaveOnConfigSet = false;

            keyboardHarvestModifierKey = Bind(S_Controls, "키보드 범위 수확 보조키",
                Shortcut(KeyCode.LeftShift),
                "키보드에서 범위 수확을 할 때 누르고 있는 보조키입니다." + KeyDoc);

            // Entries bound with sync: true are registered with ServerSync when a Sync instance
            // was given.
            preventPartialPlanting = Bind(S_Difficulty, "일부만 심기 방지", false,
                "드래그로 심을 때 하나라도 심을 수 없는 칸이 있으면 아무것도 심지 않습니다.", sync: true);

            preventInvalidPlanting = Bind(S_Difficulty, "자랄 수 없는 곳 심기 방지", true,
                "작물이 자랄 수 없는 위치에는 심지 않습니다.", sync: true);

            modActive = Bind(S_General, "사용", true,
                "끄면 이 구역 전부 바닐라입니다(드래그로 심기·스냅 등 심기 기능 끔).");
            dragPlant = Bind(S_General, "드래그로 심기", true,
                "작물을 고른 쇠스랑으로 꾹 누른 채 끌었다 떼면, 누른 곳부터 뗀 곳까지의 직사각형을 "
                + "작물 간격대로 채워 한 번에 심습니다(바로 떼면 하나). 그리드 정렬이 켜져 있으면 "
                + "건축 그리드 축·0.5 m 칸에 맞춤.");

            snapActive = Bind(S_Grid, "농사 스냅 사용", true,
                "작물을 심을 때 기존 작물에 맞춰 격자를 붙입니다. 그리드 정렬(정렬 전환 키, 기본 왼쪽 Alt)이 켜져 있을 때만.");
            globallyAlignGridDirections = Bind(S_Grid, "농사 격자 방향 월드 정렬", true,
                "스냅한 격자의 가로·세로를 월드 동서남북에 맞춥니다. false = 바라보는 방향 기준. (드래그로 심기는 그리드 정렬을 따름)");
            minimizeGridSpacing = Bind(S_Grid, "농사 격자 간격 최소화", false,
                "더 촘촘한 격자를 허용합니다. 대신 작물 종류마다 간격이 달라집니다.");
            forceAltPlacement = Bind(S_Grid, "농사 보조 배치 항상 사용", false,
                "쇠스랑의 보조 배치 모드를 항상 사용합니다. 보조 배치 모드에서는 작물 하나에 스냅할 때 자유롭게 회전할 수 있습니다.");
            extraCropSpacing = Bind(S_Grid, "작물 간격 추가(m)", 0f,
                "작물 사이 간격을 이만큼 늘립니다. 음수로 줄일 수도 있습니다(권장하지 않음).");
            extraSaplingSpacing = Bind(S_Grid, "묘목 간격 추가(m)", 0f,
                "묘목(나무) 사이 간격을 이만큼 늘립니다. 음수로 줄일 수도 있습니다(권장하지 않음).");

            harvestOn = Bind(S_Harvest, "사용", true,
                "끄면 이 구역 전부 바닐라입니다(다시 심기·범위 수확 끔).", sync: true);
            replantOnHarvest = Bind(S_Harvest, "수확 시 다시 심기", true,
                "재료가 있으면 작물을 수확할 때(E·범위 수확 모두) 자동으로 다시 심습니다. 그리드 정렬이 켜져 있을 때만.");
            enableBulkHarvest = Bind(S_Harvest, "범위 수확 사용", true,
                "'05-1 농사 · 일반'의 '키보드 범위 수확 보조키'(게임패드는 보조 버튼)를 누른 채 수확하면 주변 자원을 한 번에 수확합니다. "
                + "('05-1 농사 · 일반'의 '사용'이 켜져 있을 때만)", sync: true);

            harvestStyle = Bind(S_Harvest, "범위 수확 방식", HarvestStyle.AllResources,
                "범위 수확 방식입니다. LikeResources: 상호작용한 것과 같은 종류만 수확합니다. AllResources: 수확 가능한 모든 자원을 수확합니다.");
            harvestRadius = Bind(S_Harvest, "범위 수확 반경(m)", 3f, "범위 수확 때 자원을 찾는 반경입니다.", sync: true);
            replantStyle = Bind(S_Harvest, "다시 심기 방식", ReplantStyle.HarvestedCrop,
                "어떤 작물을 다시 심을지 정합니다. HarvestedCrop: 항상 수확한 작물을 다시 심습니다. SelectedCrop: 쇠스랑 메뉴에서 마지막으로 고른 작물을 심습니다(고른 작물이 없으면 수확한 작물).");

            pickOn = Bind(S_Pickables, "사용", true,
                "끄면 이 구역 전부 바닐라입니다(채집물 간격·겹침 검사가 바닐라).", sync: true);
            // 설정을 만질 때마다 채집물 간격 표를 다시 계산한다.
            pickOn.SettingChanged += (_, _) => PickableDB.InitPickableSpacingConfig();

            preventOverlappingPlacements = Bind(S_Pickables, "겹침 배치 방지", true,
                "채집물(버섯·딸기 덤불 등)을 다른 물체와 겹치는 곳에 심지 않습니다.", sync: true);

            defaultGridSpacing = Bind(S_Pickables, "기본 격자 간격(m)", 1f,
                "채집물을 심을 때의 간격입니다. (버섯 0.5, 민들레·엉겅퀴 0.75, 블루베리·라즈베리·링곤베리 1.5, 고사리·연기 퍼프·클라우드베리 1 은 고정)");
            defaultGridSpacing.SettingChanged += (_, _) => PickableDB.InitPickableSpacingConfig();

            uiOn = Bind(S_UI, "사용", true, "끄면 이 구역 전부 바닐라입니다(안내 글자·미리보기 표시 끔).");
            showHoverKeyHints = Bind(S_UI, "마우스오버 안내", true,
                "작물·채집물 마우스오버 글자에 키 안내와, 수확 후 다시 심을 작물('수확 시 다시 심기'가 켜져 있을 때)을 표시합니다.");

            showGhostsDuringPlacement =
                Bind(S_UI, "심는 중 미리보기 표시", true,
                    "심는 동안 미리보기(고스트) 모양을 표시합니다.");
            highlightRootPlacementGhost =
                Bind(S_UI, "기준 미리보기 강조", true,
                    "여러 칸을 심을 때 기준(첫 칸) 미리보기를 강조합니다.");

            // 바인드가 끝났으니 한 번만 저장하고, 끄기 전의 설정값으로 되돌린다.
            config.Save();
            // Restores whatever autosave setting the file had before the constructor ran.
            config.SaveOnConfigSet = oldSaveOnConfigSet;

            // 보조키가 바뀌면 키 안내 글자를 다시 만든다.
            EventHandler keyHintHandler = (_, _) => KeyHintPatches.UpdateKeyHintText();
            // Changing the harvest modifier key rebuilds the key hint text.
            keyboardHarvestModifierKey.SettingChanged += keyHintHandler;
        }

        /// <summary>
        /// 섹션마다 100부터 1씩 줄여 Order를 붙여, 그 섹션 안에서 호출한 순서대로 보여 준다.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T def, string desc,
            AcceptableValueBase range = null, bool sync = false)
        {
            // Each section starts at 100 and counts down. In General, 'use' gets 100 and drag
            // planting 99. In UI, the four entries get 100 to 97, in call order.
            if (!_sectionOrder.TryGetValue(section, out int order)) order = 100;
            _sectionOrder[section] = order - 1;

            ConfigurationManagerAttributes attrs = new ConfigurationManagerAttributes { Order = order };
            // The section name passes through Shared.P together with the module name before
            // binding.
            ConfigEntry<T> entry = Config.Bind(Shared.P("Meldador.Farm", section), key, def,
                new ConfigDescription(desc, range, attrs));
            // Without a Sync instance, entries marked sync are still bound, just not registered.
            if (sync && Sync != null)
                Sync.Add(entry);
            return entry;
        }

        private static KeyboardShortcut Shortcut(KeyCode k) => new KeyboardShortcut(k);

        /// <summary>고정 채집물 간격. 여기에 없는 이름은 기본 격자 간격을 쓴다.</summary>
        private static readonly Dictionary<string, float> DefaultPickableSpacing =
            new Dictionary<string, float>
        {
            { "Pickable_Dandelion", 0.75f },
            { "Pickable_Fiddlehead", 1f },
            { "Pickable_Mushroom", 0.5f },
            { "Pickable_Mushroom_blue", 0.5f },
            { "Pickable_Mushroom_yellow", 0.5f },
            { "Pickable_SmokePuff", 1f },
            { "Pickable_Thistle", 0.75f },
            { "BlueberryBush", 1.5f },
            { "RaspberryBush", 1.5f },
            { "CloudberryBush", 1f },
            { "LingonberryBush", 1.5f },
        };

        /// <summary>
        /// Exact name match only. For example, "Pickable_Mushroom" gives 0.5, while an unlisted
        /// name gets DefaultGridSpacing, so that setting affects only unlisted pickables.
        /// </summary>
        public float PickableSpacing(string key) =>
            DefaultPickableSpacing.TryGetValue(key, out float d) ? d : DefaultGridSpacing;
    }

    [HarmonyPatch(typeof(Beehive), "GetHoverText")]
    internal static class BeehiveHoverTextPatch
    {
        /// <summary>
        /// Harmony skips this patch when Prepare returns false, so it applies only with the plant
        /// module enabled.
        /// </summary>
        private static bool Prepare() => PlantModule.Enabled;

        // 권한이 있고 꿀이 있을 때 키 안내를 붙인다
        private static void Postfix(Beehive __instance, ref string __result)
        {
            // Hints are appended only when hints are enabled, the player has access at the hive's
            // position, and the honey level is above zero; otherwise the original text is returned
            // unchanged.
            if (!HoverText.ShouldShowHints()) return;
            bool access = PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false);
            bool honey = Reflect.GetHoneyLevel(__instance) > 0;
            if (access && honey)
                __result += Reflect.Localize(HoverText.BuildAreaHint(__instance.m_extractText));
        }
    }
}
