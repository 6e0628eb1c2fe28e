/*
 * Finds, reads from and fills the private, player-built chests around a production machine.
 * Containers are registered once, filtered by Eligible, and Find returns them nearest first,
 * optionally dropping chests inside an enabled ward that does not also cover the machine. Take,
 * Deposit and Warm go through TryUse, which needs local ownership of the chest's network object
 * and otherwise sends an open request whose answer is matched in HandleResponse. Tick must run
 * regularly: it expires pending requests and, through Housekeeping, empties the per-session
 * records when the network session object changes. Gate holds a station back until nearby chests
 * have loaded or 30 seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using Meldador.Storage;
using UnityEngine;

namespace Meldador.Convenience
{
    // 생산 시설이 쓰는 주변 창고
    internal static class ProdChests
    {
        /// <summary>
        /// _all is walked by Prune and _byId gives lookup by instance id; Register and Prune keep
        /// both holding the same entries.
        /// </summary>
        private static readonly List<Entry> _all = new List<Entry>();
        private static readonly Dictionary<int, Entry> _byId = new Dictionary<int, Entry>();

        /// <summary>
        /// Reflection handles resolved once; they serve as the slow path whenever the matching
        /// compiled delegate below is null.
        /// </summary>
        internal static readonly FieldInfo F_nview = AccessTools.Field(typeof(Container), "m_nview");
        private static readonly FieldInfo F_lastRev = AccessTools.Field(typeof(Container), "m_lastRevision");
        private static readonly MethodInfo M_check = AccessTools.Method(typeof(Container), "CheckForChanges");
        private static readonly FieldInfo F_allAreas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        private static readonly MethodInfo M_paEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
        private static readonly MethodInfo M_paInside = AccessTools.Method(typeof(PrivateArea), "IsInside",
                                           new Type[] { typeof(Vector3), typeof(float) });

        /// <summary>
        /// Compiled accessors built from the handles above; any of them may be null, and every
        /// caller checks before using one.
        /// </summary>
        private static readonly Func<Container, ZNetView> G_nview = Fast.Getter<Container, ZNetView>(F_nview);
        private static readonly Func<Container, uint> G_lastRev = Fast.Getter<Container, uint>(F_lastRev);
        private static readonly Func<PrivateArea, bool> D_paEnabled = Fast.Method<Func<PrivateArea, bool>>(M_paEnabled);
        private static readonly Func<PrivateArea, Vector3, float, bool> D_paInside =
            Fast.Method<Func<PrivateArea, Vector3, float, bool>>(M_paInside);

        /// <summary>
        /// Per-container data cached at registration so Eligible avoids repeated component
        /// searches; Built records that the placed-by-player check already passed, so it runs only
        /// once per chest.
        /// </summary>
        private sealed class Entry
        {
            public Container C;
            public ZNetView NV;
            public Piece P;
            public bool Vehicle;
            public int Id;
            public bool Built;
        }

        /// <summary>
        /// Cache key for Find with coordinates and range scaled by 10 and rounded: x 12.34 and
        /// 12.26 both become 123, so nearby calls share one entry, and W keeps ward-checked and
        /// unchecked searches apart.
        /// </summary>
        private struct FindKey : IEquatable<FindKey>
        {
            public int X, Y, Z, R; public bool W;
            public bool Equals(FindKey o) { return X == o.X && Y == o.Y && Z == o.Z && R == o.R && W == o.W; }
            /// <summary>
            /// Doubling then adding the ward flag puts W in the lowest bit, so two keys that differ
            /// only in W get different hashes.
            /// </summary>
            public override int GetHashCode() { return (((X * 397 ^ Y) * 397 ^ Z) * 397 ^ R) * 2 + (W ? 1 : 0); }
        }
        /// <summary>
        /// Scratch buffer of squared distance and chest, reused by every FindNow call.
        /// </summary>
        private static readonly List<KeyValuePair<float, Container>> _sort = new List<KeyValuePair<float, Container>>();
        /// <summary>
        /// Each value pairs an expiry time with the result list.
        /// </summary>
        private static readonly Dictionary<FindKey, KeyValuePair<float, List<Container>>> _findCache = new Dictionary<FindKey, KeyValuePair<float, List<Container>>>();
        private const float FindCacheSeconds = 3f;
        /// <summary>
        /// Time after which Prune may scan again.
        /// </summary>
        private static float _pruneAt;

        // PrivateArea.m_allAreas를 직접 읽는다. 얻지 못하면 와드 검사는 예전 길(SharesWards)로 간다
        private static readonly Func<List<PrivateArea>> G_allAreas = MakeAllAreasGetter();
        /// <summary>
        /// Per-search ward state: PrepareWards fills these and SharesWardsFast reads them during
        /// the same FindNow call; _prepMachine is the machine position kept for the reflection
        /// fallback.
        /// </summary>
        private static readonly List<PrivateArea> _wardsOn = new List<PrivateArea>();
        private static readonly HashSet<PrivateArea> _machineWards = new HashSet<PrivateArea>();
        private static bool _wardsFast;
        private static Vector3 _prepMachine;

        private static ZNetView NViewOf(Container c)
        {
            return G_nview != null ? G_nview(c) : F_nview.GetValue(c) as ZNetView;
        }
        // 상자가 마지막으로 읽은 개정 번호
        private static uint LastRev(Container c)
        {
            return G_lastRev != null ? G_lastRev(c) : (uint)F_lastRev.GetValue(c);
        }

        private static void Warn(string m)
        {
            // Only the first warning is logged; _warned is never reset here, so later calls print
            // nothing.
            if (!_warned) { _warned = true; Plugin.Log.LogWarning("[생산] " + m); }
        }

        private static bool _warned;

        /// <summary>
        /// Adds a container once per instance id, caching its network view, owning piece and
        /// whether it belongs to a wagon or ship.
        /// </summary>
        public static void Register(Container c)
        {
            if (c == null) return;
            int id = c.GetInstanceID();
            if (_byId.ContainsKey(id)) return;
            var e = new Entry { C = c, Id = id };
            _byId[id] = e;
            e.NV = NViewOf(c);
            e.P = c.GetComponentInParent<Piece>();
            // Chests on a wagon, cart or ship are marked here and always rejected by Eligible.
            e.Vehicle = c.m_wagon != null || c.GetComponentInParent<Vagon>() != null
                        || c.GetComponentInParent<Ship>() != null;
            _all.Add(e);
        }

        private static void Prune()
        {
            // Scans at most every 5 seconds; the second test lets a scan through when the clock
            // has gone backwards, e.g. _pruneAt 105 and time 100 skips, but time 90 fails 90 >= 95
            // and prunes.
            if (Time.time < _pruneAt && Time.time >= _pruneAt - 10f) return;
            _pruneAt = Time.time + 5f;
            for (int i = _all.Count - 1; i >= 0; i--)
                if (_all[i].C == null) { _byId.Remove(_all[i].Id); _all.RemoveAt(i); }
        }

        /// <summary>
        /// A chest qualifies only if it is not on a vehicle, has a valid network view, is set to
        /// Private, belongs to a piece placed by a player, has loaded its contents and has an
        /// inventory.
        /// </summary>
        private static bool Eligible(Entry e)
        {
            if (e.C == null || e.Vehicle) return false;
            // The network view may not exist at registration, so it is looked up again until
            // found.
            if (e.NV == null) e.NV = NViewOf(e.C);
            if (e.NV == null || !e.NV.IsValid()) return false;
            if (e.C.m_privacy != Container.PrivacySetting.Private) return false;
            if (e.P == null) return false;
            if (!e.Built)
            {
                if (!e.P.IsPlacedByPlayer()) return false;
                e.Built = true;
            }
            // A last revision of uint.MaxValue is treated as contents not yet read.
            if (LastRev(e.C) == uint.MaxValue) return false;
            return e.C.GetInventory() != null;
        }

        // 가까운 창고부터 돌려준다. 기계와 다른 와드 안의 창고는 거른다. 결과는 잠시 캐시한다
        public static List<Container> Find(Vector3 pos, float range, bool checkWard)
        {
            var key = new FindKey { X = Mathf.RoundToInt(pos.x * 10f), Y = Mathf.RoundToInt(pos.y * 10f),
                                    Z = Mathf.RoundToInt(pos.z * 10f), R = Mathf.RoundToInt(range * 10f),
                                    W = checkWard };
            KeyValuePair<float, List<Container>> hit;
            // Within the 3 second window every caller with the same key gets the same list
            // instance.
            if (_findCache.TryGetValue(key, out hit) && Time.time < hit.Key) return hit.Value;
            // Past 512 keys the whole cache is dropped instead of evicting single entries.
            if (_findCache.Count > 512) _findCache.Clear();
            var list = FindNow(pos, range, checkWard);
            _findCache[key] = new KeyValuePair<float, List<Container>>(Time.time + FindCacheSeconds, list);
            return list;
        }

        private static List<Container> FindNow(Vector3 pos, float range, bool checkWard)
        {
            Prune();
            _sort.Clear();

            // With no anchor pieces around the position nothing is searched and a fresh empty list
            // is returned.
            var anchors = BaseArea.Cluster(pos);
            if (anchors.Count == 0) return new List<Container>();
            var around = BaseArea.Chests(anchors);

            // 와드 검사 재료는 바깥 반복마다 다시 굴리지 않고 한 번만 수집한다
            if (checkWard) { _prepMachine = pos; PrepareWards(pos); }

            for (int i = 0; i < around.Count; i++)
            {
                var c = around[i];
                Entry e;
                // Chests never passed to Register are ignored even if BaseArea reports them.
                if (c == null || !_byId.TryGetValue(c.GetInstanceID(), out e)) continue;
                if (!Eligible(e)) continue;
                var d = c.transform.position;
                float d2 = (d - pos).sqrMagnitude;
                if (checkWard && !SharesWardsFast(d)) continue;
                _sort.Add(new KeyValuePair<float, Container>(d2, e.C));
            }

            // Ascending squared distance puts the nearest chest first, which is the order Take and
            // Deposit use.
            _sort.Sort((a, b) => a.Key.CompareTo(b.Key));
            var list = new List<Container>(_sort.Count);
            for (int i = 0; i < _sort.Count; i++) list.Add(_sort[i].Value);
            return list;
        }

        private static Func<List<PrivateArea>> MakeAllAreasGetter()
        {
            try
            {
                // Returns null when the field is missing or not a List<PrivateArea>, which leaves
                // ward checks on the reflection path.
                if (F_allAreas == null ||
                    F_allAreas.FieldType != typeof(List<PrivateArea>)) return null;
                return Expression.Lambda<Func<List<PrivateArea>>>(
                    Expression.Field(null, F_allAreas)).Compile();
            }
            catch { return null; }
        }

        // 검색 한 번에 한 번만 켜진 와드와 기계가 든 와드를 모은다
        private static void PrepareWards(Vector3 machine)
        {
            _wardsOn.Clear();
            _machineWards.Clear();
            _wardsFast = false;
            // If the list or a delegate is missing, _wardsFast stays false and SharesWardsFast
            // uses SharesWards instead.
            var areas = G_allAreas == null ? null : G_allAreas();
            if (areas == null || D_paEnabled == null || D_paInside == null) return;
            _wardsFast = true;
            foreach (var a in areas)
            {
                // Disabled wards are left out, so they never block a chest.
                if (a == null || !D_paEnabled(a)) continue;
                _wardsOn.Add(a);
                // 기계 쪽 결과는 한 번만 계산한다
                if (D_paInside(a, machine, 0f)) _machineWards.Add(a);
            }
        }

        private static bool SharesWardsFast(Vector3 chest)
        {
            // Slow path: every chest repeats the full ward scan against the machine position
            // stored by FindNow.
            if (!_wardsFast) return SharesWards(_prepMachine, chest);
            for (int i = 0; i < _wardsOn.Count; i++)
            {
                var a = _wardsOn[i];
                if (a == null) continue;
                if (_machineWards.Contains(a)) continue;   // 기계도 든 와드는 막지 않는다
                // Chest lies in an enabled ward that does not cover the machine, so it is
                // excluded.
                if (D_paInside(a, chest, 0f)) return false;
            }
            return true;
        }

        // 창고가 기계와 다른 개인 구역 안에 있으면 거른다. 검사가 실패하면 통과시킨다
        private static bool SharesWards(Vector3 machine, Vector3 chest)
        {
            try
            {
                // Static field, hence the null target.
                var all = F_allAreas.GetValue(null) as System.Collections.IEnumerable;
                if (all == null) return true;
                // 인수 배열은 호출당 한 번만 만든다
                object[] cBox = null, mBox = null;
                foreach (var o in all)
                {
                    var a = o as PrivateArea;
                    if (a == null) continue;
                    if (D_paEnabled != null && D_paInside != null)
                    {
                        // Same rule as the fast path: a ward blocks only if it is enabled,
                        // contains the chest and does not contain the machine.
                        if (!D_paEnabled(a) || !D_paInside(a, chest, 0f) || D_paInside(a, machine, 0f)) continue;
                        return false;
                    }
                    // Reflection path; the boxed argument arrays are built on first need and
                    // reused for every ward.
                    if (cBox == null) { cBox = new object[] { chest, 0f }; mBox = new object[] { machine, 0f }; }
                    if ((bool)M_paEnabled.Invoke(a, null) && (bool)M_paInside.Invoke(a, cBox)
                        && !(bool)M_paInside.Invoke(a, mBox)) return false;
                }
            }
            catch (Exception ex) { Warn("와드 검사 실패: " + ex.Message); }
            // Reached when no ward blocks the chest or the check threw, so failures let the chest
            // through.
            return true;
        }

        // 도달 가능한 모든 창고에 쌓인 총 수량
        public static int Count(List<Container> chests, string itemName)
        {
            int total = 0;
            for (int i = 0; i < chests.Count; i++)
            {
                var c = chests[i];
                if (c == null) continue;
                var inv = c.GetInventory();
                if (inv == null) continue;
                total += ChestIndex.Count(inv, itemName, false);
            }
            return total;
        }

        // 다른 기능이 이 상자를 열려고 기다리는 중인지. 확인이 실패하면 아니라고 본다
        private static bool OtherModPending(Container c)
        {
            try { return ContainerAccess.IsPending(c); } catch { return false; }
        }

        /// <summary>
        /// Returns true only when this client owns the chest's network object, nobody has it open,
        /// and its contents were reloaded.
        /// </summary>
        public static bool TryUse(Container c)
        {
            if (c == null) return false;
            var nv = NViewOf(c);
            if (nv == null || !nv.IsValid()) return false;
            var zdo = nv.GetZDO();
            if (zdo == null) return false;
            int id = c.GetInstanceID();

            if (!nv.IsOwner())
            {
                // 이미 요청을 보냈으면 응답을 기다린다
                if (_pending.ContainsKey(id)) return false;
                // Another peer owns the chest, so an open request is sent and the caller tries
                // again later.
                if (zdo.HasOwner())
                {
                    Request(c, nv, id);
                    return false;
                }
                // Unowned chests are claimed directly; if ownership did not take, the chest is
                // skipped this time.
                nv.ClaimOwnership();
                if (!nv.IsOwner()) return false;
            }

            if (c.IsInUse()) return false;

            // 상자 내용을 새로 읽는다
            try { M_check.Invoke(c, null); }
            catch (Exception ex) { Warn("상자 새로 읽기 실패: " + ex.Message); return false; }
            // In-use is checked again after the reload, so a chest that became busy is not used.
            return !c.IsInUse();
        }

        // 꺼내지 않고 소유권만 미리 얻거나 요청해 둔다 (최대 max개)
        public static void Warm(List<Container> chests, int max)
        {
            int taken = 0;
            for (int i = 0; i < chests.Count; i++)
            {
                if (taken >= max) break;
                Container c = chests[i];
                if (c == null) continue;
                ZNetView nv = NViewOf(c);
                if (nv == null || !nv.IsValid() || nv.IsOwner()) continue;
                ZDO zdo = nv.GetZDO();
                if (zdo == null) continue;
                int id = c.GetInstanceID();
                if (_pending.ContainsKey(id)) { taken++; continue; }
                if (!zdo.HasOwner()) { nv.ClaimOwnership(); taken++; continue; }
                Request(c, nv, id);
                taken++;
            }
        }

        // 같은 상자에 요청을 너무 자주 보내지 않게 간격과 기록을 둔다
        private static readonly Dictionary<int, float> _pending = new Dictionary<int, float>();
        /// <summary>
        /// Time of the last request per chest, used for the 8 second resend interval and the 30
        /// second late-response window.
        /// </summary>
        private static readonly Dictionary<int, float> _lastRequest = new Dictionary<int, float>();
        // 요청 중에 직접 연 상자
        private static readonly Dictionary<int, float> _manualOpen = new Dictionary<int, float>();
        /// <summary>
        /// Pending requests expire after 5 seconds, a chest is asked at most once per 8 seconds,
        /// and answers up to 30 seconds after a request still count.
        /// </summary>
        private const float RequestTimeout = 5f;
        private const float RequestInterval = 8f;
        private const float LateResponse = 30f;

        private static void Request(Container c, ZNetView nv, int id)
        {
            float at;
            // Example: last request at 100, time 105 gives 5 < 8 and skips; at time 109 a new
            // request goes out.
            if (_lastRequest.TryGetValue(id, out at) && Time.time - at < RequestInterval) return;
            // 다른 기능이 이 상자를 여는 중이면 물러난다
            if (OtherModPending(c)) return;
            var p = Player.m_localPlayer;
            if (p == null) return;
            _lastRequest[id] = Time.time;
            // _pending holds the expiry time that Tick compares against.
            _pending[id] = Time.time + RequestTimeout;
            // The local player's id travels with the request so the owner can answer this client.
            nv.InvokeRPC("RPC_RequestOpen", p.GetPlayerID());
        }

        public static bool IsPending(Container c)
        {
            return c != null && _pending.ContainsKey(c.GetInstanceID());
        }

        /// <summary>
        /// Decides whether an open response belongs to a request made here, returning false for
        /// chests the player just opened by hand.
        /// </summary>
        public static bool HandleResponse(Container c)
        {
            if (c == null) return false;
            int id = c.GetInstanceID();
            // 요청했거나 최근에 요청한 상자의 응답이면 true. 방금 직접 연 상자는 그대로 둔다
            bool ok = _pending.Remove(id) | RecentlyRequested(id);
            float mt;
            // A manual open within 5 seconds consumes the record and the response is left to the
            // normal open path.
            if (ok && _manualOpen.TryGetValue(id, out mt) && Time.time - mt < RequestTimeout)
            {
                _manualOpen.Remove(id);
                return false;
            }
            return ok;
        }

        private static bool RecentlyRequested(int id)
        {
            float at;
            return _lastRequest.TryGetValue(id, out at) && Time.time - at < LateResponse;
        }

        // 요청 중인 상자를 직접 열었으면 기록한다
        public static void OnManualOpen(Container c)
        {
            if (c == null) return;
            int id = c.GetInstanceID();
            // Only chests with a live or recent request are recorded, so ordinary opens leave no
            // trace.
            if (!_pending.ContainsKey(id) && !RecentlyRequested(id)) return;
            // Past 256 records the whole table is emptied.
            if (_manualOpen.Count > 256) _manualOpen.Clear();
            _manualOpen[id] = Time.time;
        }

        // 응답이 오지 않은 요청은 조용히 버린다
        private static readonly List<int> _tmpIds = new List<int>();

        private static ZNet _session;   // 직전에 본 세션
        /// <summary>
        /// Unscaled time so the one-minute cadence ignores time scale.
        /// </summary>
        private static float _nextHousekeeping;
        private const int CacheLimit = 2048;

        // 세션이 바뀌면 기록을 모두 비우고, 아니면 1분마다 너무 커진 기록을 비운다
        private static void Housekeeping()
        {
            var zn = ZNet.instance;
            // A different ZNet object, including null after leaving, counts as a new session.
            bool boundary = !ReferenceEquals(zn, _session);
            if (!boundary && Time.unscaledTime < _nextHousekeeping) return;
            _nextHousekeeping = Time.unscaledTime + 60f;
            _session = zn;
            if (boundary)
            {
                // Instance ids and ownership from the old session no longer apply, so every
                // request and gate record is dropped.
                _pending.Clear();
                _lastRequest.Clear();
                _gatePassed.Clear();
                _gateStart.Clear();
                _throttle.Clear();
                _findCache.Clear();
                ProdOrig.Clear();
                return;
            }
            // Within a session each table is emptied only when it exceeds 2048 entries.
            if (_lastRequest.Count > CacheLimit) _lastRequest.Clear();
            if (_gatePassed.Count > CacheLimit) _gatePassed.Clear();
            if (_gateStart.Count > CacheLimit) _gateStart.Clear();
            if (_throttle.Count > CacheLimit) _throttle.Clear();
            if (ProdOrig.Count > CacheLimit) ProdOrig.Clear();
        }

        /// <summary>
        /// Expired ids are gathered first because removing from _pending while enumerating it would
        /// throw.
        /// </summary>
        public static void Tick()
        {
            Housekeeping();
            if (_pending.Count == 0) return;
            _tmpIds.Clear();
            foreach (var kv in _pending)
                if (Time.time > kv.Value) _tmpIds.Add(kv.Key);
            for (int i = 0; i < _tmpIds.Count; i++) _pending.Remove(_tmpIds[i]);
        }

        // 목록 순서대로 여러 상자에서 꺼낸다
        public static int Take(List<Container> chests, string itemName, int amount, ref bool cheated)
        {
            // Pulls from each chest in list order until amount is met, returning how many were
            // removed in total.
            int got = 0;
            for (int i = 0; i < chests.Count; i++)
            {
                if (amount <= 0) break;
                int n = TakeFrom(chests[i], itemName, amount, ref cheated);
                got += n;
                amount -= n;
            }
            return got;
        }

        /// <summary>
        /// Removes up to amount of the named item from one chest and sets cheated when any removed
        /// stack was flagged.
        /// </summary>
        public static int TakeFrom(Container c, string itemName, int amount, ref bool cheated)
        {
            if (c == null || amount <= 0) return 0;
            var inv = c.GetInventory();
            // 색인에 없으면 소유권을 얻지 않고 넘어간다
            if (inv == null || !ChestIndex.Has(inv, itemName)) return 0;
            // Checked after the index lookup so chests without the item are never claimed or
            // requested.
            if (!TryUse(c)) return 0;
            // Fetched again because TryUse reloaded the contents.
            inv = c.GetInventory();

            int got = 0;
            // 뒤에서부터 꺼낸다
            var items = inv.GetAllItems();
            // Walking from the end keeps earlier indices valid if RemoveItem drops an emptied
            // stack from the list.
            for (int i = items.Count - 1; i >= 0 && amount > 0; i--)
            {
                var it = items[i];
                if (it == null || it.m_shared.m_name != itemName) continue;
                int take = Mathf.Min(it.m_stack, amount);
                if (take <= 0) continue;
                if (it.m_cheated) cheated = true;
                if (inv.RemoveItem(it, take))
                {
                    got += take;
                    amount -= take;
                }
            }
            // Only a successful removal invalidates the crafting chest data.
            if (got > 0) CraftChests.Invalidate();
            return got;
        }

        // 같은 아이템이 든 상자부터 채우고, 다음에 나머지 상자에 넣는다.
        // 넣은 개수를 돌려주고, 응답을 기다리는 상자가 남았는지는 waiting으로 알린다
        public static int Deposit(List<Container> chests, GameObject prefab, int amount, bool cheated)
        {
            // Overload for callers that do not need the waiting flag.
            bool waiting;
            return Deposit(chests, prefab, amount, cheated, out waiting);
        }

        public static int Deposit(List<Container> chests, GameObject prefab, int amount, bool cheated,
                                  out bool waiting)
        {
            waiting = false;
            if (prefab == null || amount <= 0 || chests == null || chests.Count == 0) return 0;
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return 0;
            string name = drop.m_itemData.m_shared.m_name;
            int put = 0;
            // 한 번에 응답을 기다릴 원격 상자 수를 제한한다
            int waited = 0;

            // Pass 0 uses only chests whose index already lists the item, pass 1 only the others,
            // so existing stacks fill first.
            for (int pass = 0; pass < 2 && amount > 0; pass++)
            {
                for (int i = 0; i < chests.Count; i++)
                {
                    if (amount <= 0) break;
                    var c = chests[i];
                    if (c == null) continue;
                    var inv = c.GetInventory();
                    if (inv == null) continue;
                    bool has = ChestIndex.Has(inv, name);
                    if ((pass == 0) != has) continue;
                    if (pass == 1 && has) continue;
                    // A chest with no room even for one item is skipped before any ownership work.
                    if (!inv.CanAddItem(prefab, 1)) continue;
                    var nv = NViewOf(c);
                    bool remote = nv != null && nv.IsValid() && !nv.IsOwner();
                    // Once two remote chests have failed, remote chests with no pending request
                    // are skipped, limiting new open requests per call.
                    if (remote && !IsPending(c) && waited >= 2) continue;
                    if (!TryUse(c))
                    {
                        // 원격 상자는 응답을 기다린다
                        if (remote)
                        {
                            waited++;
                            // waiting is set only if a request is really pending, since Request
                            // may decline within the resend interval.
                            if (IsPending(c)) waiting = true;
                        }
                        continue;
                    }
                    // Fills as much as fits; leftovers move on to the next chest or the next pass.
                    int n = AddTo(c.GetInventory(), prefab, amount, cheated);
                    put += n;
                    amount -= n;
                }
            }
            return put;
        }

        /// <summary>
        /// Adds in stacks of the item's max stack size and returns how many went in, never more
        /// than amount.
        /// </summary>
        private static int AddTo(Inventory inv, GameObject prefab, int amount, bool cheated)
        {
            if (inv == null || prefab == null) return 0;
            try
            {
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return 0;

            int stackSize = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int put = 0;
            while (put < amount)
            {
                // Example: amount 120 with stack size 50 adds 50, 50, then 20.
                int chunk = Math.Min(stackSize, amount - put);
                // Each chunk gets a fresh clone so stacks in the inventory do not share one item
                // object.
                var data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefab;
                data.m_worldLevel = (byte)Game.m_worldLevel;
                data.m_cheated = cheated;
                data.m_stack = chunk;

                // 들어가지 않으면 남은 양은 버리지 않고 멈춘다
                if (!inv.CanAddItem(data, chunk)) break;
                if (!inv.AddItem(data)) break;
                put += chunk;
            }
            return Mathf.Clamp(put, 0, amount);
            }
            catch (Exception ex) { Warn("상자에 넣기 실패: " + ex.Message); return 0; }
        }

        /// <summary>
        /// Spawns the whole amount as one world drop near pos.
        /// </summary>
        public static void Drop(GameObject prefab, Vector3 pos, int amount, bool cheated)
        {
            if (prefab == null || amount <= 0) return;
            // Random offset of up to 0.3 units.
            var go = UnityEngine.Object.Instantiate(prefab, pos + UnityEngine.Random.insideUnitSphere * 0.3f,
                                                    Quaternion.identity);
            var drop = go.GetComponent<ItemDrop>();
            // OnCreateNew carries the cheated flag onto the new drop.
            if (drop != null) { drop.SetStack(amount); ItemDrop.OnCreateNew(drop, cheated); }
        }

        // 주변 창고가 전부 불려와 있어야 양을 제대로 잰다.
        // 다 불려오지 않아도 일정 시간이 지나면 막지 않는다
        private static readonly HashSet<int> _gatePassed = new HashSet<int>();
        /// <summary>
        /// First time each station asked, used for the 30 second timeout.
        /// </summary>
        private static readonly Dictionary<int, float> _gateStart = new Dictionary<int, float>();
        private static readonly List<ZDO> _zdos = new List<ZDO>();
        /// <summary>
        /// Per-prefab result of the chest test in CouldUse, filled on first sight and never
        /// cleared.
        /// </summary>
        private static readonly Dictionary<int, bool> _chestPrefab = new Dictionary<int, bool>();
        /// <summary>
        /// The type is searched in the game assembly first, then by name across loaded assemblies;
        /// if neither finds it, QueuedCheated reads the ZDO flag.
        /// </summary>
        private static readonly Type T_cheat = typeof(Player).Assembly.GetType("CheatUtils")
                                               ?? AccessTools.TypeByName("CheatUtils");
        private static readonly MethodInfo M_isCheated = T_cheat == null ? null
                            : AccessTools.Method(T_cheat, "IsCheated", new Type[] { typeof(ZDO) });

        /// <summary>
        /// Returns true once all nearby usable chests are loaded or 30 seconds have passed since
        /// the first call for this station, then stays true for that station.
        /// </summary>
        public static bool Gate(Component station, float range)
        {
            if (station == null) return true;
            int id = station.GetInstanceID();
            if (_gatePassed.Contains(id)) return true;
            float t;
            if (!_gateStart.TryGetValue(id, out t)) { t = Time.time; _gateStart[id] = t; }
            // 검사가 실패하면 통과시킨다
            bool go;
            // The 30 second response window doubles as the gate timeout.
            try { go = Time.time - t > LateResponse || NearbyLoaded(station.transform.position, range); }
            catch (Exception ex) { Warn("주변 상자 로딩 검사 실패: " + ex.Message); go = true; }
            if (go) { _gatePassed.Add(id); _gateStart.Remove(id); }
            return go;
        }

        private static bool NearbyLoaded(Vector3 pos, float range)
        {
            // Without the network managers there is nothing to wait for, so the gate opens.
            if (ZDOMan.instance == null || ZNetScene.instance == null || ZNet.instance == null) return true;
            _zdos.Clear();
            // Collects objects in the sectors around the zone of pos, with a sector radius of 1.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos),
                new SimulationDistance(1, 0, false), _zdos, null);
            float scan = range + 2f;   // 경계는 조금 더 넓게 본다
            for (int i = 0; i < _zdos.Count; i++)
            {
                var z = _zdos[i];
                if (z == null) continue;
                var zp = z.GetPosition();
                // Only usable chests within reach that this client simulates can hold the gate;
                // others are never expected to load.
                if (Vector3.Distance(pos, zp) > scan || !CouldUse(z) || !SpawnsHere(zp)) continue;
                var nv = ZNetScene.instance.FindInstance(z);   // 아직 씬에 없으면 기다린다
                if (nv == null) return false;
                var c = nv.GetComponentInChildren<Container>();
                // A chest whose contents are not read yet still blocks.
                if (c != null && LastRev(c) == uint.MaxValue) return false;
            }
            return true;
        }

        // 플레이어가 지은 개인 상자만 받는다. 수레와 배에 달린 상자는 뺀다
        private static bool CouldUse(ZDO z)
        {
            // Reads the prefab behind a network object and accepts only private, piece-based
            // chests off wagons and ships that record a creator.
            int prefab = z.GetPrefab();
            bool cached;
            if (!_chestPrefab.TryGetValue(prefab, out cached))
            {
                var pp = ZNetScene.instance.GetPrefab(prefab);
                var c = pp == null ? null : pp.GetComponentInChildren<Container>(true);
                cached = c != null && c.m_privacy == Container.PrivacySetting.Private
                         && pp.GetComponent<Piece>() != null
                         && pp.GetComponentInChildren<Vagon>(true) == null
                         && pp.GetComponentInChildren<Ship>(true) == null;
                _chestPrefab[prefab] = cached;
            }
            // A creator of 0 means no player built it.
            return cached && z.GetLong(ZDOVars.s_creator, 0L) != 0L;
        }

        // 기준 위치의 근거리 시뮬레이션 범위 안에 있는 자리인지
        private static bool SpawnsHere(Vector3 p)
        {
            // Checks that the zone of p lies within the near simulation distance of the reference
            // position.
            var sim = ZNet.instance.GetSyncedSimulationDistance();
            Vector2s rp = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), zc = ZoneSystem.GetZone(p);
            int near = sim.NearSimulationDistance;
            // Square test first: with near 2 and reference zone (10,5), zone (13,5) is out.
            if (Mathf.Abs(zc.x - rp.x) > near || Mathf.Abs(zc.y - rp.y) > near) return false;
            // Classic mode uses the square; otherwise the radius test decides.
            if (sim.IsClassic) return true;
            return ZoneSystem.instance != null && ZoneSystem.instance.ZonesWithinRadius(rp, zc, near, false);
        }

        // 치트로 만든 것으로 표시된 ZDO인지
        public static bool QueuedCheated(ZDO zdo)
        {
            // Reads the queued flag first, then the game's cheat check, or the stored cheated flag
            // when that method is absent; any exception counts as not cheated.
            if (zdo == null) return false;
            bool q = zdo.GetBool(ZDOVars.s_cheatedQueued, false);
            if (!q)
            {
                try { q = M_isCheated != null ? (bool)M_isCheated.Invoke(null, new object[] { zdo })
                                              : zdo.GetBool(ZDOVars.s_cheated, false); }
                catch { q = false; }
            }
            // When cheat checks are bypassed the answer is always false.
            return q && !PlayerProfile.s_bypassCheatChecks;
        }

        // 컴포넌트마다 interval초에 한 번만 true
        private static readonly Dictionary<int, float> _throttle = new Dictionary<int, float>();
        /// <summary>
        /// Per-instance throttle: returns true and sets the next allowed time, or false while that
        /// time is in the future.
        /// </summary>
        public static bool Every(Component c, float interval)
        {
            int id = c.GetInstanceID();
            float at;
            // Example: interval 2 and a call at 10 allows again from 12 on.
            if (_throttle.TryGetValue(id, out at) && Time.time < at) return false;
            _throttle[id] = Time.time + interval;
            return true;
        }
    }

    [HarmonyPatch(typeof(Turret), "UpdateTarget")]
    internal static class ProdPatch_Turret_UpdateTarget
    {
        private static void Prefix(Turret __instance)
        {
            try
            {
                // 2초에 한 번만 처리한다
                if (ProdChests.Every(__instance, 2f)) ProdTurret.Apply(__instance);
            }
            catch (Exception ex) { ProdSmelter.LogOnce("Turret.UpdateTarget", ex); }
        }
    }

    // 인벤토리가 바뀌면 상자 색인을 갱신한다
    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class Patch_ChestIndex_Changed
    {
        /// <summary>
        /// Keeps ChestIndex current so Has and Count reflect the latest contents.
        /// </summary>
        private static void Postfix(Inventory __instance) { ChestIndex.Touch(__instance); }
    }

}
