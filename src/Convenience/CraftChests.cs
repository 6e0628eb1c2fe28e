/*
 * Lets crafting and building draw materials from storage chests around the player's base, as well
 * as from the local inventory. Replace rewrites calls to Inventory.CountItems, HaveItem, GetItem
 * and RemoveItem inside patched methods into the static wrappers here. For the local player's
 * inventory, those wrappers either add chest stock or hand the query to Override. Chests keeps a
 * nearest-first list of usable chests and puts chests owned by another online peer into _remote.
 * Count caches totals and records asked-for names, which Tick uses to warm remote chests. Remove
 * takes items in up to three passes and claims ownership of each chest it touches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    // 플레이어 주변 기지의 상자 재료로 제작하는 공통 계산.
    internal static class CraftChests
    {
        /// <summary>
        /// Replacement material pool. While Override is set, the four wrappers send the local
        /// inventory's queries here and skip both the inventory and the chests.
        /// </summary>
        public interface IMaterialSource
        {
            int Count(string name, int quality, bool matchWorldLevel);
            bool Have(string name, bool matchWorldLevel);
            ItemDrop.ItemData Get(string name, int quality, bool isPrefabName);
            void Remove(string name, int amount, int quality, bool worldLevelBased);
        }

        /// <summary>
        /// When non-null, this takes precedence over Active. It applies even when the chest option
        /// is off, but only for the local player's inventory.
        /// </summary>
        public static IMaterialSource Override;

        /// <summary>
        /// Chest stock is added only while the config toggle is on and a local player exists.
        /// </summary>
        public static bool Active { get { return PlayerModule.CfcOn.Value && Player.m_localPlayer != null; } }

        /// <summary>
        /// Compares by reference with the local player's inventory. A missing player or a null
        /// inventory gives false.
        /// </summary>
        public static bool IsLocalInventory(Inventory inv)
        {
            Player p = Player.m_localPlayer;
            return p != null && inv != null && inv == p.GetInventory();
        }

        private static readonly FieldInfo F_nview = AccessTools.Field(typeof(Container), "m_nview");

        /// <summary>
        /// Uses the compiled getter G_nview when it exists and otherwise reads the same field by
        /// reflection.
        /// </summary>
        public static ZNetView NView(Container c)
        {
            if (c == null) return null;
            return (G_nview != null) ? G_nview(c) : F_nview.GetValue(c) as ZNetView;
        }

        /// <summary>
        /// Allowed rejects any chest whose last revision equals uint.MaxValue.
        /// </summary>
        private static readonly Func<Container, uint> GetLastRevision = Fast.Getter<Container, uint>(AccessTools.Field(typeof(Container), "m_lastRevision"));

        private static readonly FieldInfo F_inUse = AccessTools.Field(typeof(Container), "m_inUse");

        /// <summary>
        /// May be null if the method is not found, and Allowed then skips the access check.
        /// </summary>
        private static readonly Func<Container, long, bool> CheckAccess = Fast.Method<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) }));

        /// <summary>
        /// Remove invokes this to load a chest's inventory when the chest is not marked in use.
        /// </summary>
        private static readonly MethodInfo M_load = AccessTools.Method(typeof(Container), "Load");

        /// <summary>
        /// Usable chests, nearest first. Chests returns this list itself, so later calls change
        /// what callers hold, and Remove iterates a copy for that reason.
        /// </summary>
        private static readonly List<Container> _chests = new List<Container>();

        /// <summary>
        /// Chests that pass every other check but are owned by another online peer, plus chests
        /// pruned from _chests. Count and FindItem read them when Readable, Tick warms them, and
        /// Remove uses them as its last pass.
        /// </summary>
        private static readonly List<Container> _remote = new List<Container>();

        /// <summary>
        /// Maps an item name to the Time.time at which Count last asked for it. Tick drops entries
        /// older than 3 seconds.
        /// </summary>
        private static readonly Dictionary<string, float> _wanted = new Dictionary<string, float>();

        private static float _validTime = -1f;

        /// <summary>
        /// Starts far in the past so the first Chests call scans. Tick sets it back to -999 to
        /// force a rescan.
        /// </summary>
        private static float _scanTime = -999f;

        private static float _nextWarm;

        private static Vector3 _scanPos;

        /// <summary>
        /// The scan is centred on the current crafting station when the bench option is on and the
        /// player is using one, and on the player otherwise.
        /// </summary>
        private static GameObject Reference(Player p)
        {
            if (PlayerModule.CfcFromBench.Value)
            {
                CraftingStation st = p.GetCurrentCraftingStation();
                if (st != null) return st.gameObject;
            }
            return p.gameObject;
        }

        /// <summary>
        /// Forces the next Count to recount but keeps the chest list.
        /// </summary>
        public static void Invalidate() { _countTime = -999f; }

        /// <summary>
        /// Rescans when fresh is true, when the reference object changed, after 3 seconds, or when
        /// Time.time is below the stored time. Otherwise, at most every 0.25 s, it drops destroyed
        /// or no-longer-usable chests and moves the surviving ones into _remote. For example, with
        /// a scan at t=10, a call at t=10.3 prunes and a call at t=13 rescans.
        /// </summary>
        public static List<Container> Chests(bool fresh)
        {
            Player pl = Player.m_localPlayer;
            // Without a local player the shared list is emptied, so callers see no chests.
            if (pl == null) { _chests.Clear(); return _chests; }

            GameObject o = Reference(pl);
            if (fresh || o.GetInstanceID() != _scanRef || Time.time - _scanTime >= 3f || Time.time < _scanTime) { _scanRef = o.GetInstanceID(); _scanPos = o.transform.position; _scanTime = Time.time; Scan(_scanPos); Invalidate(); }
            else if (Time.time - _validTime >= 0.25f || Time.time < _validTime) { _validTime = Time.time; bool c = false; for (int i = _chests.Count - 1; i >= 0; i--) { Container b = _chests[i]; if (b == null || !Usable(b)) { _chests.RemoveAt(i); c = true; if (b != null && !_remote.Contains(b)) _remote.Add(b); } } if (c) Invalidate(); }
            return _chests;
        }

        /// <summary>
        /// Instance ID of the reference object at the last scan. It starts at 0.
        /// </summary>
        private static int _scanRef;

        /// <summary>
        /// Clears both lists and then asks BaseArea for a cluster around center. An empty cluster
        /// leaves both lists empty. The player ID falls back to 0 when there is no profile.
        /// </summary>
        private static void Scan(Vector3 center)
        {
            _chests.Clear();
            _remote.Clear();
            List<Vector3> cluster = BaseArea.Cluster(center);
            if (cluster.Count == 0) return;
            List<Container> all = BaseArea.Chests(cluster);
            long player = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
            for (int i = 0; i < all.Count; i++)
            {
                Container c = all[i];
                if (c == null) continue;
                Vector3 pos = c.transform.position;
                // A chest whose checks throw is logged at debug level and skipped, so the rest of
                // the scan still runs.
                try { if (Allowed(c, player, pos)) _chests.Add(c); }
                catch (Exception ex) { Plugin.Log.LogDebug("상자에서 제작: 상자 확인 건너뜀 " + c.name + ": " + ex.Message); }
            }
            // FindItem and Remove walk this order, so they use the nearest chests first.
            SortByDistance(center);
        }

        /// <summary>
        /// Compares squared distances, which gives the same order as true distances without a
        /// square root.
        /// </summary>
        private static void SortByDistance(Vector3 center)
        {
            _chests.Sort(delegate (Container a, Container b)
            {
                Vector3 va = a.transform.position - center;
                Vector3 vb = b.transform.position - center;
                float da = va.sqrMagnitude;
                float db = vb.sqrMagnitude;
                return da.CompareTo(db);
            });
        }

        /// <summary>
        /// Remote chests are rejected here and recorded in _remote.
        /// </summary>
        private static bool Allowed(Container c, long playerId, Vector3 chestPos) { return Allowed(c, playerId, chestPos, false); }

        /// <summary>
        /// Runs the checks in order, and the first failure rejects the chest. The net view must be
        /// valid, the revision must not be MaxValue, the chest needs an inventory, must not be a
        /// tombstone, and must have a Piece. Carts and ships need the vehicle option. Container
        /// access, the optional ward check and Busy come next. Only after all of these does
        /// ownership decide between accepting the chest and placing it in _remote.
        /// </summary>
        private static bool Allowed(Container c, long playerId, Vector3 chestPos, bool remoteOk)
        {
            ZNetView nv = NView(c);
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null) return false;
            if (GetLastRevision != null && GetLastRevision(c) == uint.MaxValue) return false;
            if (c.GetInventory() == null) return false;
            if (c.GetComponent<TombStone>() != null) return false;
            Piece piece = c.GetComponentInParent<Piece>();
            Vagon cart = c.GetComponentInParent<Vagon>();
            Ship ship = c.GetComponentInParent<Ship>();
            if (piece == null) return false;
            if ((cart != null || ship != null) && !PlayerModule.CfcVehicles.Value) return false;
            // Pieces not placed by a player pass only when they are on a ship and the vehicle
            // option is on.
            if (!piece.IsPlacedByPlayer()) { if (ship == null || !PlayerModule.CfcVehicles.Value) return false; }
            if (CheckAccess != null && !CheckAccess(c, playerId)) return false;
            if (PlayerModule.CfcWardCheck.Value && !PrivateArea.CheckAccess(chestPos, 0f, false, true)) return false;
            if (Busy(c, nv, cart, ship)) return false;
            // With remoteOk, which Remove sets on its third pass, a chest owned by another peer is
            // accepted. Otherwise it is added to _remote at most once.
            if (!Usable(c)) { if (remoteOk) return true; if (!_remote.Contains(c)) _remote.Add(c); return false; }
            return true;
        }

        /// <summary>
        /// True when this client owns the ZDO, or when its owner is not another online peer.
        /// </summary>
        private static bool Usable(Container c)
        {
            ZNetView nv = NView(c);
            if (nv == null || !nv.IsValid()) return false;
            if (nv.IsOwner()) return true;
            ZDO z = nv.GetZDO();
            if (z == null) return false;
            return !OtherOnline(z.GetOwner());
        }

        /// <summary>
        /// Owner 0 and this client's own session ID count as not another peer. The server peer
        /// counts as online without a lookup.
        /// </summary>
        private static bool OtherOnline(long owner)
        {
            if (owner == 0) return false;
            if (ZDOMan.GetSessionID() == owner) return false;
            if (owner == ServerSync.ServerPeerId()) return true;
            return OwnerOnline(owner);
        }

        // 다른 사람이 소유한 상자 중 최근 찾은 재료가 든 것을 1초마다 예열하고, 3초 지난 요청은 지운다.
        public static void Tick()
        {
            // Throttles the work to once per second, even when there is nothing to warm.
            if (Time.time < _nextWarm) return;
            _nextWarm = Time.time + 1f;
            if (_remote.Count == 0) return;
            // When the feature turns off, pending state is dropped so nothing is warmed later.
            if (!Active) { _remote.Clear(); _wanted.Clear(); return; }
            bool stale = false;
            // Remote chests that became usable leave _remote. Resetting _scanTime makes the next
            // Chests call rescan them into _chests.
            for (int i = _remote.Count - 1; i >= 0; i--)
            {
                Container c = _remote[i];
                if (c == null) { _remote.RemoveAt(i); continue; }
                if (Usable(c)) { _remote.RemoveAt(i); stale = true; }
            }
            if (stale) { _scanTime = -999f; Invalidate(); }
            // Expired names are collected first because a Dictionary cannot be changed while it is
            // enumerated.
            List<string> ended = null;
            foreach (KeyValuePair<string, float> kv in _wanted)
                if (Time.time - kv.Value > 3f || Time.time < kv.Value) (ended ?? (ended = new List<string>())).Add(kv.Key);
            if (ended != null) foreach (string k in ended) _wanted.Remove(k);
            if (_wanted.Count == 0 || _remote.Count == 0) return;
            // Only names that are both in the current recipe or selected piece and asked for
            // within 3 seconds pick a chest.
            SelectedNames(_intent);
            if (_intent.Count == 0) return;
            _want.Clear();
            foreach (Container c in _remote)
            {
                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                foreach (string nm in _intent)
                    if (_wanted.ContainsKey(nm) && inv.CountItems(nm, -1, false) > 0) { _want.Add(c); break; }
            }
            // Gives ProdChests.Warm the remote chests holding at least one such material.
            if (_want.Count > 0) ProdChests.Warm(_want, 4);
        }

        /// <summary>
        /// Buffers reused on every Tick to avoid allocating new lists.
        /// </summary>
        private static readonly List<string> _intent = new List<string>();
        private static readonly List<Container> _want = new List<Container>();
        private static readonly FieldInfo F_selectedRecipe = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        /// <summary>
        /// Taken from the runtime type of the selected entry the first time and reused afterwards.
        /// </summary>
        private static PropertyInfo _pRecipe;

        /// <summary>
        /// With the inventory GUI open, this reads the selected recipe through reflection.
        /// Otherwise it uses the piece selected in place mode. Any exception is swallowed and
        /// leaves the list empty, and entries without an item are skipped.
        /// </summary>
        private static void SelectedNames(List<string> into)
        {
            into.Clear();
            Piece.Requirement[] reqs = null;
            try
            {
                if (InventoryGui.IsVisible() && InventoryGui.instance != null && F_selectedRecipe != null)
                {
                    object sel = F_selectedRecipe.GetValue(InventoryGui.instance);
                    if (sel != null)
                    {
                        if (_pRecipe == null) _pRecipe = sel.GetType().GetProperty("Recipe");
                        Recipe r = _pRecipe != null ? _pRecipe.GetValue(sel, null) as Recipe : null;
                        if (r != null) reqs = r.m_resources;
                    }
                }
                else
                {
                    Player pl = Player.m_localPlayer;
                    Piece sp = (pl != null && pl.InPlaceMode()) ? pl.GetSelectedPiece() : null;
                    if (sp != null) reqs = sp.m_resources;
                }
            }
            catch { }
            if (reqs == null) return;
            foreach (Piece.Requirement r in reqs)
                if (r != null && r.m_resItem != null) into.Add(r.m_resItem.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// A chest this client owns is never busy. Otherwise a chest is busy when it is flagged in
        /// use by an online owner, sits on a cart in use, or sits on a ship with a player aboard.
        /// Callers must already have checked that the ZDO is not null.
        /// </summary>
        private static bool Busy(Container c, ZNetView nv, Vagon cart, Ship ship)
        {
            ZDO z = nv.GetZDO();
            if (nv.IsOwner()) return false;
            if (z.GetInt(ZDOVars.s_inUse, 0) == 1 && OwnerOnline(z.GetOwner())) return true;
            if (cart != null && cart.InUse()) return true;
            if (ship != null && ship.HasPlayerOnboard()) return true;
            return false;
        }

        private static bool OwnerOnline(long owner) { return Meldador.Storage.ContainerAccess.IsOnline(owner); }

        /// <summary>
        /// Cache key for Count. For example, with a name hash of 1, quality 2 and Mwl true, the
        /// hash is ((1*397)^2)*2+1 = 399*2+1 = 799, and unchecked lets larger hashes wrap.
        /// </summary>
        private struct CountKey : IEquatable<CountKey>
        {
            public string Name;
            public int Quality;
            public bool Mwl;

            public bool Equals(CountKey o) { return Quality == o.Quality && Mwl == o.Mwl && string.Equals(Name, o.Name); }
            public override bool Equals(object o) { return o is CountKey && Equals((CountKey)o); }
            public override int GetHashCode() { unchecked { return ((Name != null ? Name.GetHashCode() : 0) * 397 ^ Quality) * 2 + (Mwl ? 1 : 0); } }
        }

        private static readonly Dictionary<CountKey, int> _counts = new Dictionary<CountKey, int>();

        private static float _countTime = -999f;

        /// <summary>
        /// Calls Chests before checking the cache, so a rescan's Invalidate clears stale totals in
        /// the same call. The cache lives for 0.5 s and sums the cached chests plus every Readable
        /// remote chest. A negative quality counts through ChestIndex. A null or empty name returns
        /// 0 and is not recorded.
        /// </summary>
        public static int Count(string name, int quality, bool matchWorldLevel)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            _wanted[name] = Time.time;
            List<Container> list = Chests(false);
            if (Time.time - _countTime > 0.5f || Time.time < _countTime) { _counts.Clear(); _countTime = Time.time; }
            CountKey key = new CountKey(); key.Name = name; key.Quality = quality; key.Mwl = matchWorldLevel;
            int cached;
            if (_counts.TryGetValue(key, out cached)) return cached;
            int total = 0;
            foreach (Container c in list)
            {
                if (c == null) continue;
                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                total += quality >= 0 ? inv.CountItems(name, quality, matchWorldLevel) : ChestIndex.Count(inv, name, matchWorldLevel);
            }
            for (int i = 0; i < _remote.Count; i++)
            {
                Container c = _remote[i];
                if (c == null || !Readable(c)) continue;
                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                total += quality >= 0 ? inv.CountItems(name, quality, matchWorldLevel) : ChestIndex.Count(inv, name, matchWorldLevel);
            }
            _counts[key] = total;
            return total;
        }

        /// <summary>
        /// Returns the first match from the nearest cached chest, then from readable remote chests,
        /// or null. The item belongs to that chest's inventory.
        /// </summary>
        public static ItemDrop.ItemData FindItem(string name, int quality, bool isPrefabName)
        {
            foreach (Container c in Chests(false))
            {
                if (c == null || c.GetInventory() == null) continue;
                ItemDrop.ItemData it = c.GetInventory().GetItem(name, quality, isPrefabName);
                if (it != null) return it;
            }
            for (int i = 0; i < _remote.Count; i++)
            {
                Container c = _remote[i];
                if (c == null || !Readable(c) || c.GetInventory() == null) continue;
                ItemDrop.ItemData it = c.GetInventory().GetItem(name, quality, isPrefabName);
                if (it != null) return it;
            }
            return null;
        }

        /// <summary>
        /// Unlike Usable, this accepts chests owned by another online peer as long as they are not
        /// Busy. That is enough for counting and reading but not for removal.
        /// </summary>
        private static bool Readable(Container c)
        {
            ZNetView nv = NView(c);
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null) return false;
            return !Busy(c, nv, c.GetComponentInParent<Vagon>(), c.GetComponentInParent<Ship>());
        }

        /// <summary>
        /// Pass 0 uses the cached list, pass 1 forces a rescan, and pass 2 uses _remote with
        /// remoteOk set. Each pass iterates a copy because Chests and Allowed modify these lists.
        /// For example, to take 10 when chest A holds 6 and chest B holds 9, it takes 6 from A and
        /// then 4 from B. It returns the amount actually removed.
        /// </summary>
        public static int Remove(string name, int amount, int quality, bool worldLevelBased)
        {
            if (amount <= 0) return 0;
            int left = amount;
            long player = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
            for (int sweep = 0; sweep < 3 && left > 0; sweep++)
            {
                List<Container> pool = sweep == 0 ? Chests(false) : (sweep == 1 ? Chests(true) : _remote);
                foreach (Container c in new List<Container>(pool))
                {
                    if (left <= 0) break;
                    if (c == null) continue;
                    try
                    {
                        ZNetView nv = NView(c);
                        if (nv == null || !nv.IsValid()) continue;
                        if (!(bool)F_inUse.GetValue(c)) M_load.Invoke(c, null);
                        Inventory inv = c.GetInventory();
                        int have = inv.CountItems(name, quality, worldLevelBased);
                        if (have <= 0) continue;
                        if (!Allowed(c, player, c.transform.position, sweep == 2)) continue;
                        // A chest whose ownership cannot be taken immediately is skipped, and a
                        // later pass may try it again.
                        if (!nv.IsOwner()) nv.ClaimOwnership();
                        if (!nv.IsOwner()) continue;
                        int take = Mathf.Min(have, left);
                        inv.RemoveItem(name, take, quality, worldLevelBased);
                        int now = inv.CountItems(name, quality, worldLevelBased);
                        // Subtracts the measured drop rather than take, so a partial removal still
                        // leaves the correct remainder. Max keeps the result from going negative.
                        left -= Mathf.Max(0, have - now);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("상자에서 제작: 꺼내기 실패 " + c.name + ": " + ex.Message);
                    }
                }
            }
            // Lets the next Count see the reduced stock.
            Invalidate();
            if (left > 0) Plugin.Log.LogWarning("상자에서 제작: " + name + " " + left + "개를 찾지 못했습니다 (그사이 상자 내용이 바뀜).");
            return amount - left;
        }

        /// <summary>
        /// The same call as Inventory.CountItems, with the inventory passed first. Inventories
        /// other than the local player's get the plain count.
        /// </summary>
        public static int CountItems(Inventory inv, string name, int quality, bool matchWorldLevel)
        {
            if (Override != null && IsLocalInventory(inv)) return Override.Count(name, quality, matchWorldLevel);
            int n = inv.CountItems(name, quality, matchWorldLevel);
            if (Active && IsLocalInventory(inv)) n += Count(name, quality, matchWorldLevel);
            return n;
        }

        public static bool HaveItem(Inventory inv, string name, bool matchWorldLevel)
        {
            if (Override != null && IsLocalInventory(inv)) return Override.Have(name, matchWorldLevel);
            if (inv.HaveItem(name, matchWorldLevel)) return true;
            // Falls back to the chests with quality -1, so any quality counts.
            return Active && IsLocalInventory(inv) && Count(name, -1, matchWorldLevel) > 0;
        }

        public static ItemDrop.ItemData GetItem(Inventory inv, string name, int quality, bool isPrefabName)
        {
            if (Override != null && IsLocalInventory(inv)) return Override.Get(name, quality, isPrefabName);
            ItemDrop.ItemData item = inv.GetItem(name, quality, isPrefabName);
            // The chests are searched only when the local inventory has no match.
            if (item == null && Active && IsLocalInventory(inv)) item = FindItem(name, quality, isPrefabName);
            return item;
        }

        /// <summary>
        /// Removes from the player's own inventory first and takes the rest from chests. For
        /// example, with an amount of 5 and 3 carried, it removes 3 from the player and passes 2 to
        /// Remove.
        /// </summary>
        public static void RemoveItem(Inventory inv, string name, int amount, int itemQuality, bool worldLevelBased)
        {
            if (Override != null && IsLocalInventory(inv)) { Override.Remove(name, amount, itemQuality, worldLevelBased); return; }
            if (!Active || !IsLocalInventory(inv)) { inv.RemoveItem(name, amount, itemQuality, worldLevelBased); return; }
            int mine = Mathf.Min(inv.CountItems(name, itemQuality, worldLevelBased), amount);
            if (mine > 0) inv.RemoveItem(name, mine, itemQuality, worldLevelBased);
            int rest = amount - mine;
            if (rest > 0) Remove(name, rest, itemQuality, worldLevelBased);
        }

        public static readonly HashSet<string> PatchedSites = new HashSet<string>();

        /// <summary>
        /// Harmony transpiler helper that maps each enabled Inventory method to its wrapper here.
        /// Every matching call in the method body is rewritten, and the warning fires only when
        /// none matched.
        /// </summary>
        public static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> instructions, string where, bool count, bool have, bool get, bool remove)
        {
            var map = new Dictionary<MethodInfo, MethodInfo>();
            if (count) map[V_Count] = AccessTools.Method(typeof(CraftChests), "CountItems");
            if (have) map[V_Have] = AccessTools.Method(typeof(CraftChests), "HaveItem");
            if (get) map[V_Get] = AccessTools.Method(typeof(CraftChests), "GetItem");
            if (remove) map[V_Remove] = AccessTools.Method(typeof(CraftChests), "RemoveItem");
            int done = 0;
            var list = new List<CodeInstruction>(instructions);
            foreach (var i in list)
                foreach (var kv in map)
                    if (kv.Key != null && i.Calls(kv.Key)) { i.opcode = System.Reflection.Emit.OpCodes.Call; i.operand = kv.Value; done++; break; }
            if (done == 0) Plugin.Log.LogWarning("상자에서 제작: " + where + " 에서 바꿀 호출을 찾지 못했습니다.");
            else PatchedSites.Add(where);
            return list;
        }

        /// <summary>
        /// Exact overloads are chosen by parameter types. A lookup that fails gives null, and
        /// Replace skips it.
        /// </summary>
        private static readonly MethodInfo V_Count = AccessTools.Method(typeof(Inventory), "CountItems", new Type[] { typeof(string), typeof(int), typeof(bool) });

        private static readonly MethodInfo V_Have = AccessTools.Method(typeof(Inventory), "HaveItem", new Type[] { typeof(string), typeof(bool) });

        private static readonly MethodInfo V_Get = AccessTools.Method(typeof(Inventory), "GetItem", new Type[] { typeof(string), typeof(int), typeof(bool) });

        private static readonly MethodInfo V_Remove = AccessTools.Method(typeof(Inventory), "RemoveItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) });

        /// <summary>
        /// NView uses reflection when this getter is null.
        /// </summary>
        private static readonly Func<Container, ZNetView> G_nview = Fast.Getter<Container, ZNetView>(F_nview);
    }

    // 제작하거나 건물을 놓기 직전에 상자 재고를 다시 센다.
    [HarmonyPatch]
    internal static class Patch_CraftChests_FreshCount
    {
        /// <summary>
        /// Patches crafting and piece placement, and yields only the methods that are found.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            MethodBase c = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
            if (c != null) yield return c;
            c = AccessTools.Method(typeof(Player), "TryPlacePiece");
            if (c != null) yield return c;
        }

        /// <summary>
        /// Clears only the count cache and keeps the chest list.
        /// </summary>
        static void Prefix() { CraftChests.Invalidate(); }
    }
}
