/*
 * Works out which areas a base covers from crafting stations placed by players, plus extra
 * positions supplied by Meldador.Combat.BaseNoSpawn, and answers which stations chain to a point
 * and which containers lie inside them. RefreshBenches rebuilds parallel position and radius lists
 * at most once a second, and bumps a version counter only when a hash of positions and radii
 * changes, which clears the cluster and chest caches. Cluster runs a breadth-first search over an
 * XZ grid, then swaps its result for one canonical list per bench set, so that list reference can
 * key the bounding info and chest caches. Inside tests a point against a cluster's circles.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    // 한 기지의 베이스 범위 — 플레이어가 설치한 제작대 반경들의 합집합.
    // 클러스터 = 반경이 서로 닿으며 이어지는 벤치들의 연결 묶음(체인).
    public static class BaseArea
    {
        /// <summary>
        /// Reflection handle on the game's static station list; when it or its value is null,
        /// RefreshBenches uses an empty list and finds no stations.
        /// </summary>
        static readonly System.Reflection.FieldInfo F_allStations =
            AccessTools.Field(typeof(CraftingStation), "m_allStations");
        /// <summary>
        /// _benches and _benchR are parallel: index i holds a position and its radius, and the grid
        /// and search store indices into both.
        /// </summary>
        static readonly List<Vector3> _benches = new List<Vector3>();
        static readonly List<float> _benchR = new List<float>();
        /// <summary>
        /// Keyed by Cell of a position, so two benches in the same rounded unit share one slot and
        /// the later write wins; rebuilt on every refresh.
        /// </summary>
        static readonly Dictionary<long, float> _radiusAt = new Dictionary<long, float>();
        /// <summary>
        /// Largest radius from the last refresh, never below StationRange there; it sets the grid
        /// cell size.
        /// </summary>
        static float _maxR = 20f;
        /// <summary>
        /// -999 makes the first call refresh whatever Time.time is.
        /// </summary>
        static float _benchTime = -999f;
        // 플레이어가 설치한 제작대인지 인스턴스별로 캐시한다.
        static readonly Dictionary<int, bool> _isBench = new Dictionary<int, bool>();
        /// <summary>
        /// Starting at long.MinValue makes even an empty first refresh (hash 0) bump _ver.
        /// </summary>
        static long _benchHash = long.MinValue;

        /// <summary>
        /// Bumped each time the bench hash changes; the grid and Info entries compare against it to
        /// tell if they are stale.
        /// </summary>
        static int _ver;
        static int _gridVer = -1;
        static float _gridCell;

        /// <summary>
        /// Reads the radius stored at the point's rounded cell by the last refresh, without
        /// refreshing; a point matching no bench cell gets plain StationRange.
        /// </summary>
        public static float RadiusOf(Vector3 bench)
        {
            float r;
            return _radiusAt.TryGetValue(Cell(bench), out r) ? r : PlayerModule.StationRange;
        }

        static readonly List<CraftingStation> _emptyStations = new List<CraftingStation>(0);
        // 다른 모듈이 알려 주는 기지 위치와 그 추가 반경
        static readonly List<Vector3> _known = new List<Vector3>();
        static readonly List<float> _knownExtras = new List<float>();

        static void RefreshBenches()
        {
            // Example: with _benchTime 10.0 a call at 10.6 returns early, while calls at 11.0 or
            // at 3.0 rebuild.
            if (Time.time - _benchTime < 1.0f && Time.time >= _benchTime) return; // 1초 간격(시계 역행 대비)

            _benchTime = Time.time;
            _benches.Clear(); _benchR.Clear(); _radiusAt.Clear();
            float baseR = _maxR = PlayerModule.StationRange;

            List<CraftingStation> list =
                F_allStations != null ? F_allStations.GetValue(null) as List<CraftingStation> : null;
            if (list == null) list = _emptyStations;

            if (_isBench.Count > 4096) _isBench.Clear();  // 장기 세션 메모리 방지
            foreach (CraftingStation st in list)
            {
                if (st == null) continue;

                int id = st.GetInstanceID();
                bool owned;
                // Ownership is computed once per instance ID and kept until the cache is cleared;
                // a station without a Piece is remembered as not owned.
                if (!_isBench.TryGetValue(id, out owned))
                {
                    var piece = st.GetComponent<Piece>();
                    owned = piece != null && piece.IsPlacedByPlayer();
                    _isBench[id] = owned;
                }
                if (!owned) continue;                          // 플레이어가 설치한 벤치만 베이스로 본다
                Vector3 p = st.transform.position;
                // Example: StationRange 20 and a station whose GetStationBuildRange is 30 over an
                // m_rangeBuild of 20 gives r = 30; a smaller build range adds 0, and a throw
                // leaves r at 20.
                float r = baseR;
                // 업그레이드로 늘어난 건설 범위만큼 반경을 넓힌다
                try { r += Mathf.Max(0f, st.GetStationBuildRange() - st.m_rangeBuild); }
                catch { }
                _benches.Add(p); _benchR.Add(r);
                _radiusAt[Cell(p)] = r;
                if (r > _maxR) _maxR = r;
            }

            // 알려진 기지 위치도 벤치로 합친다.
            _known.Clear(); _knownExtras.Clear();
            // A throw is swallowed; entries appended before it are still merged.
            try { Meldador.Combat.BaseNoSpawn.AppendKnown(_known, _knownExtras); }
            catch { }
            if (_known.Count > 0) MergeKnown(baseR);
            // 해시는 벤치 위치·반경이 바뀔 때만 달라진다.
            long h = _benches.Count;
            // The hash starts at the bench count and folds in each bench's cell hash XORed with
            // its radius in tenths shifted left 20 bits, so per-second rebuilds of an unchanged
            // set keep the same value.
            for (int i = 0; i < _benches.Count; i++)
            {
                Vector3 p = _benches[i];
                h = h * 1000003L + (Cell(p) ^ ((long)Mathf.RoundToInt(_benchR[i] * 10f) << 20));
            }
            // _info is not cleared here; its entries carry Ver and are recomputed when stale.
            if (h != _benchHash)
            {
                _benchHash = h;
                _ver++;
                _cache.Clear();   // 이전 벤치 기준으로 만든 클러스터 폐기
                _chests.Clear();  // 기지가 바뀌면 범위 내 상자도 바뀐다
            }
        }

        // 알려진 기지 위치를 벤치 목록에 더한다(이미 있는 셀은 건너뜀).
        static void MergeKnown(float baseR)
        {
            // A known position is skipped when its rounded cell already holds a bench or an
            // earlier known entry. Its extra radius is _knownExtras at the same index, or 0 if that
            // list is shorter.
            _seen.Clear();
            // Seeding with station cells lets a placed station keep its own radius over a known
            // position in the same cell.
            for (int i = 0; i < _benches.Count; i++) _seen.Add(Cell(_benches[i]));
            for (int i = 0; i < _known.Count; i++)
            {
                long c = Cell(_known[i]);
                if (!_seen.Add(c)) continue;
                float r = baseR + (i < _knownExtras.Count ? _knownExtras[i] : 0f);
                _benches.Add(_known[i]); _benchR.Add(r);
                _radiusAt[c] = r;
                if (r > _maxR) _maxR = r;
            }
        }

        /// <summary>
        /// Multiplication binds tighter than XOR, so each rounded coordinate is scaled by its own
        /// constant before the three are XORed; distinct cells can still collide.
        /// </summary>
        static long Cell(Vector3 v)
        {
            return Mathf.RoundToInt(v.x) * 73856093L ^ Mathf.RoundToInt(v.y) * 19349663L ^ Mathf.RoundToInt(v.z) * 83492791L;
        }

        static readonly HashSet<long> _seen = new HashSet<long>();
        static readonly Dictionary<Key, List<Vector3>> _cache = new Dictionary<Key, List<Vector3>>();

        /// <summary>
        /// Query position rounded to whole units: queries in the same unit cell share one cached
        /// cluster.
        /// </summary>
        struct Key { public int X, Y, Z; }

        static readonly Queue<int> _queue = new Queue<int>();
        static readonly List<bool> _taken = new List<bool>();
        // 공간 해시 — 벤치 인덱스를 셀별로 두고 3×3 셀만 조회한다.
        static readonly Dictionary<long, List<int>> _grid = new Dictionary<long, List<int>>();
        static readonly List<List<int>> _gridPool = new List<List<int>>();

        // 같은 벤치 집합의 클러스터는 하나의 정규 리스트를 공유한다(리스트 참조가 캐시 키로 쓰인다).
        static readonly Dictionary<long, List<Vector3>> _canon = new Dictionary<long, List<Vector3>>();

        /// <summary>
        /// Returns the stations whose circles chain to pos, or an empty list when no circle covers
        /// pos. The list is shared with the cache and later callers, so it must not be modified.
        /// </summary>
        public static List<Vector3> Cluster(Vector3 pos)
        {
            RefreshBenches();
            var key = new Key { X = Mathf.RoundToInt(pos.x), Y = Mathf.RoundToInt(pos.y), Z = Mathf.RoundToInt(pos.z) };

            List<Vector3> cached;
            if (_cache.TryGetValue(key, out cached)) return cached;
            if (_cache.Count > 1024) _cache.Clear();

            BuildGrid(2f * _maxR); // 엣지 조건 거리(rp+rb ≤ 2*_maxR)를 셀 크기로 — 3×3 셀이면 전수

            var cluster = new List<Vector3>();
            _resultR.Clear();
            _taken.Clear();
            for (int i = 0; i < _benches.Count; i++) _taken.Add(false);

            _queue.Clear();
            // Radius 0 seeds benches whose own circle contains pos. Distances are 3D while the
            // grid is XZ only; since 3D distance is never shorter than horizontal distance, the
            // 3×3 lookup misses no match.
            Near(pos, 0f, -1);

            // Each dequeued bench joins the cluster and enqueues untaken benches within the sum of
            // both radii. Example: radii 20 and 30 link at 45 apart, not at 51.
            while (_queue.Count > 0)
            {
                int i = _queue.Dequeue();
                Vector3 b = _benches[i];
                cluster.Add(b);
                _resultR.Add(_benchR[i]);
                Near(b, _benchR[i], i);
            }
            // The signature is a sum over benches, so visit order does not matter; the count check
            // rejects a collision between sets of different size.
            long sig = Signature(cluster);
            List<Vector3> canon;
            if (_canon.TryGetValue(sig, out canon) && canon.Count == cluster.Count)
            {
                if (canon != cluster)
                {
                    // 방문 순서가 달라도 canon과 같은 순서의 반경 배열을 갖게 한다
                    _reorder.Clear();
                    for (int i = 0; i < cluster.Count; i++) _reorder.Add(_resultR[i]);
                    _resultR.Clear();
                    for (int i = 0; i < canon.Count; i++)
                    {
                        int j = cluster.IndexOf(canon[i]);
                        // A canonical position missing from the new search falls back to its
                        // current radius, or 20 when no bench sits exactly there.
                        _resultR.Add(j < 0 ? RadiusAt(canon[i]) : _reorder[j]);
                    }
                }
                cluster = canon;
            }
            else
            {
                // _info is keyed by canonical lists, so it is dropped with them.
                if (_canon.Count > 256) { _canon.Clear(); _info.Clear(); }
                _canon[sig] = cluster;
            }
            SetInfo(cluster);

            _cache[key] = cluster;
            return cluster;
        }

        /// <summary>
        /// x fills the high 32 bits; z is cast to uint so a negative z does not sign-extend over
        /// them. Example: x = 1, z = -1 gives 0x1_FFFFFFFF.
        /// </summary>
        static long GCell(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        static void BuildGrid(float cell)
        {
            if (_gridVer == _ver && Mathf.Approximately(_gridCell, cell)) return; // 벤치가 그대로면 재사용
            _gridVer = _ver;
            _gridCell = cell;
            foreach (var l in _grid.Values) { l.Clear(); _gridPool.Add(l); } // 리스트는 풀에 재활용(GC 압박 방지)
            _grid.Clear();
            for (int i = 0; i < _benches.Count; i++)
            {
                // Floor division gives negative coordinates their own cells: with cell 40, x = -5
                // lands in cell -1, not 0.
                long k = GCell(Mathf.FloorToInt(_benches[i].x / cell), Mathf.FloorToInt(_benches[i].z / cell));
                List<int> lst;
                if (!_grid.TryGetValue(k, out lst))
                {
                    if (_gridPool.Count > 0) { lst = _gridPool[_gridPool.Count - 1]; _gridPool.RemoveAt(_gridPool.Count - 1); }
                    else lst = new List<int>();
                    _grid[k] = lst;
                }
                lst.Add(i);
            }
        }

        static void Near(Vector3 p, float rp, int self)
        {
            int cx = Mathf.FloorToInt(p.x / _gridCell), cz = Mathf.FloorToInt(p.z / _gridCell);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    List<int> lst;
                    if (!_grid.TryGetValue(GCell(cx + dx, cz + dz), out lst)) continue;
                    for (int k = 0; k < lst.Count; k++)
                    {
                        int j = lst[k];
                        // Marking at enqueue time means each bench enters the queue at most once
                        // per search.
                        if (j == self || _taken[j]) continue;
                        float r = rp + _benchR[j];
                        if ((_benches[j] - p).sqrMagnitude <= r * r)
                        {
                            _taken[j] = true;
                            _queue.Enqueue(j);
                        }
                    }
                }
        }

        static long Signature(List<Vector3> benches)
        {
            // Positions are hashed at 0.1-unit resolution and summed.
            long s = benches.Count;
            for (int i = 0; i < benches.Count; i++)
            {
                Vector3 p = benches[i];
                long c = Mathf.RoundToInt(p.x * 10f) * 73856093L ^ Mathf.RoundToInt(p.y * 10f) * 19349663L ^ Mathf.RoundToInt(p.z * 10f) * 83492791L;
                s += (c * 31) + (c >> 7);
            }
            return s;
        }

        // 클러스터 범위 안의 상자 목록 — 2초간 캐시.

        static readonly Dictionary<List<Vector3>, KeyValuePair<float, List<Container>>> _chests =
            new Dictionary<List<Vector3>, KeyValuePair<float, List<Container>>>();
        static readonly List<Container> _none = new List<Container>();

        /// <summary>
        /// Entries are keyed by list reference, which matches across calls because Cluster returns
        /// canonical lists.
        /// </summary>
        public static List<Container> Chests(List<Vector3> area)
        {
            if (area == null || area.Count == 0) return _none;
            KeyValuePair<float, List<Container>> hit;
            // An entry stored at t = 100 expires at 102 and serves 99 to just under 102, so a
            // clock jumping back further misses it.
            if (_chests.TryGetValue(area, out hit) && Time.time < hit.Key && Time.time >= hit.Key - 3f)
                return hit.Value;
            if (_chests.Count > 64) _chests.Clear();

            var list = new List<Container>();
            var all = Meldador.Storage.ContainerRegistry.All();
            for (int i = 0; i < all.Count; i++)
            {
                Container c = all[i];
                if (c != null && Inside(c.transform.position, area)) list.Add(c);
            }
            _chests[area] = new KeyValuePair<float, List<Container>>(Time.time + 2f, list);
            return list;
        }

        public static void InvalidateChests() { _chests.Clear(); } // 상자 설치/파괴 즉시 반영

        /// <summary>
        /// Exact-match lookup in the current bench list; the fallback here is 20, not StationRange.
        /// </summary>
        static float RadiusAt(Vector3 b)
        {
            int i = _benches.IndexOf(b);
            return i >= 0 ? _benchR[i] : 20f;
        }

        // 클러스터별 반경 배열과 바운딩 박스
        sealed class Info
        {
            /// <summary>
            /// R is parallel to the cluster list; the box is the XZ extent of all circles.
            /// </summary>
            public float[] R;
            public float MinX, MaxX, MinZ, MaxZ, MaxR;
            public int Ver;
        }

        static readonly Dictionary<List<Vector3>, Info> _info = new Dictionary<List<Vector3>, Info>();
        static readonly List<float> _resultR = new List<float>();
        static readonly List<float> _reorder = new List<float>();

        static void SetInfo(List<Vector3> cluster)
        {
            Info info;
            if (_info.TryGetValue(cluster, out info) && info.Ver == _ver) return;   // 기지 해시 안 바뀜 — 바운딩 박스 유지
            if (info == null) { info = new Info(); _info[cluster] = info; }
            info.Ver = _ver;
            // Copies radii from _resultR, so this must run right after Cluster fills it for the
            // same list.
            info.R = _resultR.ToArray();
            info.MinX = info.MinZ = float.MaxValue;
            info.MaxX = info.MaxZ = float.MinValue;
            info.MaxR = 0f;
            for (int i = 0; i < cluster.Count; i++)
            {
                Vector3 b = cluster[i]; float r = info.R[i];
                if (b.x - r < info.MinX) info.MinX = b.x - r;
                if (b.x + r > info.MaxX) info.MaxX = b.x + r;
                if (b.z - r < info.MinZ) info.MinZ = b.z - r;
                if (b.z + r > info.MaxZ) info.MaxZ = b.z + r;
                if (r > info.MaxR) info.MaxR = r;
            }
        }

        /// <summary>
        /// margin grows every radius and the box alike. Example: a bench at the origin with radius
        /// 20 and margin 5 contains (24, 0, 0), since 576 ≤ 625.
        /// </summary>
        public static bool Inside(Vector3 p, List<Vector3> cluster, float margin = 0f)
        {
            if (cluster == null || cluster.Count == 0) return false;
            Info info;
            // The length check rejects an Info whose radius array no longer matches the list.
            if (_info.TryGetValue(cluster, out info) && info.Ver == _ver && info.R.Length == cluster.Count)
            {
                if (p.x < info.MinX - margin || p.x > info.MaxX + margin ||
                    p.z < info.MinZ - margin || p.z > info.MaxZ + margin)
                    return false;
                for (int i = 0; i < cluster.Count; i++)
                {
                    float m = info.R[i] + margin;
                    if ((cluster[i] - p).sqrMagnitude <= m * m) return true;
                }
                return false;
            }
            // Without current Info, radii come from RadiusOf's cell lookup.
            for (int i = 0; i < cluster.Count; i++)
            {
                float m = RadiusOf(cluster[i]) + margin;
                if ((cluster[i] - p).sqrMagnitude <= m * m) return true;
            }
            return false;
        }
    }
}
