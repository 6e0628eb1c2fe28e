/*
 * Keeps boss powers from the sacrifice stones active in one of two config-chosen modes. In
 * unlimited mode, while the key has switched it on, the selected power or every hung power is held
 * at ttl 0 with no cooldown. In rest mode the power can be used freely while resting, and
 * afterwards the cooldown is pushed to Blocked. Update runs every frame, retries queued time
 * messages, and once a second calls Tick, which syncs the hung-head list from registered stands
 * into per-world character storage and adds or removes effects to match. Three hash sets record
 * who owns each effect, and each set is undone differently. Active and the received set survive
 * reloads through SaveState and RestoreState.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat
{
    /// <summary>보스의 힘 상시 적용. 희생의 돌에 걸린 보스 머리의 힘을, 켜진 동안
    /// 시간 제한 없이(ttl 0) 상시 걸어 둔다.</summary>
    internal static class BP
    {
        // 이 구역이 만들어진 것인지. false면 바닐라 그대로
        public static ConfigEntry<bool> PowerOn;

        // 보스의 힘 키(F)로 고른 힘을 켜고 끄는 스위치
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Read only in Tick while Unlimited and Active: true wants every hung power, false wants
        /// only the player's selected one.
        /// </summary>
        public static ConfigEntry<bool> AllHung;
        /// <summary>
        /// Feeds RestMode only, and only while Enabled is false.
        /// </summary>
        public static ConfigEntry<bool> RestBound;
        public static ConfigEntry<float> AdrenalineMult;

        /// <summary>
        /// A null PowerOn counts as switched on, so only Enabled decides before the section entry
        /// is bound.
        /// </summary>
        public static bool Unlimited { get { return Enabled.Value && (PowerOn == null || PowerOn.Value); } }

        // 실제로 적용될 모드. 휴식 필요는 무제한이 꺼졌을 때만 의미 있음
        public static bool RestMode
        {
            // With PowerOn on, Enabled off and RestBound on this is true; turning Enabled on makes
            // it false whatever RestBound says.
            get { return (PowerOn == null || PowerOn.Value) && !Enabled.Value && RestBound != null && RestBound.Value; }
        }

        private static BepInEx.Logging.ManualLogSource Log { get { return Plugin.Log; } }

        /// <summary>
        /// Tick walks this set each second and drops entries whose Unity object has been destroyed.
        /// </summary>
        internal static readonly HashSet<ItemStand> Stands = new HashSet<ItemStand>();
        /// <summary>
        /// Reflection handle on the player's selected power; every reader checks it for null before
        /// use.
        /// </summary>
        internal static readonly FieldInfo F_guardianSE = AccessTools.Field(typeof(Player), "m_guardianSE");
        /// <summary>
        /// Effects this code added itself; Tick and TurnOff remove them outright once they are no
        /// longer wanted.
        /// </summary>
        private static readonly HashSet<int> _applied = new HashSet<int>();   // 우리가 건 것
        /// <summary>
        /// Effects already present when first wanted; they are never removed, only given back the
        /// template ttl from ObjectDB.
        /// </summary>
        private static readonly HashSet<int> _adopted = new HashSet<int>();   // 남이 건 것을 이어받은 것
        /// <summary>
        /// Effects received through OnGift or restored from save; SaveState persists them and
        /// PruneGifted drops expired ones.
        /// </summary>
        private static readonly HashSet<int> _gifted = new HashSet<int>();    // 남에게서 받은 것
        private static readonly FieldInfo F_standView = AccessTools.Field(typeof(ItemStand), "m_nview");
        /// <summary>
        /// Reused by every Tick to build the wanted hashes without allocating.
        /// </summary>
        private static readonly HashSet<int> _want = new HashSet<int>();
        private static readonly FieldInfo F_charView = AccessTools.Field(typeof(Character), "m_nview");
        /// <summary>
        /// Scratch list shared by ShareTime and GiftNearby, cleared before and after each use.
        /// </summary>
        private static readonly List<Player> _near = new List<Player>();
        /// <summary>
        /// Time messages that arrived before their effect existed, retried each frame by
        /// TickPending.
        /// </summary>
        private static readonly List<Pending> _pending = new List<Pending>();
        private static readonly List<int> _gone = new List<int>();

        /// <summary>
        /// Until is an absolute Time.time deadline set five seconds after queueing.
        /// </summary>
        private struct Pending
        {
            public int Hash;
            public float Ttl;
            public float Until;
        }

        // 이 모드의 상태효과임을 알고 있는 해시. IsPowerSE는 보스 보상 UI가 모든 버프를 훑으며 부른다
        private static readonly Dictionary<int, bool> _isPower = new Dictionary<int, bool>();

        /// <summary>
        /// True only when IsPowerSE has already classified this hash as not a power; an unseen hash
        /// returns false.
        /// </summary>
        internal static bool KnownNotPower(int hash)
        {
            bool v;
            return _isPower.TryGetValue(hash, out v) && !v;
        }
        /// <summary>
        /// Classifies by a GP_ name prefix and caches the result per name hash. A null name caches
        /// as false.
        /// </summary>
        internal static bool IsPowerSE(StatusEffect se)
        {
            if (se == null) return false;
            int h = se.NameHash();
            bool v;
            if (!_isPower.TryGetValue(h, out v))
            {
                v = se.name?.StartsWith("GP_", System.StringComparison.Ordinal) == true;
                _isPower[h] = v;
            }
            return v;
        }

        // ---------------------------------------------------- 보스의 힘은 휴식 필요 ---

        // "아직 쓸 수 없음"으로 밀어 두는 값
        internal const float Blocked = 365f * 24 * 3600;

        /// <summary>휴식 중에 쓴 보스의 힘의 해시. 그 버프가 사라지면 0으로 돌아간다.</summary>
        internal static int RestingHash;

        /// <summary>
        /// RPC name for a hash and ttl pair, sent by ShareTime; OnTime takes the same two values.
        /// </summary>
        internal const string RpcTime = "Meldador_GPTime";
        /// <summary>
        /// Radius in metres used by BaseTargets when the player is not inside a base.
        /// </summary>
        internal const float OutsideRange = 50f;   // 기지 밖
        /// <summary>
        /// RPC payload is a count followed by that many hashes, written by GiftNearby and read by
        /// OnGift.
        /// </summary>
        internal const string RpcGift = "Meldador_GPGift";
        /// <summary>
        /// True only while received effects are being added in OnGift or RestoreStateInner; finally
        /// blocks reset it even on exceptions.
        /// </summary>
        internal static bool Gifting;

        /// <summary>
        /// Time.time of the next Tick; setting it to 0 forces a Tick on the next Update.
        /// </summary>
        private static float _nextTick;
        private static string _cacheKey, _cacheRaw;           // 걸린 목록을 매 틱 파싱하지 않게 한다
        private static HashSet<string> _cacheSet;
        /// <summary>
        /// Returned by LoadHung and edited freely by Tick, because the cached set stays separate;
        /// it is overwritten on every LoadHung call.
        /// </summary>
        private static readonly HashSet<string> _hungBuf = new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Tracks character switches so one character's ownership sets are never applied to
        /// another.
        /// </summary>
        private static Player _lastPlayer;
        public static bool Active;                       // 키로 켠 상태

        /// <summary>
        /// Binds the five entries under one section and hands all of them to sync.Add. Unlimited
        /// and RestMode read Enabled directly, so this must run before Update.
        /// </summary>
        public static void Init(ConfigFile config, ServerSync sync)
        {
            PowerOn = config.Bind(Shared.P("Meldador.Combat", "7. 보스의 힘"), "사용", true,
                "끄면 이 구역 전부 바닐라입니다(바닐라 쿨타임).");
            Enabled = config.Bind(Shared.P("Meldador.Combat", "7. 보스의 힘"), "무제한", false,
                "보스의 힘 키(F)로 고른 힘을 켜고 끕니다(시간 제한·쿨타임 없음, 죽으면 꺼짐)."
                + " 켤 때 10 m 안 플레이어에게도 걸림. '휴식 필요'보다 우선, 둘 다 false = 바닐라.");
            RestBound = config.Bind(Shared.P("Meldador.Combat", "7. 보스의 힘"), "휴식 필요", true,
                "쿨타임 대신 휴식이 필요합니다: 휴식 버프가 있을 때만 쓰고, 지속 시간은"
                    + " 그 자리 휴식 시간의 1/2(기지 밖 4분), 휴식을 새로 받을 때까지 다시 못 씀.\n"
                    + "쉬는 중에 쓰면 다시 막히지 않는 대신 그 힘이 걸려 있는 동안 아드레날린이 차지 않음.\n"
                    + "기지 안이면 같은 기지의 모든 플레이어, 밖이면 50 m 안 플레이어도 받음. '무제한'이 우선.");
            AllHung = config.Bind(Shared.P("Meldador.Combat", "7. 보스의 힘"), "걸린 머리 전부 적용", false,
                "희생의 돌에 걸린 보스 머리의 힘을 모두 동시에 켭니다. false = 고른 힘 하나만. ('무제한'이 켜져 있을 때만)");
            AdrenalineMult = config.Bind(Shared.P("Meldador.Combat", "7. 보스의 힘"), "아드레날린 배율", 2f,
                new ConfigDescription("보스의 힘이 걸려 있는 동안 아드레날린이 차는 양의 배율입니다. 1 = 바닐라, 0 = 안 참.",
                    new AcceptableValueRange<float>(0f, 5f)));

            sync.Add(PowerOn, Enabled, AllHung, RestBound, AdrenalineMult);
        }

        public static void Update()
        {
            // If a retry throws, the whole queue is dropped so the same failure does not repeat
            // every frame.
            try { TickPending(); }
            catch { _pending.Clear(); }

            Player me = Player.m_localPlayer;

            // Clears the remembered resting power once the local player no longer carries it or is
            // gone.
            if (RestingHash != 0)
            {
                try
                {
                    if (me == null || !me.GetSEMan().HaveStatusEffect(RestingHash))
                        RestingHash = 0;
                }
                catch { RestingHash = 0; }
            }

            // Outside rest mode, a leftover block is cleared every frame, so turning rest mode off
            // unblocks immediately.
            if (me != null && !RestMode && IsBlocked(me))
                me.m_guardianPowerCooldown = 0f;

            // Everything below runs at most once per second.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;

            try { Tick(); }
            catch (System.Exception e) { Log.LogWarning("보스의 힘 갱신 오류: " + e.Message); }
        }

        // 세계마다 따로
        private static long WorldUid()
        {
            return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
        }
        private static string StoreKey()
        {
            // One store key per world, so heads hung in one world never apply in another.
            return "guardianpower." + WorldUid();
        }
        private static string StateKey { get { return "guardianpower.state." + WorldUid(); } }
        /// <summary>
        /// Holds "1" while blocked; RestoreStateInner reads it to restore the block after a reload.
        /// </summary>
        internal static string RestKey { get { return "guardianpower.rest." + WorldUid(); } }

        internal static bool HasGifted { get { return _gifted.Count > 0; } }

        private static HashSet<string> LoadHung(Player p)
        {
            string k = StoreKey();
            string raw = CharStore.Get(k);
            // Reparses only when the world key or stored text changes; after SaveHung writes new
            // text, the next call rebuilds.
            if (_cacheSet == null || k != _cacheKey || raw != _cacheRaw)
            {
                _cacheKey = k; _cacheRaw = raw;
                _cacheSet = new HashSet<string>(System.StringComparer.Ordinal);
                // Splits on commas, trims, and skips empty pieces: "A, ,B" gives {A, B}.
                if (raw != null)
                    foreach (string h in raw.Split(','))
                        if (h.Trim().Length > 0) _cacheSet.Add(h.Trim());
            }
            _hungBuf.Clear();
            foreach (string h in _cacheSet) _hungBuf.Add(h);
            return _hungBuf;
        }
        private static void SaveHung(Player p, HashSet<string> set)
        {
            // Stored as comma-joined effect names in no particular order.
            CharStore.Set(StoreKey(), string.Join(",", new List<string>(set).ToArray()));
        }

        /// <summary>
        /// Order matters: ownership reset, death handling, pruning, stand scan, building the wanted
        /// set, then adding wanted effects before removing or restoring unwanted ones.
        /// </summary>
        private static void Tick()
        {
            Player p = Player.m_localPlayer;
            // A different local player, or none, clears all three sets and switches the power off.
            if (p != _lastPlayer)
            {   // 다른 캐릭터의 값은 잠깐도 적용하지 않는다
                _applied.Clear(); _adopted.Clear(); _gifted.Clear();
                _lastPlayer = p;
                Active = false;
            }
            if (p == null || ObjectDB.instance == null) return;

            // Death switches off and forgets everything, saving only when there was something to
            // clear, so the effects are not re-added after respawn.
            if (p.IsDead())
            {
                if (Active || _gifted.Count > 0)
                {
                    Active = false;
                    _applied.Clear(); _adopted.Clear(); _gifted.Clear();
                    SaveState();
                }
            }
            // 받은 상태는 만료될 수 있다 — 사라진 것은 목록에서 뺀다
            if (_gifted.Count > 0) PruneGifted(p);

            // Re-zeroes any cooldown the game set after use while unlimited mode is on.
            if (Unlimited)
                p.m_guardianPowerCooldown = 0f;   // 바닐라가 막았어도 되돌린다

            // Without readable storage the hung list cannot be loaded or saved, so nothing is
            // applied or removed this tick.
            if (!CharStore.Readable) return;

            HashSet<string> hung = LoadHung(p);
            bool changed = false;

            // 스탠드에 이미 걸린 채 불러온 머리도 여기서 등록된다
            List<ItemStand> gone = null;
            foreach (ItemStand st in Stands)
            {
                // Destroyed Unity objects compare equal to null. They are collected and removed
                // after the loop, because a HashSet cannot change while it is being enumerated.
                if (st == null) { (gone ?? (gone = new List<ItemStand>())).Add(st); continue; }   // 버린 스탠드
                StatusEffect g = st.m_guardianPower;
                if (g == null) continue;
                ZNetView nv = F_standView != null ? F_standView.GetValue(st) as ZNetView : null;
                if (nv == null || !nv.IsValid()) continue;

                bool on;
                // A check that throws skips only that stand.
                try { on = st.HaveAttachment(); } catch { continue; }
                string name = g.name;

                // Add and Remove report whether anything changed, so only real transitions log and
                // mark a save.
                if (on && hung.Add(name)) { changed = true; Announce(g, true); }
                else if (!on && hung.Remove(name)) { changed = true; Announce(g, false); }
            }
            if (gone != null) foreach (ItemStand st in gone) Stands.Remove(st);

            if (changed) SaveHung(p, hung);

            HashSet<int> want = _want; want.Clear();
            // When not active, want stays empty, so the steps below remove every applied effect
            // and restore every adopted one.
            if (Unlimited && Active && !p.IsDead())
            {
                if (AllHung.Value)
                {
                    foreach (string n in hung) want.Add(StringExtensionMethods.GetStableHashCode(n));
                }
                else
                {
                    StatusEffect sel = F_guardianSE != null ? F_guardianSE.GetValue(p) as StatusEffect : null;
                    if (sel != null) want.Add(sel.NameHash());
                }
            }

            SEMan sem = p.GetSEMan();
            if (sem == null) return;

            foreach (int h in want)
            {
                // Skips hashes the current ObjectDB has no effect for.
                if (ObjectDB.instance.GetStatusEffect(h) == null) continue;   // 게임 버전에 없는 힘
                StatusEffect cur = sem.GetStatusEffect(h);
                bool fresh = false;
                if (cur == null)
                {
                    cur = sem.AddStatusEffect(h);
                    fresh = true;
                }
                if (cur == null) continue;
                // A ttl of 0 keeps the effect from expiring, including one adopted from elsewhere.
                cur.m_ttl = 0f;                 // 0 = 시간 제한 없음

                // Ownership is decided only once: hashes already in _applied or _gifted keep their
                // owner, and anything else found present is adopted.
                if (fresh)
                    _applied.Add(h);            // 우리가 건 것 — 끌 때 지운다
                else if (!_applied.Contains(h) && !_gifted.Contains(h))
                    _adopted.Add(h);            // 남이 건 것을 이어받음 — 시간만 되돌린다
            }

            List<int> drop = null;
            // Removal is deferred to a separate list because _applied cannot change while it is
            // being enumerated.
            foreach (int h in _applied) if (!want.Contains(h)) (drop ?? (drop = new List<int>())).Add(h);
            if (drop != null) foreach (int h in drop)
            {
                _applied.Remove(h);
                try { sem.RemoveStatusEffect(h, false); } catch { }
            }

            List<int> back = null;
            // Adopted effects keep running but get the template ttl back, so they expire as they
            // would have without this code.
            foreach (int h in _adopted) if (!want.Contains(h)) (back ?? (back = new List<int>())).Add(h);
            if (back == null) return;
            foreach (int h in back)
            {
                _adopted.Remove(h);
                try
                {
                    StatusEffect cur = sem.GetStatusEffect(h);
                    StatusEffect src = ObjectDB.instance.GetStatusEffect(h);
                    if (cur != null && src != null) cur.m_ttl = src.m_ttl;
                }
                catch { }
            }
        }

        /// <summary>
        /// Same undo as Tick with an empty wanted set, done at once; received effects are left
        /// alone.
        /// </summary>
        public static void TurnOff(Player p)
        {
            Active = false;

            SEMan sem = p != null ? p.GetSEMan() : null;
            if (sem != null)
            {
                // Iterates copies, so the sets are only cleared after every removal has been
                // attempted.
                foreach (int h in new List<int>(_applied))
                    try { sem.RemoveStatusEffect(h, false); } catch { }
                foreach (int h in new List<int>(_adopted))
                    try
                    {
                        StatusEffect cur = sem.GetStatusEffect(h);
                        StatusEffect src = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(h) : null;
                        if (cur != null && src != null) cur.m_ttl = src.m_ttl;
                    }
                    catch { }
            }
            _applied.Clear(); _adopted.Clear();
            SaveState();
        }

        // ------------------------------------------------- 보스의 힘은 휴식 필요 ---

        internal static bool IsBlocked(Player p)
        {
            // The threshold is half of Blocked (15,768,000 s), so ordinary cooldowns never count
            // as blocked, while a block still counts long after it starts counting down.
            return p != null && p.m_guardianPowerCooldown >= Blocked / 2f;
        }

        /// <summary>
        /// Returns the live rested effect, or null when the player or its SEMan is missing.
        /// </summary>
        internal static StatusEffect Rested(Player p)
        {
            SEMan sem = p != null ? p.GetSEMan() : null;
            if (sem == null) return null;
            return sem.GetStatusEffect(SEMan.s_statusEffectRested);
        }

        /// <summary>
        /// Uses the template's base ttl and per-comfort step; the step is replaced by the
        /// convenience module's setting when that module is on.
        /// </summary>
        internal static float RestTimeHere(Player p)
        {
            SE_Rested rested = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested : null;
            if (rested == null || p == null) return 0f;
            int comfort = 1;
            // Comfort is floored at 1, and stays 1 if the calculation throws.
            try { comfort = Mathf.Max(1, SE_Rested.CalculateComfortLevel(p)); } catch { }
            float perLevel = rested.m_TTLPerComfortLevel;
            try
            {
                ConfigEntry<bool> on = Meldador.Convenience.PlayerModule.PlayerOn;
                if (on != null && on.Value && Meldador.Convenience.PlayerModule.RestedPerComfort != null)
                    perLevel = Meldador.Convenience.PlayerModule.RestedPerComfort.Value;
            }
            catch { }
            // With a base of 300 and 60 per level, comfort 4 gives 300 + 3 × 60 = 480.
            return rested.m_baseTTL + (comfort - 1) * perLevel;
        }

        /// <summary>
        /// Resting unblocks the power and remembers it for the local player; otherwise the power is
        /// blocked. The active power then gets half the local rest time, which is also sent to
        /// nearby players.
        /// </summary>
        public static void ApplyRestTimes(Player p)
        {
            try
            {
                bool resting = Resting(p);
                p.m_guardianPowerCooldown = resting ? 0f : Blocked;
                StatusEffect gp = F_guardianSE != null ? F_guardianSE.GetValue(p) as StatusEffect : null;
                if (p == Player.m_localPlayer)
                    RestingHash = resting && gp != null ? gp.NameHash() : 0;
                StatusEffect rested = Rested(p);
                if (gp == null || rested == null) return;
                StatusEffect cur = p.GetSEMan() != null ? p.GetSEMan().GetStatusEffect(gp.NameHash()) : null;
                // Rest time 480 gives a ttl of 240.
                float ttl = RestTimeHere(p) * 0.5f;
                if (ttl <= 0f) return;
                if (cur != null) cur.m_ttl = ttl;
                ShareTime(p, gp.NameHash(), ttl);
            }
            catch (System.Exception e) { Log.LogWarning("보스의 힘 시간 설정 오류: " + e.Message); }
        }

        /// <summary>
        /// Sends the new ttl to every base target except this player; receivers apply it through
        /// the RpcTime handler.
        /// </summary>
        private static void ShareTime(Player me, int hash, float ttl)
        {
            _near.Clear();
            BaseTargets(me, _near);
            foreach (Player other in _near)
            {
                if (other == null || other == me) continue;
                ZNetView nv = F_charView != null ? F_charView.GetValue(other) as ZNetView : null;
                if (nv != null && nv.IsValid())
                    nv.InvokeRPC(RpcTime, hash, ttl);
            }
            _near.Clear();
        }

        internal static List<Vector3> MyBase(Player p)
        {
            // Any exception counts as no base.
            try { return p != null ? Meldador.Convenience.BaseArea.Cluster(p.transform.position) : null; }
            catch { return null; }
        }

        internal static bool InBase(Player p)
        {
            List<Vector3> area = MyBase(p);
            return area != null && area.Count > 0;
        }

        // 기지 안이면 같은 기지의 모든 플레이어, 밖이면 OutsideRange 안 플레이어
        internal static void BaseTargets(Player me, List<Player> into)
        {
            List<Vector3> area = MyBase(me);
            if (area == null || area.Count == 0)
            {
                // Outside a base the caller is always included, even though GetPlayersInRange may
                // already have added them.
                Player.GetPlayersInRange(me.transform.position, OutsideRange, into);
                if (!into.Contains(me)) into.Add(me);
                return;
            }
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null) continue;
                // Inside a base, players count when their position lies within the same area with
                // no margin.
                if (other == me || Meldador.Convenience.BaseArea.Inside(other.transform.position, area, 0f))
                    into.Add(other);
            }
        }

        /// <summary>
        /// Outside rest mode this is the plain range query; in rest mode the point and range are
        /// ignored in favour of the base rule.
        /// </summary>
        public static void PlayersForPower(Vector3 point, float range, List<Player> players)
        {
            Player me = Player.m_localPlayer;
            if (!RestMode || me == null)
            {
                Player.GetPlayersInRange(point, range, players);
                return;
            }
            BaseTargets(me, players);
        }

        /// <summary>
        /// A time message that cannot be applied yet is queued for up to five seconds, in case the
        /// effect arrives later.
        /// </summary>
        internal static void OnTime(Player p, int hash, float ttl)
        {
            if (p == null || ttl <= 0f || !TrySetTime(p, hash, ttl))
                _pending.Add(new Pending { Hash = hash, Ttl = ttl, Until = Time.time + 5f });
        }

        /// <summary>
        /// False only when the effect is not present yet. Effects this code owns, or whose ttl is
        /// already 0 or less, stay unlimited, but the call still reports success.
        /// </summary>
        private static bool TrySetTime(Player p, int hash, float ttl)
        {
            SEMan sem = p != null ? p.GetSEMan() : null;
            StatusEffect cur = sem != null ? sem.GetStatusEffect(hash) : null;
            if (cur == null) return false;
            if (_gifted.Contains(hash) || _applied.Contains(hash) || cur.m_ttl <= 0f) return true;
            cur.m_ttl = ttl;
            return true;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries that have not been checked yet.
        /// </summary>
        internal static void TickPending()
        {
            if (_pending.Count == 0) return;
            Player me = Player.m_localPlayer;
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                // Entries past their deadline are dropped without being applied.
                if (Time.time > _pending[i].Until
                    || (me != null && TrySetTime(me, _pending[i].Hash, _pending[i].Ttl)))
                    _pending.RemoveAt(i);
            }
        }

        /// <summary>
        /// Checks for the resting effect, not the rested one; any exception counts as not resting.
        /// </summary>
        internal static bool Resting(Player p)
        {
            try
            {
                SEMan sem = p != null ? p.GetSEMan() : null;
                return sem != null && sem.HaveStatusEffect(SEMan.s_statusEffectResting);
            }
            catch { return false; }
        }

        /// <summary>
        /// Lifts a rest-mode block for the local player only, and only when a block is actually in
        /// place.
        /// </summary>
        public static void OnRestRefreshed(Player p)
        {
            if (!RestMode || p == null || p != Player.m_localPlayer || !IsBlocked(p)) return;
            p.m_guardianPowerCooldown = 0f;
            try { p.Message(MessageHud.MessageType.TopLeft, "보스의 힘을 다시 쓸 수 있습니다"); } catch { }
        }

        // -------------------------------------------------------- 보스의 힘 무제한 ---

        public static void TurnOn(Player p)
        {
            // _nextTick is zeroed and Tick called at once, so _applied and _adopted are filled
            // before GiftNearby reads them.
            Active = true;
            p.m_guardianPowerCooldown = 0f;
            _nextTick = 0f;
            try { Tick(); }
            catch (System.Exception e) { Log.LogWarning("보스의 힘 켜기 오류: " + e.Message); }
            try { GiftNearby(p); }
            catch (System.Exception e) { Log.LogWarning("보스의 힘 나눠 주기 오류: " + e.Message); }
            SaveState();
        }

        /// <summary>
        /// Writes an "A" flag when active, then "|" and the received hashes; Active with 123 and
        /// -45 gives "A|123,-45".
        /// </summary>
        internal static void SaveState()
        {
            try
            {
                if (!CharStore.Readable) return;
                string s = (Active ? "A" : string.Empty) + "|"
                    + string.Join(",", new List<int>(_gifted).ConvertAll(h => h.ToString(CultureInfo.InvariantCulture)).ToArray());
                // An inactive state with no gifts is stored as an empty string instead of "|".
                CharStore.Set(StateKey, s == "|" ? string.Empty : s);
            }
            catch (System.Exception e) { Log.LogWarning("보스의 힘 상태 저장 실패: " + e.Message); }
        }

        /// <summary>
        /// Holds BPQuiet.Restoring for the whole restore and clears it in finally, even if the
        /// restore fails.
        /// </summary>
        internal static void RestoreState(Player p)
        {
            BPQuiet.Restoring = true;
            try { RestoreStateInner(p); }
            finally { BPQuiet.Restoring = false; }
        }

        private static void RestoreStateInner(Player p)
        {
            try
            {
                if (p == null || p != Player.m_localPlayer || p.IsDead() || ObjectDB.instance == null) return;
                // Recording the player first stops the next Tick from treating it as a new
                // character and wiping what is restored here.
                _lastPlayer = p;
                try { BPSource.Load(p); } catch { }

                // Re-applies a saved block, but only while rest mode is still selected.
                if (RestMode && CharStore.Get(RestKey) == "1")
                    p.m_guardianPowerCooldown = Blocked;

                string raw = CharStore.Get(StateKey);
                if (string.IsNullOrEmpty(raw)) return;
                int bar = raw.IndexOf('|');
                // Text without a bar is all mode with no gifts.
                string mode = bar < 0 ? raw : raw.Substring(0, bar);
                string gifts = bar < 0 ? string.Empty : raw.Substring(bar + 1);

                // The active flag is honoured only if unlimited mode is still on.
                if (mode == "A" && Unlimited)
                {
                    Active = true;
                    p.m_guardianPowerCooldown = 0f;
                    _nextTick = 0f;
                    Tick();
                }

                SEMan sem = p.GetSEMan();
                if (sem == null || gifts.Length <= 0) return;

                Gifting = true;
                try
                {
                    foreach (string part in gifts.Split(','))
                    {
                        int h;
                        if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out h)) continue;
                        // Skips hashes that fail to parse, are unknown to ObjectDB, or are already
                        // owned by this code.
                        if (ObjectDB.instance.GetStatusEffect(h) == null || _applied.Contains(h)) continue;
                        StatusEffect cur = sem.GetStatusEffect(h) ?? sem.AddStatusEffect(h);
                        if (cur == null) continue;
                        cur.m_ttl = 0f;
                        _gifted.Add(h);
                    }
                }
                finally { Gifting = false; }
            }
            catch (System.Exception e) { Log.LogWarning("보스의 힘 상태 되살리기 실패: " + e.Message); }
        }

        // 켤 때 10 m 안 플레이어에게도 건다
        internal static void GiftNearby(Player me)
        {
            // Offers both added and adopted powers, without duplicates; nothing is sent if there
            // are none.
            List<int> powers = new List<int>(_applied);
            foreach (int h in _adopted) if (!powers.Contains(h)) powers.Add(h);
            if (powers.Count == 0) return;

            _near.Clear();
            // Gifting uses a fixed 10 m radius, not the base rule.
            Player.GetPlayersInRange(me.transform.position, 10f, _near);
            foreach (Player other in _near)
            {
                if (other == null || other == me) continue;
                ZNetView nv = F_charView != null ? F_charView.GetValue(other) as ZNetView : null;
                if (nv == null || !nv.IsValid()) continue;
                // A fresh package for each recipient.
                ZPackage pkg = new ZPackage();
                pkg.Write(powers.Count);
                foreach (int h in powers) pkg.Write(h);
                nv.InvokeRPC(RpcGift, pkg);
            }
            _near.Clear();
        }

        /// <summary>
        /// Lets other code ask whether an effect came from another player.
        /// </summary>
        internal static bool IsGifted(int h)
        {
            return _gifted.Contains(h);
        }

        internal static void OnGift(Player p, ZPackage pkg)
        {
            // Dead or not-yet-ready receivers ignore the package entirely.
            if (p == null || p.IsDead() || ObjectDB.instance == null) return;
            SEMan sem = p.GetSEMan();
            if (sem == null) return;

            int count = pkg.ReadInt();
            Gifting = true;
            try
            {
                // Reads at most 32 hashes, whatever count says.
                for (int i = 0; i < count && i < 32; i++)
                {
                    int h = pkg.ReadInt();
                    if (ObjectDB.instance.GetStatusEffect(h) == null) continue;
                    StatusEffect cur = sem.GetStatusEffect(h);
                    bool had = cur != null;
                    if (cur == null) cur = sem.AddStatusEffect(h, true);
                    // Powers this code added itself stay in _applied.
                    if (cur == null || _applied.Contains(h)) continue;
                    // Takes ownership when the effect is new, already received, or still has a
                    // finite ttl; an effect present with ttl 0 or less that was not received is
                    // left alone.
                    if (!had || _gifted.Contains(h) || cur.m_ttl > 0f)
                    {
                        cur.m_ttl = 0f;
                        _gifted.Add(h);
                    }
                }
            }
            finally { Gifting = false; }
            SaveState();
        }

        private static void PruneGifted(Player p)
        {
            SEMan sem = p.GetSEMan();
            // Without a SEMan every received entry is dropped, without saving.
            if (sem == null) { _gifted.Clear(); return; }
            _gone.Clear();
            foreach (int h in _gifted)
                if (sem.GetStatusEffect(h) == null) _gone.Add(h);
            // Saves only when something actually expired.
            if (_gone.Count == 0) return;
            foreach (int h in _gone) _gifted.Remove(h);
            _gone.Clear();
            SaveState();
        }

        /// <summary>
        /// Removes every received effect and clears the set, unlike TurnOff, which leaves them in
        /// place.
        /// </summary>
        internal static void TurnOffGifted(Player p)
        {
            SEMan sem = p != null ? p.GetSEMan() : null;
            if (sem != null)
            {
                foreach (int h in new List<int>(_gifted))
                    try { sem.RemoveStatusEffect(h, false); } catch { }
            }
            _gifted.Clear();
            SaveState();
        }

        /// <summary>
        /// Logs each hung or removed head once, when Tick sees the change.
        /// </summary>
        private static void Announce(StatusEffect gp, bool on)
        {
            Log.LogInfo((on ? "보스의 힘 상시 적용: " : "보스의 힘 해제 (머리가 없음): ") + gp.name);
        }
    }
}
