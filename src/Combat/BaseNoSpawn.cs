using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;

namespace Meldador.Combat {
    // ---- 제작대 범위 안에는 몹이 스폰되지 않게 --------------------------
    // 플레이어가 지은 제작대 주변은 막고(SpawnOn), 켜 두면 기지 안에 있는
    // 플레이어 주변 80m 에서도 막는다(GuardPlayers).
    internal static class BaseNoSpawn {
        const float GuardRadius = 80f;            // 플레이어 주변 검사 반경

        // 제작대 주변 스폰 금지 기본 반경
        public static float RadiusValue => Meldador.Convenience.PlayerModule.StationRange;

        public static ConfigEntry<bool> SpawnOn;
        public static ConfigEntry<bool> GuardPlayers;

        const string RpcName = "LanremexChaWon.BaseNoSpawn.Positions";
        static ZRoutedRpc _registeredOn;

        /// <summary>
        /// _local/_localX and _fromServer/_fromServerX are parallel lists. Every add and clear must
        /// touch both, because Blocked and GridAdd index them together.
        /// </summary>
        static readonly List<Vector3> _local = new List<Vector3>();       // 이 컴퓨터가 아는 것
        static readonly List<Vector3> _fromServer = new List<Vector3>();  // 서버가 보내 준 것
        // 제작대별 추가 방어거리(건축 범위가 늘어난 만큼). 위치 목록과 같은 순서.
        static readonly List<float> _localX = new List<float>();
        static readonly List<float> _fromServerX = new List<float>();
        const string KExtra = "LanremexChaWon.StationRangeExtra";
        /// <summary>
        /// The same hashed key is written in Scan for loaded stations and read back by both server
        /// ZDO scans.
        /// </summary>
        static readonly int HExtra = KExtra.GetStableHashCode();
        /// <summary>
        /// This is the fallback until EnsureNames finds station pieces. It is also kept if
        /// EnsureNames finds none.
        /// </summary>
        static string[] _names = { "piece_workbench" };
        static readonly List<ZDO> _tmp = new List<ZDO>();
        static int _sentHash = int.MinValue;
        static int _sentPeers;
        static float _nextScan;
        static float _nextBroadcast;
        static float _forceBroadcast;
        /// <summary>
        /// Bumped on every change to the position lists. EnsureGrid rebuilds whenever this differs
        /// from _gridVer.
        /// </summary>
        static int _ver;
        // 서버는 로드된 제작대만으로는 부족하므로 ZDOMan 의 섹터 버킷과 외부 사전에서
        // 기지 ZDO 를 직접 모은다(프레임마다 조금씩 나눠서).
        static readonly System.Reflection.FieldInfo F_bySector = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
        /// <summary>
        /// May be null. Then ZDOs outside the sector grid are not scanned.
        /// </summary>
        static readonly System.Reflection.FieldInfo F_byOutside = typeof(ZDOMan).GetField("m_objectsByOutsideSector", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        static readonly Dictionary<int, string> _hashes = new Dictionary<int, string>();
        static string[] _hashesFor;
        static readonly List<KeyValuePair<Vector3, string>> _zdoPending = new List<KeyValuePair<Vector3, string>>();  // 모으는 중인 스캔 — 쓰는 동안 보이는 목록을 바꾸지 않는다
        static readonly List<KeyValuePair<Vector3, string>> _zdoDone = new List<KeyValuePair<Vector3, string>>();     // 완성된 ZDO 스캔(다음 스캔까지 그대로 쓴다)
        static readonly List<float> _zdoPendingX = new List<float>();
        static readonly List<float> _zdoDoneX = new List<float>();
        static int _sectorCursor = -1;                                 // m_objectsBySector 번호를 프레임마다 나눠서 본다.
        /// <summary>
        /// Keys compare exact coordinates, so a station seen both loaded and in the ZDO scan is
        /// added once only when its positions match exactly.
        /// </summary>
        static readonly Dictionary<Vector3, string> _names2 = new Dictionary<Vector3, string>();       // 적용된 위치 → 프리팹 이름(같은 위치 중복 방지)
        static void EnsureNames() {     // 제작대이면서 피스인 프리팹 이름만 모은다
            var s = ZNetScene.instance;
            // Names are rebuilt only when a new ZNetScene appears.
            if (s == null || s == _namesFor) return;
            _namesFor = s;
            var l = new List<string>();
            try {
                foreach (var pfab in s.m_prefabs) {
                    if (pfab && pfab.GetComponent<CraftingStation>() != null && pfab.GetComponent<Piece>() != null)
                        l.Add(((UnityEngine.Object)pfab).name);
                }
            } catch { }
            if (l.Count > 0) _names = l.ToArray();      // 없으면 이전 이름들을 그대로 쓴다
        }
        static ZNetScene _namesFor;

        public static void Init(ConfigFile config, ServerSync sync) {
            const string sec = "04-08 전투 · 스폰";
            SpawnOn = config.Bind(sec, "사용", true, "끄면 이 구역 전부 바닐라입니다(스폰 방지·스폰율 증가 모두 끔).");
            GuardPlayers = config.Bind(sec, "스폰 방지 - 플레이어 주변도 막기", true, "스폰 방지: 플레이어가 지은 제작대 주변(작업대 범위)에서는 항상 몬스터가 생기지 않습니다(습격·동물·스포너·둥지는 바닐라). 이 값이 true면 기지 안 플레이어 주변 80 m 에서도 막음.");
            sync.AddWorld(SpawnOn, GuardPlayers);
        }

        static long Cell(int x, int z) => ((long)x << 32) ^ (uint)z;
        public static void Update() {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) {                       // 로그아웃·씬 초기화
                // Clearing bumps _ver so the grid is rebuilt with no positions.
                if (_local.Count > 0 || _fromServer.Count > 0) { _local.Clear(); _fromServer.Clear(); _localX.Clear(); _fromServerX.Clear(); _ver++; }
                return;
            }
            if (_registeredOn != rpc) {              // 새 세션 — 이전 세션 좌표는 버린다
                _registeredOn = rpc;
                _fromServer.Clear(); _fromServerX.Clear(); _ver++;
                // Registration happens once per ZRoutedRpc instance.
                try { rpc.Register(RpcName, new Action<long, ZPackage>(OnPositions)); } catch { }
            }
            EnsureNames();
            ZdoScanStep();                            // 서버 ZDO 기지스캔을 프레임마다 일부씩 갱신

            if (Time.time >= _nextScan) {                              // 제작대 목록은 자주 바뀌지 않는다
                bool server = ZNet.instance != null && ZNet.instance.IsServer();
                // The server rescans less often because each rescan also restarts the
                // sector-by-sector ZDO scan.
                _nextScan = Time.time + (server ? 30f : 10f);
                Scan(server);
            }
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Time.time < _nextBroadcast) return;
            _nextBroadcast = Time.time + 30f;
            // 피어 목록 해시 — 새로 들어온 사람이 있으면 다시 보낸다.
            int peers = 17;
            try {
                // The hash changes when a peer joins or leaves, which forces a resend so newcomers
                // get the list.
                foreach (var p in ZNet.instance.GetPeers()) peers = peers * 31 + p.m_uid.GetHashCode();
            } catch { }
            int hash = _local.Count;            // 내용이나 피어가 바뀔 때만 보낸다
            for (int i = 0; i < _local.Count; i++) hash = (hash * 31 + _local[i].GetHashCode()) * 31 + _localX[i].GetHashCode();
            // The check runs at most every 30 s. Even with no change, a resend is forced every 300
            // s.
            bool changed = hash != _sentHash || peers != _sentPeers || Time.time >= _forceBroadcast;
            _sentPeers = peers;
            if (!changed) return;
            _sentHash = hash;
            _forceBroadcast = Time.time + 300f;      // 바뀌지 않아도 가끔은 보낸다
            try {
                // 0L sends to every peer.
                var pkg = new ZPackage();
                // A count can never be -1, so the receiver takes -1 as the marker for the format
                // that includes extras.
                pkg.Write(-1);                       // 마커 — 추가 방어거리가 붙은 형식
                pkg.Write(_local.Count);
                for (int i = 0; i < _local.Count; i++) { pkg.Write(_local[i]); pkg.Write(_localX[i]); }
                    // 마커 -1 + 개수 + (위치 + 추가 방어거리) — 구버전 형식(마커 없이 위치만)도 받는다(OnPositions).
                rpc.InvokeRoutedRPC(0L, RpcName, new object[] { pkg });
            } catch { }
        }

