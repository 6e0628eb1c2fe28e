/*
 * Shows a rows-by-columns grid of planting ghosts for the cultivator and plants its open cells in
 * bulk. A Harmony postfix on the game's ghost update runs GhostGrid.Update every frame. Update
 * lays the grid out from the game's ghost, which is cell 0, and from clones of it for the other
 * cells, and it may snap the grid next to crops already planted. It then refreshes each cell's
 * Status through GhostStatus, which caches its place checks by position. PlacementState carries
 * the layout between these classes, and PlacementController plants the valid cells a batch per
 * frame through the game's own TryPlacePiece, moving the real ghost to each cell and back.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Farm.Plant
{
    /// <summary>Where the ghost grid stands: its first cell, its axes (one cell apart) and the selected crop.</summary>
    internal static class PlacementState
    {
        /// <summary>
        /// The game's own ghost, set by PrepareGhostPool; it is cell 0 of the grid and the object
        /// PlacementController moves onto each queued cell.
        /// </summary>
        public static GameObject PlacementGhost;
        /// <summary>
        /// RowDirection and ColumnDirection are already scaled by the crop spacing, so CellPosition
        /// only adds whole multiples of them; SnapDirection is zero unless Snap moved the ghost,
        /// and then points from the crop snapped to onto the new cell.
        /// </summary>
        public static Vector3 BasePosition, RowDirection, ColumnDirection, SnapDirection;
        public static Quaternion BaseRotation = Quaternion.identity;
        /// <summary>
        /// Prefab name of the crop last passed to BuildGrid; HarvestState's replant can use it in
        /// place of the harvested crop's own.
        /// </summary>
        public static string LastSelectedPlantName;
    }

    /// <summary>
    /// 쇠스랑 고스트 격자: 첫 칸은 게임의 고스트, 나머지 칸은 그 복제(콜라이더·조각 없음).
    /// 칸마다 심을 수 있는지(Status)를 프레임마다 GhostUpdateBatchSize 칸씩, ForceFull이면 전부 계산한다.
    /// </summary>
    internal static class GhostGrid
    {
        /// <summary>
        /// When set, Update re-checks every cell in the same frame instead of one batch, and only
        /// then does a place press start bulk planting.
        /// </summary>
        public static bool ForceFull;
        /// <summary>
        /// One entry per cell in row-major order, index 0 being the game's ghost; ApplyResize keeps
        /// it at TotalCells entries.
        /// </summary>
        public static readonly List<Status> GhostPlacementStatus = new List<Status>();
        /// <summary>
        /// For example, 3 rows by 4 columns gives 12 cells, of which 11 are clones.
        /// </summary>
        public static int TotalCells => PlantModule.Cfg.Rows * PlantModule.Cfg.Columns;

        /// <summary>
        /// Clones for cells 1 to TotalCells-1, so _cells[i-1] is cell i.
        /// </summary>
        private static readonly List<GameObject> _cells = new List<GameObject>();
        /// <summary>
        /// Scratch list for Snap's piece search, cleared before each use.
        /// </summary>
        private static readonly List<Piece> _near = new List<Piece>();
        /// <summary>
        /// Cell the round-robin status check starts at next; reset to 0 whenever the grid is
        /// resized.
        /// </summary>
        private static int _next;

        /// <summary>A new ghost: the cells of the old one go.</summary>
        public static void PrepareGhostPool(GameObject ghost)
        {
            PlacementState.PlacementGhost = ghost;
            // Clones Unity has already destroyed test as null and are skipped.
            foreach (GameObject go in _cells) if (go != null) Object.Destroy(go);
            _cells.Clear();
            // The cached statuses were computed for the old crop's spacing and plant, so they go
            // with it.
            GhostStatus.ClearCache();
        }

        public static void BuildGrid(GameObject ghost)
        {
            PlacementState.LastSelectedPlantName = Utils.GetPrefabName(ghost);
            ApplyResize(ghost);
        }

        public static void ResizeGrid()
        {
            // Nothing to size until a ghost has been set, or once it has been destroyed.
            if (PlacementState.PlacementGhost) ApplyResize(PlacementState.PlacementGhost);
        }

        /// <summary>One cell ghost for every cell beyond the first, and one status for every cell.</summary>
        public static void ApplyResize(GameObject ghost)
        {
            int n = TotalCells;
            // Cell 0 is the ghost itself, so n cells need n-1 clones; surplus clones go from the
            // end so the remaining indices keep their cells.
            while (_cells.Count > n - 1) { Object.Destroy(_cells[_cells.Count - 1]); _cells.RemoveAt(_cells.Count - 1); }
            while (_cells.Count < n - 1) _cells.Add(Cell(ghost));
            while (GhostPlacementStatus.Count > n) GhostPlacementStatus.RemoveAt(GhostPlacementStatus.Count - 1);
            while (GhostPlacementStatus.Count < n) GhostPlacementStatus.Add(Status.Valid);
            // Restarting the round-robin keeps _next inside the new cell range.
            _next = 0;
        }

        private static GameObject Cell(GameObject ghost)
        {
            // The clone copies the ghost as it stands, including its Plant, which the status
            // checks later read through GhostCache.
            GameObject go = Object.Instantiate(ghost, ghost.transform.position, ghost.transform.rotation);
            go.name = "MeldadorPlantGhost";
            // Nothing may take a cell for a built piece, a network object or something to hit.
            foreach (ZNetView v in go.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(v);
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            foreach (Piece p in go.GetComponentsInChildren<Piece>(true)) Object.DestroyImmediate(p);
            // A GhostCache copied over from the ghost is reused rather than doubled, and Init runs
            // on the clone either way.
            GhostCache cache = go.GetComponent<GhostCache>() ?? go.AddComponent<GhostCache>();
            cache.Init();
            return go;
        }

        /// <summary>Cell i (row-major), on the ground.</summary>
        public static Vector3 CellPosition(int i)
        {
            int cols = PlantModule.Cfg.Columns;
            // Row-major: with 3 columns, cell 5 is row 1, column 2, so it lies at BasePosition +
            // RowDirection + 2 × ColumnDirection.
            Vector3 pos = PlacementState.BasePosition + PlacementState.RowDirection * (i / cols) + PlacementState.ColumnDirection * (i % cols);
            // Other cells drop onto the terrain height; cell 0 keeps the ghost's own height, and
            // where the heightmap gives no answer a cell keeps the base height.
            if (i > 0 && Heightmap.GetHeight(pos, out float y)) pos.y = y;
            return pos;
        }

        public static void Update(Player p)
        {
            GameObject ghost = PlacementState.PlacementGhost;
            PlantConfig cfg = PlantModule.Cfg;
            // While a bulk planting runs, layout and statuses are frozen so the queued positions
            // stay the ones shown; only the clones' visibility follows the config.
            if (PlacementController.IsPlanting)
            {
                foreach (GameObject go in _cells) if (go != null) go.SetActive(cfg.ShowGhostsDuringPlacement);
                return;
            }
            // Without an active crop ghost in a cultivator's hands, the clones are hidden and
            // nothing is checked.
            if (!ghost || !ghost.activeSelf || !cfg.ModActive || !ModUtils.HoldingCultivator || !ModUtils.IsPlantOrPickable(ghost))
            {
                foreach (GameObject go in _cells) if (go != null) go.SetActive(false);
                return;
            }
            // When DragPlant.Layout returns true, the PlacementState layout is left as it stands;
            // otherwise it is rebuilt here from the ghost every frame.
            if (!DragPlant.Layout(p))
            {
                // The grid runs from the ghost along its own axes, one crop spacing apart, or along
                // the grid of a crop it snapped to.
                float spacing = ModUtils.GetPieceSpacing(ghost);
                Vector3 row = ghost.transform.rotation * Vector3.forward, col = ghost.transform.rotation * Vector3.right;
                // Cleared every frame so a snap from an earlier frame does not linger.
                PlacementState.SnapDirection = Vector3.zero;
                Snap(ghost, spacing, ref row, ref col);
                // Read only after Snap, which may have moved the ghost onto a free cell.
                PlacementState.BasePosition = ghost.transform.position;
                PlacementState.BaseRotation = ghost.transform.rotation;
                PlacementState.RowDirection = row * spacing;
                PlacementState.ColumnDirection = col * spacing;
            }
            int n = TotalCells;
            // Picks up config changes to Rows or Columns.
            if (_cells.Count != n - 1 || GhostPlacementStatus.Count != n) ApplyResize(ghost);
            for (int i = 1; i < n; i++)
            {
                // A clone destroyed elsewhere is rebuilt in place.
                if (_cells[i - 1] == null) { _cells[i - 1] = Cell(ghost); }
                _cells[i - 1].transform.position = CellPosition(i);
                _cells[i - 1].transform.rotation = PlacementState.BaseRotation;
                _cells[i - 1].SetActive(true);
            }

            Piece piece = ghost.GetComponent<Piece>();
            // Round-robin batches: with 9 cells and a batch of 4, frames check cells 0–3, then
            // 4–7, then 8, 0, 1, 2; with ForceFull all 9 are checked now.
            for (int k = ForceFull ? n : Mathf.Min(n, cfg.GhostUpdateBatchSize); k > 0; k--)
            {
                int i = _next % n;
                _next = i + 1;
                // Cell 0 is the game's ghost, so its Plant is read directly; clones keep theirs in
                // GhostCache.
                global::Plant plant = i == 0 ? ghost.GetComponent<global::Plant>() : _cells[i - 1].GetComponent<GhostCache>().plant;
                GhostPlacementStatus[i] = GhostStatus.Of(CellPosition(i), ghost, plant);
            }
            // Cells the materials do not stretch to, in order.
            int afford = GhostStatus.Affordable(p, piece);
            // Valid and LackResources cells take from the count in row order: with enough for 2
            // and statuses Valid, NoSpace, Valid, Valid the result is Valid, NoSpace, Valid,
            // LackResources. LackResources is a candidate again each frame, so cells turn valid
            // once materials are picked up.
            for (int i = 0; i < n; i++)
            {
                if (GhostPlacementStatus[i] != Status.Valid && GhostPlacementStatus[i] != Status.LackResources) continue;
                GhostPlacementStatus[i] = afford-- > 0 ? Status.Valid : Status.LackResources;
            }
        }

        /// <summary>
        /// With farm snapping and grid alignment on, the ghost moves to the nearest free cell next to
        /// a crop already planted, and the grid takes that crop's axes (world axes when globally aligned).
        /// </summary>
        private static void Snap(GameObject ghost, float spacing, ref Vector3 row, ref Vector3 col)
        {
            // Snapping needs both the snap option and GridGate's alignment; otherwise the ghost's
            // own axes stand.
            if (!PlantModule.Cfg.SnapActive || !GridGate.Aligning()) return;
            Vector3 at = ghost.transform.position;
            _near.Clear();
            // Only crops within one and a half spacings can offer a cell next to the ghost.
            Piece.GetAllPiecesInRadius(at, spacing * 1.5f, _near);
            SnapPoint best = null;
            float bestD = float.MaxValue;
            foreach (Piece other in _near)
            {
                if (other == null || other.gameObject == ghost || !ModUtils.IsPlantOrPickable(other.gameObject)) continue;
                // A globally aligned grid uses the world axes; otherwise each crop's own facing,
                // flattened onto the ground.
                bool cardinal = PlantModule.Cfg.GloballyAlignGridDirections;
                Vector3 r = cardinal ? Vector3.forward : other.transform.rotation * Vector3.forward;
                r.y = 0f;
                r = r.normalized;
                // Up × forward gives the right-hand side, so r and c are unit length and at right
                // angles in the ground plane.
                Vector3 c = Vector3.Cross(Vector3.up, r);
                // The crop's four neighbour cells, one spacing ahead, behind, right and left.
                foreach (Vector3 d in new[] { r, r * -1f, c, c * -1f })
                {
                    Vector3 pos = other.transform.position + d * spacing;
                    Vector3 off = pos - at;
                    off.y = 0f;
                    // Distance is measured on the ground only and must be strictly shorter than
                    // the best so far, so on a tie the first found stays; cells holding a crop
                    // already are skipped.
                    if (off.magnitude >= bestD || Occupied(pos, spacing, ghost)) continue;
                    bestD = off.magnitude;
                    best = new SnapPoint { pos = pos, rowDir = r, colDir = c, origin = other.transform.position, isCardinal = cardinal };
                }
            }
            if (best == null) return;
            ghost.transform.position = best.pos;
            row = best.rowDir;
            col = best.colDir;
            PlacementState.SnapDirection = best.pos - best.origin;
        }

        private static bool Occupied(Vector3 pos, float spacing, GameObject ghost)
        {
            // A fresh list rather than _near, which Snap is still iterating when it calls this.
            List<Piece> near = new List<Piece>();
            // Radius just under half a spacing, so a crop in the neighbouring cell, one spacing
            // away, is not counted; with spacing 1 the radius is 0.49.
            Piece.GetAllPiecesInRadius(pos, spacing * 0.5f - 0.01f, near);
            return near.Exists(x => x != null && x.gameObject != ghost && ModUtils.IsPlantOrPickable(x.gameObject));
        }

        /// <summary>
        /// Runs after the game has put the ghost where the player looks (and after Convenience's
        /// grid snap), and before drag-to-build looks at it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class UpdatePlacementGhostPatch
        {
            private static bool Prepare() => PlantModule.Enabled;

            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Player __instance)
            {
                // Only the local player's ghost drives the grid.
                if (__instance != Player.m_localPlayer) return;
                // An exception is logged and swallowed so it does not escape from the game's ghost
                // update.
                try { Update(__instance); }
                catch (System.Exception e) { Plugin.Log.LogWarning("고스트 격자: " + e.Message); }
            }
        }
    }

    /// <summary>Why a cell cannot be planted; the place checks are cached by position until cleared.</summary>
    internal static class GhostStatus
    {
        /// <summary>
        /// Keyed by the exact position, so a cell moved by the smallest amount is checked afresh;
        /// the key holds no crop, which is why a new ghost clears it.
        /// </summary>
        private static readonly Dictionary<Vector3, Status> _cache = new Dictionary<Vector3, Status>();
        private static readonly List<Piece> _near = new List<Piece>();

        public static void ClearCache() => _cache.Clear();

        public static Status Of(Vector3 pos, GameObject ghost, global::Plant plant)
        {
            if (_cache.TryGetValue(pos, out Status status)) return status;
            PlantConfig cfg = PlantModule.Cfg;
            float spacing = ModUtils.GetPieceSpacing(ghost);
            status = Status.Valid;
            // A ward the player has no access to blocks the cell before any other check.
            if (!PrivateArea.CheckAccess(pos, 0f, false, false)) status = Status.Blocked;
            else if (plant != null ? cfg.PreventInvalidPlanting : cfg.PreventOverlappingPlacements)
            {
                _near.Clear();
                // Same half-spacing radius as GhostGrid.Occupied, so the cell next door is not an
                // overlap.
                Piece.GetAllPiecesInRadius(pos, spacing * 0.5f - 0.01f, _near);
                if (_near.Exists(x => x != null && x.gameObject != ghost && ModUtils.IsPlantOrPickable(x.gameObject))) status = Status.NoSpace;
                else if (plant != null && Reflect.HaveRoof(plant)) status = Status.NoSun;
            }
            // The cache is dropped whole once it passes 4096 positions, bounding it while the
            // ghost roams.
            if (_cache.Count > 4096) _cache.Clear();
            _cache[pos] = status;
            return status;
        }

        /// <summary>How many pieces the player's materials pay for.</summary>
        public static int Affordable(Player p, Piece piece)
        {
            // No piece, or a no-cost mode, means no limit: int.MaxValue leaves every candidate
            // cell Valid.
            if (piece == null || Reflect.NoPlacementCost(p)) return int.MaxValue;
            int n = int.MaxValue;
            foreach (Piece.Requirement r in piece.m_resources)
            {
                // Requirements without an item or amount set no limit; with none left the result
                // stays int.MaxValue.
                if (r.m_resItem == null || r.m_amount <= 0) continue;
                // Integer division per requirement, least wins: 7 of one item at 1 each and 5 of
                // another at 2 each give min(7, 2) = 2.
                n = Mathf.Min(n, p.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name, -1, true) / r.m_amount);
            }
            return n;
        }
    }

    /// <summary>
    /// 드래그를 놓으면 격자의 심을 수 있는 칸을 프레임마다 BulkPlantingBatchSize 칸씩 심는다.
    /// 칸마다 게임의 설치(TryPlacePiece)를 거치므로 재료와 기력은 하나 심을 때와 같다.
    /// </summary>
    internal static class PlacementController
    {
        /// <summary>
        /// True from Start until the queue empties; GhostGrid.Update freezes the grid meanwhile.
        /// </summary>
        public static bool IsPlanting => _queue.Count > 0;

        /// <summary>
        /// World positions of the cells still to plant, front first.
        /// </summary>
        private static readonly List<Vector3> _queue = new List<Vector3>();
        private static Player _player;
        private static Piece _piece;
        private static Quaternion _rot;
        /// <summary>
        /// Set only while Update calls the game's TryPlacePiece, so the prefix lets those calls
        /// through.
        /// </summary>
        private static bool _placingQueued;
        /// <summary>
        /// Counts for the closing log line; _skipped starts with the unplantable cells Start found.
        /// </summary>
        private static int _planted, _skipped;

        private static void Start(Player p, Piece piece)
        {
            List<Status> statuses = GhostGrid.GhostPlacementStatus;
            // Both lengths bound the loop so it cannot index past the status list.
            int n = Mathf.Min(GhostGrid.TotalCells, statuses.Count);
            _skipped = 0;
            // LackResources cells count as skipped too.
            for (int i = 0; i < n; i++) if (statuses[i] != Status.Valid) _skipped++;
            if (_skipped > 0 && PlantModule.Cfg.PreventPartialPlanting)
            {
                p.Message(MessageHud.MessageType.Center, "심을 수 없는 칸이 " + _skipped + "개 있어 심지 않았습니다");
                return;
            }
            // Only Valid cells are queued, in row-major order; when none is Valid the queue stays
            // empty, IsPlanting stays false and nothing is logged.
            for (int i = 0; i < n; i++) if (statuses[i] == Status.Valid) _queue.Add(GhostGrid.CellPosition(i));
            _player = p;
            _piece = piece;
            // Every cell is planted with the grid's rotation, not the ghost's rotation at that
            // moment.
            _rot = PlacementState.BaseRotation;
            _planted = 0;
        }

        public static void Update()
        {
            if (_queue.Count == 0) return;
            GameObject ghost = PlacementState.PlacementGhost;
            // With the ghost or player gone, the rest of the queue is dropped.
            if (_player == null || !ghost) { Finish(); return; }
            // The ghost's pose and active state are saved so the finally block can put it back
            // where the player is aiming.
            Vector3 pos = ghost.transform.position;
            Quaternion rot = ghost.transform.rotation;
            bool active = ghost.activeSelf;
            ItemDrop.ItemData tool = Reflect.GetRightItem(_player);
            _placingQueued = true;
            try
            {
                for (int k = 0; k < PlantModule.Cfg.BulkPlantingBatchSize && _queue.Count > 0; k++)
                {
                    // The game places at its ghost, so the ghost is moved onto each queued cell in
                    // turn.
                    ghost.transform.position = _queue[0];
                    ghost.transform.rotation = _rot;
                    _queue.RemoveAt(0);
                    ghost.SetActive(true);
                    Reflect.SetPlacementStatusValid(_player);
                    // Out of materials (or refused): the rest stays unplanted.
                    if (!_player.TryPlacePiece(_piece)) { _skipped += _queue.Count + 1; _queue.Clear(); break; }
                    _planted++;
                    // Each planted cell costs the right-hand item's attack stamina; with no item
                    // nothing is charged.
                    if (tool != null) _player.UseStamina(tool.m_shared.m_attack.m_attackStamina);
                }
            }
            finally
            {
                // Runs even when TryPlacePiece throws, so the ghost never stays on a queued cell.
                _placingQueued = false;
                ghost.transform.position = pos;
                ghost.transform.rotation = rot;
                ghost.SetActive(active);
            }
            if (_queue.Count == 0) Finish();
        }

        private static void Finish()
        {
            _queue.Clear();
            // For example 8 planted and 1 skipped logs both counts; the skipped part is left out
            // at 0.
            Plugin.Log.LogInfo("드래그로 심기: " + _planted + "개 심음" + (_skipped > 0 ? ", " + _skipped + "칸 건너뜀" : ""));
            _player = null;
            // Resizing resets the round-robin and matches the pools to the current config before
            // the grid shows again.
            GhostGrid.ResizeGrid();
        }

        /// <summary>
        /// The game's place press: held back while a drag may still follow; after a drag the whole
        /// grid is queued instead of one piece.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class TryPlacePiecePatch
        {
            private static bool Prepare() => PlantModule.Enabled;

            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                // Calls made by Update itself, and other players' presses, pass straight to the
                // game.
                if (_placingQueued || __instance != Player.m_localPlayer) return true;
                // While DragPlant holds the press back, the game is told nothing was placed.
                if (DragPlant.Suppress) { __result = false; return false; }
                // Without a fully checked grid, during a running planting, or with a single-cell
                // grid, the press places one piece as usual.
                if (!GhostGrid.ForceFull || IsPlanting || GhostGrid.TotalCells <= 1) return true;
                Start(__instance, piece);
                // Returning false skips the game's method, and __result false reports that this
                // press placed nothing.
                __result = false;
                return false;
            }
        }
    }
}
