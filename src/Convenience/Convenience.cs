/*
 * Caps smoke spawning, restores buffs when a player spawns, and snaps build ghosts to a grid. The
 * smoke patch rewrites the vanilla limit of 100 in SmokeSpawner.Spawn into a call to Max() and
 * skips spawning when Max() is zero. Grid works in three steps: UpdateKeys turns held, toggle and
 * cycle keys into IsAligning and the grid size; Snap then moves the ghost onto that grid;
 * VanillaSnapped and Overlaps test the placed position. Grid keeps its state in static fields, so
 * one ghost and one local player are assumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;

namespace Meldador.Convenience
{
    /// <summary>연기 최대 개수 제한. SmokeSpawner.Spawn 맨 앞의 GetTotalSmoke() > 100 비교(100)를 Max() 호출로 바꾼다.
    /// PerfSec 켜짐이면 30, 아니면 100.</summary>
    [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
    internal static class Patch_SmokeSpawner_Spawn_Limit
    {
        /// <summary>
        /// When PerfSec is off this returns 100, the same value as the replaced constant, so the
        /// rewritten Spawn behaves like vanilla.
        /// </summary>
        public static int Max() => PlayerModule.PerfSec ? PlayerModule.MaxSmoke : 100;

        /// <summary>상한이 0이면 스폰 안 함.</summary>
        static bool Prefix() => Max() > 0;

        /// <summary>“100”을 단독으로 찾지 않고 총개수(GetTotalSmoke) 호출 다음에 오는 첫 번째만 바꾼다(다른 비교 우연 매칭 방지).</summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var total = AccessTools.Method(typeof(Smoke), nameof(Smoke.GetTotalSmoke));
            var repl = AccessTools.Method(typeof(Patch_SmokeSpawner_Spawn_Limit), nameof(Max));
            bool afterTotal = false, done = false;
            foreach (var inst in instructions)
            {
                // The constant test runs before afterTotal is set for the current instruction, so
                // only a load of 100 after the GetTotalSmoke call qualifies. Only the first such
                // load is replaced.
                if (!done && afterTotal && inst.LoadsConstant(100L))
                {
                    // The old instruction pushed the int 100. Calling the static Max() takes no
                    // arguments and pushes an int, so the stack shape stays the same.
                    inst.opcode = OpCodes.Call;
                    inst.operand = repl;
                    done = true;
                }
                if (inst.Calls(total)) afterTotal = true;
                yield return inst;
            }
            // This runs only after Harmony has consumed the whole iterator, so the warning comes
            // after the rewritten method is emitted.
            if (!done)
                Plugin.Log.LogWarning("연기 최대 개수: SmokeSpawner.Spawn 에서 100 을 찾지 못했습니다 (바닐라 그대로).");
        }
    }

    /// <summary>접속/부활 때 버프 되살리기.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Patch_Player_OnSpawned_Buffs
    {
        static void Postfix(Player __instance)
        {
            // Errors are logged and swallowed so a failed restore does not break the game's spawn
            // handling.
            try { BuffKeep.Restore(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("버프 되살리기: " + e.Message); }
        }
    }
    /// <summary>건축 정렬(Grid snap) 계산기.</summary>
    internal static class Grid
    {
        /// <summary>
        /// Pressed mirrors the hold key for the current frame. Toggled flips on a clean tap of the
        /// toggle key. IsAligning combines the two with XOR.
        /// </summary>
        public static bool Pressed, Toggled;
        /// <summary>
        /// Set when the toggle key goes down. It is cleared if another key is pressed while the
        /// toggle key is held, so a chord does not flip Toggled.
        /// </summary>
        static bool _togglePending;

        /// <summary>마지막으로 계산한 조각의 정렬 값(같은 조각이면 다시 계산하지 않음).</summary>
        static Piece _alPiece;
        /// <summary>
        /// _alAlign, _alOffset and _alRawHeight are the cached results of ComputeAlignment for
        /// _alPiece at grid size _alDefault.
        /// </summary>
        static Vector3 _alAlign, _alOffset;
        /// <summary>
        /// _rawHeight is written as a side effect of ComputeAlignment and is read later by Snap.
        /// </summary>
        static float _rawHeight, _alRawHeight;
        static int _default = -1; // 기본 정렬(0.5/1/2/4m). 순환 키로 바꿈
        static int _lastCfgDefault = -1; // 설정값이 바뀌었는지 보려고 직전 값 기억
        /// <summary>
        /// int.MinValue never equals a real grid size, so the first GetAlignment call always
        /// computes.
        /// </summary>
        static int _alDefault = int.MinValue;
        static readonly List<Transform> _snaps = new List<Transform>();
        static readonly List<Transform> _ghostSnaps = new List<Transform>(), _otherSnaps = new List<Transform>();
        static readonly List<Piece> _near = new List<Piece>();
        static readonly System.Reflection.FieldInfo F_status = AccessTools.Field(typeof(Player), "m_placementStatus");
        static readonly System.Reflection.FieldInfo F_tempSnaps2 = AccessTools.Field(typeof(Player), "m_tempSnapPoints2");
        /// <summary>
        /// Null when the field is not found. VanillaSnapped then always runs its own snap point
        /// query.
        /// </summary>
        static readonly Func<Player, List<Transform>> G_tempSnaps2 = F_tempSnaps2 != null ? Fast.Getter<Player, List<Transform>>(F_tempSnaps2) : null;

        /// <summary>바닐라가 m_tempSnapPoints2 를 채운 프레임(Time.frameCount). -1 = 없음.</summary>
        public static int VanillaSnapFrame = -1;
        /// <summary>m_tempSnapPoints2 를 모은 중심.</summary>
        public static Vector3 VanillaSnapCenter;
        /// <summary>
        /// Reuse of the vanilla list requires the whole query sphere to fit inside a sphere of this
        /// radius around VanillaSnapCenter.
        /// </summary>
        const float VanillaSnapRadius = 10f;

        /// <summary>건축 정렬 중. 누르고 있는 동안 또는 토글로 켠 상태(둘 다면 꺼짐).</summary>
        public static bool IsAligning => PlayerModule.GridOn.Value && (Pressed ^ Toggled);
        public static float Step => DefaultAlignment / 100f; // 정렬 간격(cm → m)

        /// <summary>기본 정렬 간격(cm). 순환 키로 0.5 → 1 → 2 → 4 m 순환.</summary>
        static int DefaultAlignment
        {
            // The first read seeds both the current and the last-seen config value, so UpdateKeys
            // does not treat the first frame as a config change.
            get { if (_default < 0) { _default = CfgDefault(); _lastCfgDefault = _default; } return _default; }
        }
        /// <summary>설정 격자 크기(m)에서 낸 기본값(cm). ≤0.5→50 ≤1→100 ≤2→200 나머지→400.</summary>
        static int CfgDefault()
        {
            float d = PlayerModule.GridDefault.Value;
            // Example: 1.5 m gives 200 cm and 0.3 m gives 50 cm. Any size over 2 m, such as 8 m,
            // gives 400 cm.
            return d <= 0.5f ? 50 : d <= 1f ? 100 : d <= 2f ? 200 : 400;
        }

        static bool InputBlocked()
        {
            try
            {
                // Any exception from these UI checks is swallowed and counts as not blocked.
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return true;
                if (InventoryGui.IsVisible()) return true;
            }
            catch { }
            return false;
        }

        public static void UpdateKeys()
        {
            // With the feature off, only Pressed is reset. Toggled keeps its value, but IsAligning
            // is still false because it checks GridOn first.
            if (!PlayerModule.GridOn.Value) { Pressed = false; return; }
            if (Player.m_localPlayer == null) return;
            // 설정 격자 크기가 바뀌면 곧바로 새 값으로
            int cd = CfgDefault();
            // A changed config size replaces any size chosen with the cycle key.
            if (cd != _lastCfgDefault) { _lastCfgDefault = cd; _default = cd; }
            bool blocked = InputBlocked();
            var key = PlayerModule.GridHoldKey.Value;
            // Pressed is computed before the early return, so opening chat or a menu while holding
            // the key releases alignment.
            Pressed = key != KeyCode.None && !blocked && ZInput.GetKey(key); // 누르는 동안만
            if (blocked) return; // 채팅·콘솔·인벤토리 등에서는 키를 무시
            var cycle = PlayerModule.GridCycleKey.Value;
            if (cycle != KeyCode.None && ZInput.GetKeyDown(cycle))
                _default = DefaultAlignment == 50 ? 100 : DefaultAlignment == 100 ? 200 : DefaultAlignment == 200 ? 400 : 50;
            var tg = PlayerModule.GridToggleKey.Value;
            if (tg == KeyCode.None) { _togglePending = false; return; }
            if (!Application.isFocused) { _togglePending = false; return; }
            // 다른 키와 조합되면 전환하지 않음, 누르기(down) 뒤 뗄 때(up) 전환
            if (ZInput.GetKeyDown(tg))
            {
                _togglePending = true;
                // If the key goes down and up in the same frame, execution falls through to the
                // release check below, which toggles right away.
                if (ZInput.GetKeyUp(tg)) { } // 누르기와 떼기가 같은 프레임
                else return;
            }
            // While the key is held, the tap is cancelled by any key-down. The toggle key's own
            // down frame has already returned, so only other keys can trigger this.
            if (_togglePending && ZInput.GetKey(tg) && !ZInput.GetKeyUp(tg)) // 누르는 동안
            {
                if (Input.anyKeyDown) { _togglePending = false; return; } // 다른 키와 조합됨
                return;
            }
            if (_togglePending && ZInput.GetKeyUp(tg)) { _togglePending = false; Toggled = !Toggled; return; }
            // Clears a pending tap whose release was never seen, for example when focus was lost
            // between press and release.
            if (!ZInput.GetKey(tg)) _togglePending = false;
        }

        static float FixAlignment(float f)
        {
            // The span is rounded to whole centimetres and then put into a bucket. Example: 1.98 m
            // → 198 → 2 m, and 3 m → 4 m. A span of zero or less falls back to the user's grid
            // size.
            int v = Mathf.RoundToInt(f * 100f);
            if (v <= 0) return DefaultAlignment / 100f;
            if (v <= 50) return 0.5f;
            if (v <= 100) return 1f;
            if (v <= 200) return 2f;
            return 4f;
        }

        static void GetAlignment(Piece piece, out Vector3 alignment, out Vector3 offset)
        {
            int def = DefaultAlignment;
            // 같은 조각·같은 기본값이면 직전 계산 결과를 그대로 씀
            if (ReferenceEquals(piece, _alPiece) && def == _alDefault && piece != null)
            {
                // _rawHeight is restored as well, because Snap reads it after this call.
                alignment = _alAlign; offset = _alOffset; _rawHeight = _alRawHeight; return;
            }
            ComputeAlignment(piece, out alignment, out offset);
            _alPiece = piece; _alDefault = def; _alAlign = alignment; _alOffset = offset; _alRawHeight = _rawHeight;
        }

        static void ComputeAlignment(Piece piece, out Vector3 alignment, out Vector3 offset)
        {
            _snaps.Clear();
            // Snap points are read in the piece's local space. Their bounding box sets a step per
            // axis. Example: points from (-1,0,-1) to (1,2,1) give alignment (2,2,2) and offset
            // (1,2,1).
            piece.GetSnapPoints(_snaps);
            string pname = piece.name;
            if (_snaps.Count > 0)
            {
                Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
                foreach (Transform t in _snaps) { Vector3 p = t.localPosition; min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                alignment = max - min;
                _rawHeight = Mathf.Max(0f, max.y - min.y); // 스냅 범위의 높이 = 조각 높이(지면 파묻힘 보정용)
                alignment.x = FixAlignment(alignment.x);
                alignment.y = FixAlignment(alignment.y);
                alignment.z = FixAlignment(alignment.z);
                // The offset moves the max corner of the snap box onto the grid, not the pivot.
                // The two named gates use the bottom of the box instead.
                offset = max;
                if (pname == "iron_grate" || pname == "wood_gate") offset.y = min.y;
                if (pname == "wood_gate") alignment.x = 4f;
                return;
            }
            // Pieces without snap points get fixed steps. A step of 0 leaves that axis unsnapped
            // in Snap.
            offset = Vector3.zero; _rawHeight = 0f;
            if (!piece.m_notOnFloor && pname != "sign" && pname != "itemstand")
            {
                if (pname == "piece_walltorch") alignment = new Vector3(0f, 0.5f, 0.5f);
                else alignment = new Vector3(0.5f, 0f, 0.5f);
                return;
            }
            alignment = new Vector3(0.5f, 0.5f, 0f);
            if (pname == "sign") alignment.y = 0.25f;
        }

        static float Align(float value, out float alpha)
        {
            // Example: 3.3 gives 3 with alpha 0.3. Alpha is always between -0.5 and 0.5.
            float v = Mathf.Round(value);
            alpha = value - v;
            return v;
        }

        static Piece _ghostPiece; static GameObject _ghostObj; static bool _ghostTerrain;

        /// <summary>고스트가 바뀔 때만 GetComponent 로 Piece·TerrainOp 를 다시 찾는다.</summary>
        static Piece GhostPiece(GameObject ghost)
        {
            // The second test catches a Piece destroyed by Unity: it compares equal to null while
            // the reference is still set, and a re-query is forced.
            if (!ReferenceEquals(ghost, _ghostObj) || (_ghostPiece == null && (object)_ghostPiece != null))
            { _ghostObj = ghost; _ghostPiece = ghost == null ? null : ghost.GetComponent<Piece>(); _ghostTerrain = _ghostPiece != null && _ghostPiece.GetComponent<TerrainOp>() != null; }
            return _ghostPiece;
        }

        /// <summary>고스트의 스냅 지점이 다른 조각의 스냅 지점과 2cm 안에서 맞닿았으면 true. 같은 프레임에 바닐라가 모은
        /// 목록(m_tempSnapPoints2)이 필요한 반경을 덮으면 그 목록을 다시 쓴다.</summary>
        public static bool VanillaSnapped(GameObject ghost) => VanillaSnapped(ghost, null);
        public static bool VanillaSnapped(GameObject ghost, Player player)
        {
            if (ghost == null) return false;
            Piece p = GhostPiece(ghost);
            if (p == null) return false;
            _ghostSnaps.Clear();
            p.GetSnapPoints(_ghostSnaps);
            if (_ghostSnaps.Count == 0) return false;            // 스냅 없는 조각
            Vector3 pos = ghost.transform.position;
            float gr = 0f;
            // gr is the farthest ghost snap point from the pivot. The search radius gr + 4 m
            // covers every point that could touch one.
            for (int i = 0; i < _ghostSnaps.Count; i++) gr = Mathf.Max(gr, (_ghostSnaps[i].position - pos).magnitude);
            List<Transform> other = _otherSnaps;
            var pre = player != null && G_tempSnaps2 != null && VanillaSnapFrame == Time.frameCount ? G_tempSnaps2(player) : null;
            // Example: a ghost 3 m from the vanilla centre with gr 2 needs 3 + 2 + 4 = 9 ≤ 10, so
            // the vanilla list from this frame is reused.
            if (pre != null && (pos - VanillaSnapCenter).magnitude + gr + 4f <= VanillaSnapRadius) other = pre;
            else { _otherSnaps.Clear(); _near.Clear(); Piece.GetSnapPoints(pos, gr + 4f, _otherSnaps, _near); }
            int gn = _ghostSnaps.Count;
            // Grown to twice the needed size so repeated small growth does not reallocate each
            // time.
            if (_gp.Length < gn) _gp = new Vector3[gn * 2];
            for (int i = 0; i < gn; i++) _gp[i] = _ghostSnaps[i].position;
            Transform gt = ghost.transform;
            for (int oi = 0; oi < other.Count; oi++)
            {
                Transform o = other[oi];
                if (o == null) continue;
                Vector3 op = o.position;
                for (int gi = 0; gi < gn; gi++)
                {
                    // 0.0004 is 0.02 squared, so points count as touching within 2 cm.
                    if ((op - _gp[gi]).sqrMagnitude >= 0.0004f) continue;
                    // break skips only this other point. It belongs to the ghost itself, so the
                    // outer loop moves on to the next one.
                    if (o.IsChildOf(gt)) break; // 고스트 자신의 스냅 지점
                    return true;
                }
            }
            return false;
        }

        /// <summary>같은 자리(0.15m 안)에 같은 방향(±2도, 뒤집힌 180도 포함)으로 같은 조각이 이미 있으면 true.</summary>
        public static bool Overlaps(GameObject ghost)
        {
            if (ghost == null) return false;
            Piece p = GhostPiece(ghost);
            if (p == null || _ghostTerrain) return false; // 땅 고르기 등은 검사하지 않음
            _near.Clear();
            // The 0.6 m query is wider than the 0.15 m distance check below, so every candidate
            // inside 0.15 m is found.
            PieceQuery.Near(ghost.transform.position, 0.6f, _near);
            Vector3 gp = ghost.transform.position;
            Quaternion gr = ghost.transform.rotation;
            for (int i = 0; i < _near.Count; i++)
            {
                Piece o = _near[i];
                if (o == null || o == p || o.gameObject == ghost || o.m_name != p.m_name) continue;
                if ((o.transform.position - gp).sqrMagnitude > 0.15f * 0.15f) continue;
                float a = Quaternion.Angle(o.transform.rotation, gr);
                // Example: angles of 1° or 179° count as a duplicate; an angle of 90° does not.
                if (a < 2f || Mathf.Abs(a - 180f) < 2f) return true;
            }
            return false;
        }

        /// <summary>배치 상태를 Invalid 로 바꾸고 고스트를 배치 불가로 표시.</summary>
        public static void MarkInvalid(Player player, GameObject ghost)
        {
            if (F_status == null) return;
            // The boxed enum value is built once from the field's own enum type and reused on
            // later calls.
            if (_invalid == null) _invalid = Enum.ToObject(F_status.FieldType, 1);
            F_status.SetValue(player, _invalid);
            Piece pc = GhostPiece(ghost);
            if (pc != null) pc.SetInvalidPlacementHeightlight(true);
        }
        static object _invalid;

        /// <summary>배치 고스트를 정렬 간격에 맞춘다. AltPlace 중에는 가장 많이 벗어난 축을 한 칸 더 민다.</summary>
        public static void Snap(Player player, GameObject ghost)
        {
            if (ghost == null || !player.IsPlayer()) return;
            bool snapNow = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
            Piece piece = GhostPiece(ghost);
            if (piece == null) return;
            Quaternion q = piece.transform.rotation;
            // The position is rotated into the piece's own frame so the grid follows the piece's
            // rotation. The result is rotated back at the end.
            Vector3 pos = Quaternion.Inverse(q) * piece.transform.position;
            GetAlignment(piece, out var alignment, out var offset);
            pos += offset;
            Vector3 origAlign = pos;
            // Example: local x 3.3 with step 2 gives 1.65, which rounds to 2 with remainder -0.35.
            pos = new Vector3(pos.x / alignment.x, pos.y / alignment.y, pos.z / alignment.z);
            pos = new Vector3(Align(pos.x, out var ax), Align(pos.y, out var ay), Align(pos.z, out var az));
            // An axis without a step has no remainder (its division gave infinity, the remainder NaN).
            if (!(alignment.x > 0f)) ax = 0f;
            if (!(alignment.y > 0f)) ay = 0f;
            if (!(alignment.z > 0f)) az = 0f;
            if (snapNow)
            {
                // While AltPlace is held, the axis with the largest remainder of at least 0.2
                // moves one more step in the remainder's direction. Ties go to x, then y. Example:
                // ax 0.3, ay -0.1, az 0.25 moves x.
                if (Mathf.Abs(ax) >= 0.2f && Mathf.Abs(ax) >= Mathf.Abs(ay) && Mathf.Abs(ax) >= Mathf.Abs(az)) pos.x += Mathf.Sign(ax);
                else if (Mathf.Abs(ay) >= 0.2f && Mathf.Abs(ay) >= Mathf.Abs(az)) pos.y += Mathf.Sign(ay);
                else if (Mathf.Abs(az) >= 0.2f) pos.z += Mathf.Sign(az);
            }
            // 아래로 맞춰져 땅에 파묻히면 한 칸 올림
            if (alignment.y > 0f && pos.y * alignment.y < origAlign.y - 0.02f && ZoneSystem.instance != null)
            {
                Vector3 wp = q * new Vector3(pos.x * alignment.x, pos.y * alignment.y, pos.z * alignment.z);
                if (wp.y - _rawHeight < ZoneSystem.instance.GetGroundHeight(wp) - 0.3f) pos.y += 1f;
            }
            pos = new Vector3(pos.x * alignment.x, pos.y * alignment.y, pos.z * alignment.z);
            // Axes with no step keep their original position, which avoids the infinity and NaN
            // values produced above.
            if (!(alignment.x > 0f)) pos.x = origAlign.x;
            if (!(alignment.y > 0f)) pos.y = origAlign.y;
            if (!(alignment.z > 0f)) pos.z = origAlign.z;
            pos -= offset;
            piece.transform.position = q * pos;
        }

        /// <summary>
        /// Reused buffer of ghost snap point world positions, so VanillaSnapped does not allocate
        /// each frame.
        /// </summary>
        static Vector3[] _gp = new Vector3[16];
    }
}