        static void Scan(bool server) {
            // Also clears _names2, so duplicate detection starts fresh with each scan.
            _local.Clear(); _localX.Clear(); _names2.Clear(); _ver++;
            try {
                foreach (var u in CraftingStation.Instances) {      // 로드된 제작대
                    var station = u as CraftingStation;
                    if (station == null) continue;
                    string pfab = Utils.GetPrefabName(station.gameObject);
                    if (!IsTarget(pfab)) continue;
                    var piece = station.GetComponent<Piece>();
                    if (piece == null || !piece.IsPlacedByPlayer()) continue;
                    // 건축 범위가 늘어난 만큼을 추가 방어거리로 쓰고, 소유자면 피스 ZDO에도 적어 둔다.
                    float ext = 0f;
                    // Extra is the effective build range minus the base range, never negative.
                    // With a base of 20 and an effective 30, the extra is 10.
                    try { ext = Mathf.Max(0f, station.GetStationBuildRange() - station.m_rangeBuild); } catch { }
                    try {
                        var v = station.GetComponent<ZNetView>();
                        var z = v != null && v.IsValid() ? v.GetZDO() : null;
                        // The 0.01 tolerance avoids rewriting the ZDO over float noise.
                        if (z != null && v.IsOwner() && Mathf.Abs(z.GetFloat(HExtra, 0f) - ext) > 0.01f)
                            z.Set(HExtra, ext);     // 값이 달라졌을 때만 쓴다
                    } catch { }
                    AddLocal(station.transform.position, pfab, ext);
                }
                if (server) {
                    // ZDO 기지스캔: 프레임마다 몇 섹터씩 모은다(그동안은 마지막으로 완성된 결과를 쓴다).
                    if (ZDOMan.instance != null && StartZdoScan()) {
                        // Until the current pass completes, the previous completed pass is used.
                        for (int k = 0; k < _zdoDone.Count; k++)
                            AddLocal(_zdoDone[k].Key, _zdoDone[k].Value, k < _zdoDoneX.Count ? _zdoDoneX[k] : 0f);
                    } else if (ZDOMan.instance != null) {    // 예전 방식(자료 구조가 바뀐 버전을 위한 대비)
                        foreach (var pfab in _names) {
                            _tmp.Clear();
                            int or = 0;
                            // The iterative call returns true when finished. It is capped at 1000
                            // calls, and if unfinished, _tmp holds whatever was gathered.
                            for (int g = 0; g < 1000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(pfab, _tmp, ref or); g++) { }
                            // Only ZDOs with a non-zero creator, meaning player-built, are
                            // counted.
                            foreach (var z in _tmp)
                                if (z != null && z.GetLong(ZDOVars.s_creator, 0) != 0)   // 플레이어가 지은 것만
                                    AddLocal(z.GetPosition(), pfab, z.GetFloat(HExtra, 0f));
                        }
                    }
                }
            } catch (Exception e) { Plugin.Log.LogWarning($"기지 스폰 금지: 제작대 찾기 실패 {e.Message}"); }
            _ver++;     // 저장된 좌표로 그린 그리드를 버린다
        }
        // ZDO 섹터 버킷 스캔을 시작(또는 이어서)할 준비를 한다
        static bool StartZdoScan() {
            var f = F_bySector;
            if (f == null) return false;
            var series = ZDOMan.instance;
            // Null if the field is missing or has another type. Scan then takes the per-prefab
            // path.
            var buckets = series == null ? null : f.GetValue(series) as List<ZDO>[];
            if (buckets == null) return false;
            // This is a reference comparison. EnsureNames always assigns a new array.
            if (_hashesFor != _names) {                     // 새 이름 목록
                _hashes.Clear();
                foreach (var p in _names) {
                    int h = p.GetStableHashCode();
                    // When two names share a hash, the first one wins.
                    if (!_hashes.ContainsKey(h)) _hashes[h] = p;
                }
                _hashesFor = _names;
                _sectorCursor = -1;                          // 스캔 도중에 이름이 바뀌면 다시 처음부터
            }
            if (series != _scanMan) {
                _scanMan = series;
                _zdoDone.Clear();            // 새 세계 — 이전 세계의 결과는 버린다
                _sectorCursor = -1;
            }
            if (_sectorCursor < 0) {                       // 스캔을 새로 시작한다
                // 스캔을 새로 시작할 때만 버킷 배열 참조를 잡는다. 진행 중이면 그대로·예외 시 재스캔.
                _sectors = buckets;
                _sectorCursor = 0;                             // 채울 때까지 지금까지의 결과를 그대로 쓴다
                _zdoPending.Clear(); _zdoPendingX.Clear();                    // 진행 중인 이전 스캔은 버린다
            }
            return true;
        }
        static List<ZDO>[] _sectors;
        static ZDOMan _scanMan;
        /// <summary>
        /// For example, 10,000 sectors are covered in 5 frames.
        /// </summary>
        const int SectorsPerFrame = 2048;                 // 프레임당 보는 섹터 수
        static void Take(ZDO z) {
            string nm;
            // Matching is by prefab hash, and only ZDOs with a non-zero creator are taken.
            if (z != null && _hashes.TryGetValue(z.GetPrefab(), out nm) && z.GetLong(ZDOVars.s_creator, 0) != 0) {
                _zdoPending.Add(new KeyValuePair<Vector3, string>(z.GetPosition(), nm));
                _zdoPendingX.Add(z.GetFloat(HExtra, 0f));          // 추가 방어거리도 같이 기억
            }
        }
        static void ZdoScanStep() {
            if (_sectorCursor < 0) return;
            try {
                // If the world changed mid-pass, the partial pass is abandoned and the next Scan
                // starts over.
                if (_sectors == null || ZDOMan.instance == null || ZDOMan.instance != _scanMan) { _sectorCursor = -1; return; }
                // With no names, the pass completes at once and the result is empty.
                if (_hashes.Count > 0) {
                    int end = Math.Min(_sectors.Length, _sectorCursor + SectorsPerFrame);
                    for (int i = _sectorCursor; i < end; i++) {
                        var list = _sectors[i];
                        if (list == null) continue;
                        for (int j = 0; j < list.Count; j++) Take(list[j]);
                    }
                    _sectorCursor = end;
                    // The outside-sector dictionary is read once, in the frame that finishes the
                    // sectors.
                    if (_sectorCursor < _sectors.Length) return;
                    // 섹터 격자 밖의 ZDO도 훑는다.
                    var outside = F_byOutside == null ? null : F_byOutside.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
                    if (outside != null)
                        foreach (object o in outside.Values) {
                            var lst = o as List<ZDO>;
                            if (lst != null) for (int j = 0; j < lst.Count; j++) Take(lst[j]);
                        }
                }
                _sectorCursor = -1;
                _zdoDone.Clear(); _zdoDoneX.Clear();
                _zdoDone.AddRange(_zdoPending);                   // 다 모였을 때만 결과에 반영한다
                _zdoDoneX.AddRange(_zdoPendingX);
                _zdoPending.Clear(); _zdoPendingX.Clear();
                // Results go into _local right away. AddLocal skips positions that Scan already
                // added.
                for (int k = 0; k < _zdoDone.Count; k++)               // 완성된 스캔 결과를 목록에 넣는다
                    AddLocal(_zdoDone[k].Key, _zdoDone[k].Value, _zdoDoneX[k]);
                _ver++;
            } catch (Exception e) {
                _sectorCursor = -1;
                Plugin.Log.LogWarning($"기지 스폰 금지: 제작대 찾기 실패 {e.Message}");
            }
        }

