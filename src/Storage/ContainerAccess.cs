/*
 * Finds chests near a point that the local player may open, arranges ZDO ownership of them, and
 * moves items between the player's inventory and those chests. FindNearby filters the base
 * cluster's chests through per-container facts cached in FactsOf, the ward check and the game's
 * own CheckAccess, then sorts them nearest first. EnsureOwned either claims ownership directly or
 * goes through RequestOpen, which records a Pending entry that HandleResponse and Tick later
 * resolve; Tick has to run every frame for granted, destroyed or timed-out requests to finish. The
 * transfer helpers check StillOwned for each chest before touching it and build on Move, which
 * tops up existing stacks before it uses empty slots.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Meldador.Convenience;
using UnityEngine;

namespace Meldador.Storage
{
    /// <summary>소유권 조사·획득, 지역·권한 판정.</summary>
    public static class ContainerAccess
    {
        static readonly FieldInfo F_nview = AccessTools.Field(typeof(Container), "m_nview");
        /// <summary>
        /// When this delegate is null, NView reads F_nview through reflection instead.
        /// </summary>
        static readonly Func<Container, ZNetView> G_nview = Fast.Getter<Container, ZNetView>(F_nview);
        static readonly FieldInfo F_piece = AccessTools.Field(typeof(Container), "m_piece");
        /// <summary>
        /// Looked up by its single long parameter; the bound delegate and the reflection fallback
        /// in CheckAccess both call this method.
        /// </summary>
        static readonly MethodInfo M_checkAccess = AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });
        static readonly Func<Container, Piece> G_piece = Fast.Getter<Container, Piece>(F_piece);

        static Func<Container, long, bool> _checkAccess;   // 인스턴스형 바인딩. 리플렉션은 폴백만.
        static bool _checkAccessTried;

        /// <summary>
        /// Binds the method once as an open-instance delegate, so the container becomes the first
        /// argument. If binding throws, the tried flag is already set, so it is never retried and
        /// every call goes through MethodInfo.Invoke.
        /// </summary>
        static bool CheckAccess(Container c, long playerId)
        {
            if (!_checkAccessTried)
            {
                _checkAccessTried = true;
                try { if (M_checkAccess != null) _checkAccess = (Func<Container, long, bool>)Delegate.CreateDelegate(typeof(Func<Container, long, bool>), M_checkAccess); }
                catch { }
            }
            if (_checkAccess != null) return _checkAccess(c, playerId);
            return (bool)M_checkAccess.Invoke(c, new object[] { playerId });
        }

        /// <summary>
        /// Entries do not keep a container alive and disappear when it is collected, so destroyed
        /// chests need no cleanup here.
        /// </summary>
        readonly static System.Runtime.CompilerServices.ConditionalWeakTable<Container, Facts> _facts
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Container, Facts>();

        /// <summary>
        /// Per-container flags used by FindNearby and VehicleInUse.
        /// </summary>
        sealed class Facts
        {
            public bool Tomb, Vehicle, Built;
            public Ship Ship;
        }

        /// <summary>
        /// Computes the flags on first sight. Tomb comes from a TombStone component, Ship from any
        /// parent, Vehicle from a wagon or a ship. A container with no Piece gets Built false and
        /// is cached that way, so FindNearby skips it for as long as it lives.
        /// </summary>
        static Facts FactsOf(Container c)
        {
            Facts f;
            if (_facts.TryGetValue(c, out f)) return f;
            f = new Facts();
            f.Tomb = c.GetComponent<TombStone>() != null;
            f.Ship = c.GetComponentInParent<Ship>();
            f.Vehicle = c.m_wagon != null || f.Ship != null;
            Piece p = G_piece != null ? G_piece(c) : (Piece)F_piece.GetValue(c);
            f.Built = p != null && p.IsPlacedByPlayer();
            if (p != null && !f.Built) return f;   // 플레이스홀더는 건설 뒤 판정, 캐시 안 함
            _facts.Add(c, f);
            return f;
        }
        static readonly MethodInfo M_checkForChanges = AccessTools.Method(typeof(Container), "CheckForChanges");
        /// <summary>
        /// Refresh uses this delegate, or M_checkForChanges.Invoke when it is null.
        /// </summary>
        static readonly Action<Container> D_checkForChanges = Fast.Method<Action<Container>>(M_checkForChanges);

        public static ZNetView NView(Container c)
        {
            if (c == null) return null;
            // Null-safe, so callers such as StillOwned can pass a container without checking it
            // first.
            return G_nview != null ? G_nview(c) : (ZNetView)F_nview.GetValue(c);
        }

        public static bool IsValid(Container c)
        {
            // Needs both a view and a live ZDO behind it.
            return c != null && NView(c) != null && NView(c).IsValid();
        }

        /// <summary>프로필이 없으면 0.</summary>
        public static long LocalPlayerId()
        {
            // This id is what FindNearby passes to CheckAccess and what RequestOpen sends in its
            // RPC.
            return Game.instance != null && Game.instance.GetPlayerProfile() != null
                ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        }

        // ─────────────────────────── 지역 ───────────────────────────

        public static Comparison<Container> ByDistance(Vector3 center)
        {
            // Squared distances keep the same order as real ones. Null containers count as
            // MaxValue and sort last. Example: a at distance 3 gives 9, b at 4 gives 16, so a
            // comes first.
            return (a, b) =>
            {
                float da = a == null ? float.MaxValue : (a.transform.position - center).sqrMagnitude;
                float db = b == null ? float.MaxValue : (b.transform.position - center).sqrMagnitude;
                return da.CompareTo(db);
            };
        }

        /// <summary>
        /// 지역(BaseArea.Cluster) 안에서 접근 가능한 상자 — 가까운 순, 최대 max개.
        /// </summary>
        public static List<Container> FindNearby(Vector3 center, int max)
        {
            var found = new List<Container>();
            List<Vector3> cluster = BaseArea.Cluster(center);
            // An empty cluster returns at once, without querying any chests.
            if (cluster.Count == 0) return found;
            long me = LocalPlayerId();

            foreach (Container c in BaseArea.Chests(cluster))
            {
                // Drops destroyed chests, chests with no live ZDO and chests without an inventory.
                if (c == null || !IsValid(c) || c.GetInventory() == null) continue;
                Facts f = FactsOf(c);
                if (f.Tomb) continue;
                // Wagon and ship chests are allowed only when the config option is on.
                if (!Plugin.IncludeVehicles.Value && f.Vehicle) continue;
                if (!f.Built) continue;   // 미확정 플레이스홀더
                // Ward test at the chest's own position, with zero radius and both flags off.
                if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;   // 보호구역
                // The game's own per-player check comes last, after the cheaper cached tests.
                if (!CheckAccess(c, me)) continue;
                found.Add(c);
            }

            found.Sort(ByDistance(center));
            // A max of zero or less means no limit. Example: with 12 found and max 8,
            // RemoveRange(8, 4) keeps the nearest 8.
            if (max > 0 && found.Count > max) found.RemoveRange(max, found.Count - max);
            return found;
        }

        // ─────────────────────────── 소유권 ───────────────────────────

        class Pending
        {
            /// <summary>
            /// Called exactly once, when the request resolves in HandleResponse or Tick.
            /// </summary>
            public Action<Container, bool> Callback;
            /// <summary>
            /// A Time.time value. It is set to RequestTimeout on send and reset to OwnershipWait
            /// after a grant.
            /// </summary>
            public float Deadline;
            public bool Granted;   // 클라이언트: 허가를 받고 소유권 도착을 기다림
        }
        /// <summary>
        /// At most one outstanding request per container; RequestOpen refuses a second one.
        /// </summary>
        static readonly Dictionary<Container, Pending> _pending = new Dictionary<Container, Pending>();
        /// <summary>
        /// Tick's reused copy of the keys, so entries can be removed while it loops.
        /// </summary>
        static readonly List<Container> _tmp = new List<Container>();
        /// <summary>
        /// Time each request timed out, so a reply arriving afterwards can still be claimed by
        /// HandleResponse.
        /// </summary>
        static readonly Dictionary<Container, float> _expired = new Dictionary<Container, float>();
        /// <summary>
        /// Last denial or timeout per container, read through DeniedAt.
        /// </summary>
        readonly static Dictionary<Container, float> _deniedAt = new Dictionary<Container, float>();

        /// <summary>
        /// Seconds to wait for the RPC reply.
        /// </summary>
        public const float RequestTimeout = 3f;
        /// <summary>
        /// Seconds to wait after a grant for ownership to arrive through the ZDO.
        /// </summary>
        const float OwnershipWait = 2f;

        static readonly HashSet<long> _online = new HashSet<long>();
        /// <summary>
        /// Starts far in the past, so the first IsOnline call rebuilds the set.
        /// </summary>
        static float _onlineTime = -999f;

        public static bool IsPending(Container c) { return c != null && _pending.ContainsKey(c); }

        /// <summary>
        /// Fails synchronously when the view is gone, a request is already pending, or the
        /// production chest side is waiting. The callback is then called directly, not through
        /// SafeInvoke, so it must be non-null.
        /// </summary>
        public static void RequestOpen(Container c, Action<Container, bool> callback)
        {
            ZNetView nv = NView(c);
            if (nv == null || !nv.IsValid() || _pending.ContainsKey(c) || ProdPending(c))
            {
                callback(c, false);
                return;
            }
            _pending[c] = new Pending { Callback = callback, Deadline = Time.time + RequestTimeout };
            // The reply is expected to come back through HandleResponse, and Tick enforces the
            // deadline.
            nv.InvokeRPC("RPC_RequestOpen", LocalPlayerId());
        }

        /// <summary>열기 요청의 응답에서 호출. true면 우리가 처리한 것.</summary>
        public static bool HandleResponse(Container c, bool granted)
        {
            if (c == null) return false;
            Pending p;
            if (!_pending.TryGetValue(c, out p))
            {
                float at;                      // 타임아웃 뒤 30초 안에 도착한 늦은 확답
                // The entry is removed either way, so only the first late reply is claimed.
                // Example: timed out at 100 s, a reply at 120 s gives 20 < 30 and returns true; a
                // reply at 135 s returns false.
                if (_expired.TryGetValue(c, out at)) { _expired.Remove(c); return Time.time - at < 30f; }
                return false;
            }
            if (!granted)
            {
                _pending.Remove(c);
                // The whole map is dropped rather than its oldest entries, so DeniedAt can return
                // -1 for chests denied a moment ago.
                if (_deniedAt.Count > 500) _deniedAt.Clear();   // 거절된 별개 상자만 쌓이는 것 방어
                _deniedAt[c] = Time.time;
                SafeInvoke(p.Callback, c, false);
                return true;
            }
            ZNetView nv = NView(c);
            // When this instance already owns the ZDO, the grant is complete at once.
            if (nv != null && nv.IsValid() && nv.IsOwner())
            {
                _pending.Remove(c);
                SafeInvoke(p.Callback, c, true);
            }
            else
            {
                p.Granted = true;              // 클라이언트: 소유권은 ZDO로 도착한다
                // The deadline restarts from now, so a grant that arrives late still gets the full
                // two seconds.
                p.Deadline = Time.time + OwnershipWait;
            }
            return true;
        }

        /// <summary>매니저 Update에서. 소유권 도착·무효화·타임아웃을 본다.</summary>
        public static void Tick()
        {
            // Cheap exit on the common frame with no requests.
            if (_pending.Count == 0) return;
            _tmp.Clear();
            // Callbacks and the removals below change _pending, so the loop runs over a copy.
            foreach (var kv in _pending) _tmp.Add(kv.Key);
            foreach (Container c in _tmp)
            {
                Pending p = _pending[c];
                // Unity's overloaded null test is true for a destroyed object, while the object
                // still works as a dictionary key.
                if (c == null || !IsValid(c))            // 기다리는 동안 상자가 파괴됨
                {
                    _pending.Remove(c);
                    SafeInvoke(p.Callback, c, false);
                    continue;
                }
                // Only granted requests complete here; ungranted ones wait for HandleResponse or
                // the deadline.
                if (p.Granted && NView(c).IsOwner())
                {
                    _pending.Remove(c);
                    SafeInvoke(p.Callback, c, true);
                    continue;
                }
                // Covers both a missing reply, 3 s after sending, and ownership that never
                // arrived, 2 s after the grant.
                if (Time.time > p.Deadline)
                {
                    _pending.Remove(c);
                    _deniedAt[c] = Time.time;
                    if (_expired.Count > 500) _expired.Clear();
                    _expired[c] = Time.time;
                    SafeInvoke(p.Callback, c, false);
                }
            }
        }

        /// <summary>수동으로 연 상자 — 이 응답은 늦은 확답이 아니다.</summary>
        public static void OnManualOpen(Container c)
        {
            // HandleResponse then returns false for this chest's next reply instead of claiming it
            // as late.
            if (c != null) _expired.Remove(c);
        }

        public static void ClearPending()
        {
            // Drops all requests without calling their callbacks.
            _pending.Clear();
            _deniedAt.Clear();
            _expired.Clear();
        }

        public static float DeniedAt(Container c)
        {
            float t;
            // -1 means no denial or timeout is on record.
            return c != null && _deniedAt.TryGetValue(c, out t) ? t : -1f;
        }

        /// <summary>
        /// 소유자가 나 아닌, 게임 중인 다른 참가자인가. owner가 0이거나 내 세션이면 false.
        /// </summary>
        public static bool OwnerIsOtherOnline(long owner)
        {
            // An owner of 0 means no owner.
            if (owner == 0) return false;
            if (owner == ZDOMan.GetSessionID()) return false;   // 자기 ZDO
            try { if (owner == ServerSync.ServerPeerId()) return true; } catch { }   // 클라이언트에선 서버는 온라인
            // Any other owner falls back to the cached online set.
            return IsOnline(owner);
        }

        // 플레이어 목록에 id를 모르는 항목이 있었는가.
        static bool _anyUnknown;

        /// <summary>
        /// 온라인 판정. 집합은 2초마다 다시 만든다 — 서버는 피어 목록, 클라이언트는 플레이어 목록에서.
        /// </summary>
        public static bool IsOnline(long owner)
        {
            if (owner == 0) return false;
            ZNet zn = ZNet.instance;
            if (zn == null) return true;   // 연결 전 — 잠그지 않는다
            // Rebuilds when the set is over two seconds old, and also when Time.time has moved
            // back below the stored stamp.
            if (Time.time - _onlineTime > 2f || Time.time < _onlineTime)
            {
                _onlineTime = Time.time;
                _online.Clear();
                _anyUnknown = false;
                try
                {
                    // The server builds the set from its connected peers' uids.
                    if (zn.IsServer())
                    {
                        foreach (ZNetPeer peer in zn.GetPeers())
                            if (peer != null) _online.Add(peer.m_uid);
                    }
                    else
                    {
                        foreach (ZNet.PlayerInfo pi in zn.GetPlayerList())
                        {
                            long uid = pi.m_characterID.UserID;
                            // A zero user id means this client cannot tell who that player is,
                            // which later makes IsOnline lean towards online.
                            if (uid == 0) _anyUnknown = true;
                            else _online.Add(uid);
                        }
                    }
                }
                catch { _anyUnknown = true; }
            }
            if (_online.Contains(owner)) return true;
            // 서버의 부재 판정은 단정이다. 클라이언트는 모르거나 목록이 비면 온라인으로 본다.
            if (zn.IsServer()) return false;
            // Example: a client that sees three known ids, none of them the owner, and no unknowns
            // gets false; an empty list gets true.
            return _anyUnknown || _online.Count == 0;
        }

        /// <summary>
        /// 이 인스턴스가 상자 ZDO를 쥐고 있는가. 아니면 소유권을 잡거나 요청한다.
        /// </summary>
        public static bool EnsureOwned(Container c)
        {
            ZNetView nv = NView(c);
            if (nv == null || !nv.IsValid()) return false;
            if (nv.IsOwner()) return true;

            ZDO zdo = nv.GetZDO();
            if (zdo == null) return false;

            // Covers an owner of 0, this session, or an owner that is offline; in each case this
            // instance takes the ZDO itself.
            if (!OwnerIsOtherOnline(zdo.GetOwner()))
            {
                // 다른 온라인 소유자 없음 — 직접 잡는다.
                nv.ClaimOwnership();
                // Checked again because the claim may not take effect.
                if (nv.IsOwner())
                {
                    Refresh(c);   // 새 소유권에서 저장 내용을 다시 읽는다
                    return true;
                }
                return false;
            }

            // A boarded ship or a wagon in use is left alone, and no request is sent.
            if (VehicleInUse(c)) return false;

            if (!_pending.ContainsKey(c) && !ProdPending(c))
                RequestOpen(c, delegate (Container cc, bool ok) { if (ok) Refresh(cc); });
            return false;
        }

        /// <summary>
        /// 승선·사용 중인 탈것(배·수레)이면 true — 그 상자의 소유권은 요청하지 않는다.
        /// </summary>
        static bool VehicleInUse(Container c)
        {
            // Non-vehicles return at once; exceptions from the ship or wagon checks count as not
            // in use.
            Facts f = FactsOf(c);
            if (!f.Vehicle) return false;
            try
            {
                if (f.Ship != null && f.Ship.HasPlayerOnboard()) return true;
                if (c.m_wagon != null && c.m_wagon.InUse()) return true;
            }
            catch { }
            return false;
        }

        /// <summary>생산 상자 쪽에서 대기 중인가.</summary>
        static bool ProdPending(Container c)
        {
            // An exception from the production side counts as not pending, so it does not block
            // requests.
            try { return ProdChests.IsPending(c); }
            catch { return false; }
        }

        static void SafeInvoke(Action<Container, bool> cb, Container c, bool ok)
        {
            // Logs instead of throwing, so one failing callback cannot stop Tick's loop or
            // HandleResponse.
            try { cb(c, ok); }
            catch (Exception e) { Debug.LogError("[Meldador 상자] " + e); }
        }

        /// <summary>
        /// Container.CheckForChanges — 저장 내용으로 인벤토리를 다시 읽는다.
        /// </summary>
        public static void Refresh(Container c)
        {
            // A failure is logged as a warning and the inventory stays as it was.
            try
            {
                if (D_checkForChanges != null) D_checkForChanges(c);
                else M_checkForChanges.Invoke(c, null);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Meldador 상자] CheckForChanges 실패: " + e.Message);
            }
        }

        /// <summary>잡는 사이에 다른 사람이 잡았으면 false.</summary>
        public static bool StillOwned(Container c)
        {
            ZNetView nv = NView(c);
            // Transfer loops call this per chest, because ownership can move between EnsureOwned
            // and the actual move.
            return c != null && nv != null && nv.IsValid() && nv.IsOwner();
        }

        public static IDisposable Batch()
        {
            // Depth is raised before the scope is created, so nested Batch calls stack; the caller
            // disposes the returned scope.
            InvBatch.Depth++;
            return new InvBatch.Scope();
        }

        /// <summary>
        /// 정체성 키(이름|품질|변형|월드레벨)가 아이템과 맞는가 — 파싱 대신 ordinal 비교.
        /// </summary>
        public static bool HasKey(ItemDrop.ItemData it, string key)
        {
            // The key must start with the exact item name followed by '|'; the length check keeps
            // key[n.Length] in range.
            if (it == null || key == null) return false;
            string n = it.m_shared.m_name;
            if (key.Length <= n.Length || string.CompareOrdinal(key, 0, n, 0, n.Length) != 0 || key[n.Length] != '|')
                return false;
            int j = n.Length + 1;
            // Example: for an item named "name" with quality 2, variant 0 and world level 1,
            // "name|2|0|1" reads 2, 0 and 1 and ends at the key's end. A trailing extra field
            // fails the final j test, and a missing field reads int.MinValue.
            return ReadInt(key, ref j) == it.m_quality && ReadInt(key, ref j) == it.m_variant
                && ReadInt(key, ref j) == it.m_worldLevel && j >= key.Length;
        }

        /// <summary>
        /// Reads an optional '-' and then digits from index i, skips one following '|', and leaves
        /// i after what it consumed.
        /// </summary>
        static int ReadInt(string s, ref int i)
        {
            if (i >= s.Length) return int.MinValue;
            bool neg = false;
            if (s[i] == '-') { neg = true; i++; }
            int v = 0, st = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') { v = v * 10 + (s[i] - '0'); i++; }
            // No digits at all returns int.MinValue, which HasKey then fails to match.
            if (i == st) return int.MinValue;
            if (i < s.Length && s[i] == '|') i++;
            return neg ? -v : v;
        }

        public static string KeyOf(ItemDrop.ItemData it)
        {
            // Same field order that HasKey parses.
            return it.m_shared.m_name + "|" + it.m_quality + "|" + it.m_variant + "|" + it.m_worldLevel;
        }

        /// <summary>
        /// 빈 칸 1개. preferNonHotbar면 단축 행(y=0) 밖을 먼저 훑고, 없으면 전체를 훑는다.
        /// </summary>
        internal static bool FindEmptySlot(Inventory inv, bool preferNonHotbar, out int fx, out int fy)
        {
            // 보이는 행(GetHeight)이 아니라 쓸 수 있는 범위(UsableHeight)다.
            int w = inv.GetWidth(), h = Equip.Api.UsableHeight(inv);
            // The first pass covers rows 1 and up in row-major order. The second pass starts at
            // row 0, and since the earlier rows had no gap, only the hotbar row can add a slot
            // there.
            if (preferNonHotbar)
                for (int y = 1; y < h; y++)
                    for (int x = 0; x < w; x++)
                        if (inv.GetItemAt(x, y) == null) { fx = x; fy = y; return true; }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (inv.GetItemAt(x, y) == null) { fx = x; fy = y; return true; }
            // -1 for both coordinates when nothing is free.
            fx = fy = -1;
            return false;
        }

        public static bool IsFull(Inventory inv)
        {
            // A null inventory counts as full. It compares the item count with width times
            // GetHeight, not with the UsableHeight used in FindEmptySlot.
            return inv == null || inv.GetAllItems().Count >= inv.GetWidth() * inv.GetHeight();
        }

        /// <summary>재사용 버퍼 — Move 안에서만 쓴다.</summary>
        static readonly List<ItemDrop.ItemData> _moveBuf = new List<ItemDrop.ItemData>();

        /// <summary>
        /// 채움 이동 — 같은 종류 칸 먼저(허용 시 빈 칸). 반환: 실제 옮긴 개수.
        /// </summary>
        public static int Move(Inventory from, ItemDrop.ItemData item, Inventory to,
                               int amount, bool preferNonHotbar, bool allowEmpty)
        {
            // Returns 0 without moving anything for null inputs or a non-positive amount.
            if (item == null || from == null || to == null || amount <= 0) return 0;
            // Example: a stack of 50 with amount 80 gives want 50.
            int want = Math.Min(amount, item.m_stack);   // 옮길 총량
            int moved = 0;
            int maxStack = item.m_shared.m_maxStackSize;
            // Only stackable items can merge into existing stacks; the others go straight to empty
            // slots.
            if (maxStack > 1)
            {
                List<ItemDrop.ItemData> snap = _moveBuf;
                snap.Clear();
                // Copied into the shared buffer because MoveItemToThis changes the target's list
                // during the loop.
                snap.AddRange(to.GetAllItems());
                foreach (ItemDrop.ItemData d in snap)
                {
                    if (want <= 0) break;
                    // Skips the item itself, which can appear when both sides are the same
                    // inventory, and items of other types.
                    if (d == item || !d.IsSameType(item)) continue;
                    int room = d.m_shared.m_maxStackSize - d.m_stack;
                    if (room <= 0) continue;
                    int part = Math.Min(room, want);   // 이미 있는 칸이 받을 수 있는 만큼만
                    int before = item.m_stack;
                    to.MoveItemToThis(from, item, part, d.m_gridPos.x, d.m_gridPos.y);
                    // Counts by how far the source stack shrank, not by the requested part.
                    // Example: max 100, item 50, want 30, target stacks at 90 and 95: the first
                    // takes 10 (want 20), the second 5 (want 15), and 15 then go to an empty slot.
                    int gone = before - item.m_stack;
                    // A merge that moved nothing ends the top-up phase.
                    if (gone <= 0) break;
                    moved += gone;
                    want -= gone;
                }
            }
            // 남은 양만 새 칸으로 — 한 번에 한 스택까지
            while (allowEmpty && want > 0 && FindEmptySlot(to, preferNonHotbar, out int fx, out int fy))
            {
                // Each empty slot receives at most one full stack.
                int chunk = Math.Min(want, Math.Max(1, maxStack));   // 스택 불가 아이템은 1개씩
                int before = item.m_stack;
                to.MoveItemToThis(from, item, chunk, fx, fy);
                // A whole stack moves as it is and leaves the source inventory.
                int gone = from.ContainsItem(item) ? before - item.m_stack : before;
                // Stops when the move did nothing, so a refusal cannot loop forever.
                if (gone <= 0) break;
                moved += gone;
                want -= gone;
            }
            return moved;
        }

        public static bool ContainsAnyName(Inventory inv, HashSet<string> names)
        {
            // A null inventory has no names; names itself must not be null.
            if (inv == null) return false;
            foreach (ItemDrop.ItemData d in inv.GetAllItems())
                if (names.Contains(d.m_shared.m_name)) return true;
            return false;
        }

        /// <summary>맡길 수 있는 아이템인가 — 칸 단위 판정.</summary>
        static bool Depositable(ItemDrop.ItemData it, bool excludeHotbar)
        {
            // Excludes equipped items, equipment-slot items, the hotbar row when asked, locked
            // slots, and anything that cannot stack.
            if (it == null || it.m_equipped) return false;
            if (Equip.Api.IsSlotItem(it)) return false;             // 장착 칸 아이템
            if (excludeHotbar && it.m_gridPos.y == 0) return false;
            if (SlotLocks.IsLocked(it)) return false;               // 잠금 칸
            if (it.m_shared.m_maxStackSize <= 1) return false;
            return true;
        }

        /// <summary>맡길 수 있는 아이템의 이름(UI 버튼 표시용).</summary>
        public static HashSet<string> DepositableNames(Inventory inv, bool excludeHotbar)
        {
            // Only names are collected, so quality and variant play no part here.
            var set = new HashSet<string>();
            foreach (ItemDrop.ItemData d in inv.GetAllItems())
                if (Depositable(d, excludeHotbar)) set.Add(d.m_shared.m_name);
            return set;
        }

        /// <summary>
        /// 같은 종류 맡기기 — 그 이름이 이미 있는 상자에만 넣고, 실제로 옮긴 상자만 센다.
        /// </summary>
        public static void DepositSameKind(Inventory playerInv, List<Container> containers,
                                           bool excludeHotbar, out int units, out int containersUsed)
        {
            // Every chest that received at least one unit goes into the set, so containersUsed
            // counts distinct chests.
            units = 0;
            var used = new HashSet<Container>();
            // 순회 중 MoveItemToThis가 배낭을 수정하므로 스냅샷을 쓴다.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(playerInv.GetAllItems());
            // Row first, then column, so the top-left items are deposited first.
            items.Sort((a, b) =>   // 칸 순서
            {
                int c = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
                return c != 0 ? c : a.m_gridPos.x.CompareTo(b.m_gridPos.x);
            });
            foreach (ItemDrop.ItemData it in items)
            {
                if (!Depositable(it, excludeHotbar)) continue;
                string name = it.m_shared.m_name;
                // Pass 0 only tops up existing stacks in every chest; pass 1 lets the same chests
                // take empty slots for whatever is left.
                for (int pass = 0; pass < 2; pass++)   // 1차: 기존 칸만, 2차: 빈 칸도
                foreach (Container c in containers)
                {
                    if (it.m_stack <= 0) break;
                    // Once the whole stack has moved, it has left the backpack and the chest loop
                    // ends.
                    if (!playerInv.ContainsItem(it)) break;
                    if (!StillOwned(c)) continue;
                    Inventory cInv = c.GetInventory();
                    if (cInv == null) continue;
                    // A chest that does not hold this name is skipped in both passes, so a deposit
                    // never starts a new kind in a chest.
                    if (!ChestIndex.Has(cInv, name)) continue;   // 이름 인덱스로 후보를 거른다
                    // Offers the whole remaining stack each time, without preferring non-hotbar
                    // slots in the chest.
                    int n = Move(playerInv, it, cInv, it.m_stack, false, pass == 1);
                    if (n > 0)
                    {
                        units += n;
                        used.Add(c);
                    }
                }
            }
            containersUsed = used.Count;
        }

        /// <summary>인벤의 부분스택 키 목록 — 정체성 기반.</summary>
        public static HashSet<string> RefillableKeys(Inventory inv)
        {
            var keys = new HashSet<string>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (it.m_shared.m_maxStackSize > 1 && it.m_stack < it.m_shared.m_maxStackSize)
                    keys.Add(KeyOf(it));
            return keys;
        }

        public static bool ContainsAnyKey(Inventory inv, HashSet<string> keys)
        {
            // Checks every item against every key.
            foreach (ItemDrop.ItemData d in inv.GetAllItems())
                foreach (string k in keys)
                    if (HasKey(d, k)) return true;
            return false;
        }

        /// <summary>
        /// 같은 종류(정체성 키) 빌려오기 — 배낭의 부분스택을 채운다.
        /// </summary>
        public static void TakeSameKind(Inventory playerInv, List<Container> containers,
                                        out int units, out int containersUsed)
        {
            units = 0;
            var used = new HashSet<Container>();
            // 순회 중 MoveItemToThis가 배낭을 수정하므로 스냅샷을 쓴다.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(playerInv.GetAllItems());
            foreach (ItemDrop.ItemData need in items)
            {
                int cap = need.m_shared.m_maxStackSize;
                // Skips items that cannot stack and stacks that are already full.
                if (cap <= 1 || need.m_stack >= cap) continue;
                // The key holds quality, variant and world level, so only identical items top up
                // this stack.
                string key = KeyOf(need);
                foreach (Container c in containers)
                {
                    if (need.m_stack >= cap) break;   // 이 부분스택은 찼다
                    if (!StillOwned(c)) continue;
                    Inventory cInv = c.GetInventory();
                    // Iterates a copy because the move removes or shrinks chest items.
                    foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(cInv.GetAllItems()))
                    {
                        if (need.m_stack >= cap) break;
                        if (!HasKey(it, key)) continue;
                        // Example: a need of 30 with cap 50 and a chest stack of 40 gives part 20.
                        int part = Math.Min(cap - need.m_stack, it.m_stack);
                        int before = need.m_stack;
                        // Targets the partial stack's own cell, so the items merge there instead
                        // of taking a new slot.
                        playerInv.MoveItemToThis(cInv, it, part, need.m_gridPos.x, need.m_gridPos.y);
                        // 실제 붙은 양으로 센다
                        ItemDrop.ItemData now = playerInv.GetItemAt(need.m_gridPos.x, need.m_gridPos.y);
                        int moved = (now != null ? now.m_stack : before) - before;
                        // A move that added nothing ends the search in this chest.
                        if (moved <= 0) break;
                        units += moved;
                        used.Add(c);
                    }
                }
            }
            containersUsed = used.Count;
        }

        /// <summary>
        /// 선택한 건축물의 재료를 상자에서 배낭으로 가져온다 — 재료마다 필요한 양까지, 이름 기준.
        /// </summary>
        public static void TakeForPiece(Inventory playerInv, List<Container> containers,
                                        Piece piece, ref int units, HashSet<Container> used)
        {
            // units and used build up across calls, because the caller supplies both.
            if (piece == null || piece.m_resources == null || playerInv == null) return;
            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                ItemDrop.ItemData proto = r.m_resItem.m_itemData;
                if (proto == null || proto.m_shared == null) continue;
                string name = proto.m_shared.m_name;   // 이름 기반(품질이 다른 재료도)
                // needLeft is the recipe amount for one piece; what the backpack already holds is
                // not subtracted.
                int needLeft = r.m_amount, got = 0;
                foreach (Container c in containers)
                {
                    if (got >= needLeft) break;
                    if (!StillOwned(c)) continue;
                    Inventory ci = c.GetInventory();
                    if (ci == null) continue;
                    foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(ci.GetAllItems()))
                    {
                        if (got >= needLeft) break;
                        if (it == null || it.m_shared == null || it.m_shared.m_name != name) continue;
                        // Chest to backpack, for the remaining amount, non-hotbar slots first,
                        // empty slots allowed. Example: needing 10 from chest stacks of 6 and 8
                        // takes 6 and then 4.
                        int m = Move(ci, it, playerInv, needLeft - got, true, true);
                        // An item that would not move does not end the chest scan; the next one is
                        // tried.
                        if (m <= 0) continue;
                        got += m;
                        units += m;
                        used.Add(c);
                    }
                }
            }
        }

        /// <summary>건축물 재료의 이름을 모은다.</summary>
        public static void AddPieceKeys(Piece piece, HashSet<string> names)
        {
            if (piece == null || piece.m_resources == null) return;
            foreach (Piece.Requirement r in piece.m_resources)
                if (r != null && r.m_resItem != null && r.m_resItem.m_itemData != null)
                    names.Add(r.m_resItem.m_itemData.m_shared.m_name);
        }

        /// <summary>오른손 건설 도구에서 선택된 건축물.</summary>
        public static Piece SelectedBuildPiece(Player p)
        {
            if (p == null) return null;
            ItemDrop.ItemData it = p.RightItem;
            if (it == null || it.m_shared == null || it.m_shared.m_buildPieces == null) return null;
            // Any exception from the build-piece table counts as no selection.
            try { return it.m_shared.m_buildPieces.GetSelectedPiece(); }
            catch { return null; }
        }

        // ────────────────────── 로컬라이제이션 ──────────────────────

        static readonly Dictionary<string, string> _locCache = new Dictionary<string, string>();
        /// <summary>
        /// The one-time reflection lookup is done; it is not retried even if it failed.
        /// </summary>
        static bool _locInit;
        static object _locInstance;
        static MethodInfo _locMethod;
        static PropertyInfo _locInstanceProp;
        static FieldInfo _locInstanceField;

        /// <summary>표시용 번역. 번역 결과는 캐시한다.</summary>
        public static string Localize(string token)
        {
            // Null and empty tokens give an empty string.
            if (string.IsNullOrEmpty(token)) return string.Empty;
            string cached;
            if (_locCache.TryGetValue(token, out cached)) return cached;

            // Resolves the type, instance accessor and Localize method once.
            if (!_locInit)
            {
                _locInit = true;
                try
                {
                    // Tries the assembly-qualified name first, then a search by type name.
                    var locType = (Type.GetType("Localization, assembly_guiutils") ?? AccessTools.TypeByName("Localization"));
                    if (locType != null)
                    {
                        _locInstanceProp = locType.GetProperty("instance",
                            BindingFlags.Static | BindingFlags.Public);
                        // Falls back to a static field when there is no public static instance
                        // property.
                        if (_locInstanceProp == null)   // 구식 필드
                        {
                            FieldInfo f = locType.GetField("m_instance", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                            if (f != null) _locInstanceField = f;
                        }
                        // Requires the public instance overload that takes a single string.
                        _locMethod = locType.GetMethod("Localize", BindingFlags.Public | BindingFlags.Instance,
                            null, new Type[] { typeof(string) }, null);
                    }
                }
                catch (Exception e) { Debug.LogWarning("[Meldador 상자] Localization 연결 실패: " + e.Message); }
            }

            string result = token;
            try
            {
                // The instance is fetched lazily and asked for again on each uncached call until
                // it is non-null.
                if (_locInstance == null && _locInstanceProp != null)
                    _locInstance = _locInstanceProp.GetValue(null, null);
                if (_locInstance == null && _locInstanceField != null)
                    _locInstance = _locInstanceField.GetValue(null);
                if (_locInstance != null && _locMethod != null)
                {
                    result = (string)_locMethod.Invoke(_locInstance, new object[] { token });
                    // Only real translations are cached; on failure the token comes back uncached,
                    // so later calls try again.
                    _locCache[token] = result;
                }
            }
            catch { }
            return result;
        }
    }
}
