using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// 드래그로 건축: 망치로 구조물을 0.25초 넘게 꾹 누른 채 끌면 건물 크기 간격으로 미리보기를 깔고,
    /// 떼면 한 번에 짓는다(최대 100칸). 막힌 칸·땅속 칸은 건너뛴다. 짧게 누르면 바닐라처럼 한 개.
    /// </summary>
    internal static class BuildDrag
    {
        const float HoldSeconds = 0.25f;
        const int MaxCells = 100;

        static readonly FieldInfo F_ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        static readonly FieldInfo F_pressed = AccessTools.Field(typeof(Player), "m_placePressedTime");

        static bool _pressing, _dragging, _placing;
        static float _downAt;
        static Vector3 _anchor;
        static Quaternion _rot;
        static int _placed;
        static readonly List<Vector3> _cells = new List<Vector3>();
        static readonly List<GameObject> _previews = new List<GameObject>();
        static readonly List<Transform> _snaps = new List<Transform>();

        /// <summary>The press is held back from the game while it may still become a drag.</summary>
        public static bool Suppress => _pressing && !_placing;

        /// <summary>Cells of the drag in progress (0 when none).</summary>
        public static int DragCount => _dragging ? _cells.Count : 0;

        public static void OnPlaced() => _placed++;

        static bool Held() => ZInput.GetButton("Attack") || ZInput.GetButton("JoyPlace");

        public static void AfterGhost(Player p)
        {
            if (_placing) return;
            GameObject ghost = F_ghost.GetValue(p) as GameObject;
            bool usable = PlayerModule.BuildOn.Value && PlayerModule.BuildDrag.Value && p.InPlaceMode() && ghost != null
                && p.GetSelectedPiece() != null && p.GetSelectedPiece().m_resources.Length > 0
                && !InventoryGui.IsVisible() && !Hud.IsPieceSelectionVisible();
            // The click that picks a piece from the build menu, or closes it, is no place press.
            bool takeInput = usable;
            PieceClickGuard.Filter(p, ref takeInput);
            if (!takeInput) { End(); return; }

            if (!_pressing)
            {
                if (!ZInput.GetButtonDown("Attack") && !ZInput.GetButtonDown("JoyPlace")) return;
                if (!ghost.activeSelf) return;
                _pressing = true;
                _downAt = Time.time;
                _anchor = ghost.transform.position;
                _rot = ghost.transform.rotation;
                return;
            }

            if (Held())
            {
                if (Time.time - _downAt > HoldSeconds) Layout(ghost);
                return;
            }

            if (_dragging) PlaceAll(p, ghost);
            // A tap is handed back to the game as a fresh place press, so it builds one piece.
            else if (F_pressed != null) F_pressed.SetValue(p, Time.time);
            End();
        }

        /// <summary>Cells from the pressed one toward the ghost, along the piece's own axis the drag follows most.</summary>
        static void Layout(GameObject ghost)
        {
            Vector3 off = ghost.transform.position - _anchor;
            Vector3 axis = Vector3.zero;
            float step = 0f, best = 0f;
            foreach (Vector3 local in new[] { Vector3.right, Vector3.forward, Vector3.up })
            {
                Vector3 dir = _rot * local;
                float size = Size(ghost, local);
                float cells = Mathf.Abs(Vector3.Dot(off, dir)) / size;
                if (cells > best) { best = cells; axis = dir * Mathf.Sign(Vector3.Dot(off, dir)); step = size; }
            }
            int n = Mathf.Min(MaxCells, Mathf.RoundToInt(best) + 1);
            if (!_dragging && n < 2) return;
            _dragging = true;
            _cells.Clear();
            for (int i = 0; i < n; i++) _cells.Add(_anchor + axis * (step * i));
            while (_previews.Count < n) _previews.Add(Preview(ghost));
            for (int i = 0; i < _previews.Count; i++)
            {
                _previews[i].SetActive(i < n);
                if (i < n) _previews[i].transform.position = _cells[i];
            }
        }

        /// <summary>The extent of the piece's snap points along a local axis; 1 m without snap points.</summary>
        static float Size(GameObject ghost, Vector3 local)
        {
            _snaps.Clear();
            ghost.GetComponent<Piece>().GetSnapPoints(_snaps);
            float min = float.MaxValue, max = float.MinValue;
            foreach (Transform t in _snaps)
            {
                float d = Vector3.Dot(t.localPosition, local);
                min = Mathf.Min(min, d); max = Mathf.Max(max, d);
            }
            return _snaps.Count > 0 && max - min > 0.05f ? max - min : 1f;
        }

        /// <summary>A look-alike of the ghost: no piece, no collider, so nothing counts it as built.</summary>
        static GameObject Preview(GameObject ghost)
        {
            GameObject go = Object.Instantiate(ghost, ghost.transform.position, _rot);
            go.name = "LanremexBuildDragCell";
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            Object.DestroyImmediate(go.GetComponent<Piece>());
            return go;
        }

        /// <summary>Builds each cell through the game's own placement, the ghost moved there; materials as usual.</summary>
        static void PlaceAll(Player p, GameObject ghost)
        {
            Piece piece = p.GetSelectedPiece();
            Vector3 pos = ghost.transform.position;
            Quaternion rot = ghost.transform.rotation;
            int built = 0, skipped = 0;
            _placing = true;
            try
            {
                foreach (Vector3 cell in _cells)
                {
                    ghost.transform.position = cell;
                    ghost.transform.rotation = _rot;
                    bool underground = ZoneSystem.instance != null && cell.y < ZoneSystem.instance.GetGroundHeight(cell) - 0.3f;
                    if (underground || Grid.Overlaps(ghost) || InTheWay(ghost)) { skipped++; continue; }
                    _placed = 0;
                    if (!p.TryPlacePiece(piece)) break;
                    built += _placed;
                }
            }
            finally
            {
                _placing = false;
                ghost.transform.position = pos;
                ghost.transform.rotation = rot;
            }
            Plugin.Log.LogInfo("드래그로 건축: " + built + "칸 지음" + (skipped > 0 ? ", " + skipped + "칸 건너뜀" : ""));
        }

        /// <summary>Another piece's collider inside one of the ghost's (touching neighbours do not count).</summary>
        static bool InTheWay(GameObject ghost)
        {
            foreach (Collider c in ghost.GetComponentsInChildren<Collider>())
                foreach (Collider o in Physics.OverlapSphere(c.bounds.center, Mathf.Min(c.bounds.extents.x, c.bounds.extents.z) - 0.05f, ~0))
                    if (!o.transform.IsChildOf(ghost.transform) && o.GetComponentInParent<Piece>() != null) return true;
            return false;
        }

        static void End()
        {
            _pressing = false;
            _dragging = false;
            _cells.Clear();
            foreach (var go in _previews) if (go != null) Object.Destroy(go);
            _previews.Clear();
        }
    }
}