        static void AddLocal(Vector3 v, string prefab, float extra) {   // 같은 위치가 두 번 들어가지 않게
            // For a repeated position, the first prefab and extra are kept.
            if (!_names2.ContainsKey(v)) { _local.Add(v); _localX.Add(extra); _names2[v] = prefab; }
        }

        /// <summary>
        /// Positions and extras are appended at matching indexes.
        /// </summary>
        public static void AppendKnown(List<Vector3> into, List<float> extras) {
            for (int w = 0; w < _local.Count; w++) { into.Add(_local[w]); extras.Add(_localX[w]); }
            for (int w = 0; w < _fromServer.Count; w++) { into.Add(_fromServer[w]); extras.Add(_fromServerX[w]); }
        }

        static bool IsTarget(string prefab) {
            for (int i = 0; i < _names.Length; i++) if (string.Equals(_names[i], prefab, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        static void OnPositions(long sender, ZPackage p) {
            try {
                // The server already holds these positions in _local.
                if (ZNet.instance != null && ZNet.instance.IsServer()) return;     // 자기 것은 이미 있다
                if (!ServerSync.FromServer(sender)) return;              // 다른 사람이 보낸 값은 믿지 않는다
                // Clearing happens before reading, so a malformed package leaves only the entries
                // read before the error.
                _fromServer.Clear(); _fromServerX.Clear(); _ver++;
                int n = p.ReadInt();
                // 마커(-1)이 오면 추가 방어거리; 없으면 이전 형식(위치만).
                bool extended = n == -1;
                if (extended) n = p.ReadInt();
                // Reading stops at 100,000 entries whatever the sent count.
                for (int i = 0; i < n && i < 100000; i++) { _fromServer.Add(p.ReadVector3()); _fromServerX.Add(extended ? p.ReadSingle() : 0f); }
            } catch { }
            _ver++;     // 저장된 좌표로 그린 그리드를 버린다
        }

        // ---- 실제 검사 — 몹 스폰 가능 판정 --------------------------------
        public static bool IsMonster(GameObject prefab) {
            // A null prefab is treated as a monster, so its spawn can be blocked.
            if (prefab == null) return true;
            var ch = prefab.GetComponent<Character>();
            // Only the AnimalsVeg faction is exempt. Prefabs without a Character count as
            // monsters.
            return ch == null || ch.m_faction != Character.Faction.AnimalsVeg;   // 초식 동물은 막지 않음
        }
        public static bool SpawnBlocked(Vector3 pos) {
            if (SpawnOn != null && !SpawnOn.Value) return false;      // 구역 끄면 스폰 방지도 끄기
            if (Blocked(pos)) return true;
            if (!GuardPlayers.Value) return false;
            var all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++) {
                var p = all[i];
                if (p == null || p.IsDead()) continue;
                Vector3 pp = p.transform.position;
                // 80 m is compared squared, as 6400. A spawn within 80 m of a living player who
                // stands inside a station zone is blocked, even outside that zone.
                if (Flat(pp, pos) <= 80f * 80f && Blocked(pp)) return true;
            }
            return false;
        }

        public static bool Blocked(Vector3 pos) {
            // Below radius 1 the grid cell could be zero and the division by it would break. Below
            // 16 stations a linear pass is used.
            float baseR = RadiusValue;
            // 보통(제작대가 적을 때)은 직접 검사가 더 싸다.
            if (baseR < 1f || _local.Count + _fromServer.Count < 16) {
                for (int i = 0; i < _local.Count; i++) { float r = baseR + _localX[i]; if (Flat(_local[i], pos) <= r * r) return true; }
                for (int i = 0; i < _fromServer.Count; i++) { float r = baseR + _fromServerX[i]; if (Flat(_fromServer[i], pos) <= r * r) return true; }
                return false;
            }
            EnsureGrid(baseR);
            float cell = _gridCell;
            int ix = Mathf.FloorToInt(pos.x / cell), iz = Mathf.FloorToInt(pos.z / cell);
            // Each cell is at least as wide as any station's reach, so the 3×3 neighborhood always
            // contains every station in range.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++) {
                    if (!_grid.TryGetValue(Cell(ix + dx, iz + dz), out var list)) continue;
                    for (int i = 0; i < list.Count; i++) {
                        var o = list[i];                                       // xyz = 제작대 위치, w = 추가 방어거리
                        float r = baseR + o.w;
                        float ex = o.x - pos.x, ez = o.z - pos.z;
                        if (ex * ex + ez * ez <= r * r) return true;
                    }
                }
            return false;
        }

        // 그리드는 목록이나 반경이 바뀔 때만 고쳐 짠다.
        // 셀 크기는 최대 거리(baseR+_maxX).
        // Vector4: xyz = 제작대 위치, w = 그 제작대의 추가 방어거리
        static int _gridVer = -1;
        static float _maxX;
        static readonly Dictionary<long, List<Vector4>> _grid = new Dictionary<long, List<Vector4>>();
        static readonly List<List<Vector4>> _gridPool = new List<List<Vector4>>();    // 셀 목록은 지우고 풀에서 돌려 쓴다
        static float _gridCell, _gridBase;
        static void EnsureGrid(float baseR) {
            // The grid is rebuilt only when the lists (_ver) or the base radius change.
            if (_gridVer == _ver && _gridBase == baseR) return;
            _gridVer = _ver;
            _gridBase = baseR;
            _maxX = 0f;
            for (int i = 0; i < _localX.Count; i++) if (_localX[i] > _maxX) _maxX = _localX[i];
            for (int i = 0; i < _fromServerX.Count; i++) if (_fromServerX[i] > _maxX) _maxX = _fromServerX[i];
            _gridCell = baseR + _maxX;                              // 셀은 (baseR + 최대 추가거리)
            // Cell lists are returned to the pool rather than reallocated.
            foreach (var l in _grid.Values) { l.Clear(); _gridPool.Add(l); }
            _grid.Clear();
            GridAdd(_local, _localX); GridAdd(_fromServer, _fromServerX);
        }
        static void GridAdd(List<Vector3> src, List<float> xs) {    // 셀 기준 = 검사 범위(baseR + maxX)라 원이 넘지 않는다
            float cell = _gridCell;
            for (int i = 0; i < src.Count; i++) {
                var v = src[i];
                long k = Cell(Mathf.FloorToInt(v.x / cell), Mathf.FloorToInt(v.z / cell));
                if (!_grid.TryGetValue(k, out var list)) {
                    if (_gridPool.Count > 0) { list = _gridPool[_gridPool.Count - 1]; _gridPool.RemoveAt(_gridPool.Count - 1); }
                    else list = new List<Vector4>(4);
                    _grid[k] = list;
                }
                list.Add(new Vector4(v.x, v.y, v.z, i < xs.Count ? xs[i] : 0f));
            }
        }
        /// <summary>
        /// Returns the squared horizontal distance. Height is ignored.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }
    }
}
