/*
 * Pools crafting materials from the local player's inventory and a fixed list of chests, so that
 * recipe counts, lookups and removals can span both. Reindex builds two indexes keyed by item
 * name: one of usable player items, and one of chest items paired with their inventory. Setting
 * Dirty makes the next query rebuild them through Fresh. The static Strict flag limits chest items
 * to containers that ContainerAccess.StillOwned reports as owned, while ChestsToAcquire lists
 * chests that are not owned yet but would cover a recipe's shortfall. Remove takes from the player
 * first, then from owned chests, and reindexes afterwards.
 */
using System;
using System.Collections.Generic;
using Meldador.Convenience;
using UnityEngine;

namespace Meldador.Storage
{
    internal sealed class MaterialPool : CraftChests.IMaterialSource
    {
        /// <summary>
        /// Chest list given at construction. It may be null, and then only the player's inventory
        /// is indexed.
        /// </summary>
        private readonly List<Container> _chests;
        /// <summary>
        /// Usable player items keyed by m_shared.m_name. The lists survive Reindex calls and are
        /// only emptied.
        /// </summary>
        private readonly Dictionary<string, List<ItemDrop.ItemData>> _inv
            = new Dictionary<string, List<ItemDrop.ItemData>>();
        /// <summary>
        /// Chest items keyed by m_shared.m_name, each paired with the inventory it was read from so
        /// that Ok and Remove can tell which chest holds it.
        /// </summary>
        private readonly Dictionary<string, List<KeyValuePair<Inventory, ItemDrop.ItemData>>> _chest
            = new Dictionary<string, List<KeyValuePair<Inventory, ItemDrop.ItemData>>>();
        /// <summary>
        /// Filled during Reindex for valid chests only. Ok under Strict and OwnedCount both reject
        /// an inventory that is missing here.
        /// </summary>
        private readonly Dictionary<Inventory, Container> _containerOf = new Dictionary<Inventory, Container>();
        /// <summary>
        /// Inventories the pool reads from. The constructor and Reindex add entries, and none are
        /// ever removed.
        /// </summary>
        private readonly HashSet<Inventory> _watched = new HashSet<Inventory>();
        /// <summary>
        /// Player inventory seen by the last Reindex that found a local player.
        /// </summary>
        private Inventory _playerInv;

        public int ChestCount { get; private set; }
        /// <summary>
        /// Set from outside when the indexed contents may be stale. The next query through Fresh
        /// then rebuilds the indexes.
        /// </summary>
        public bool Dirty;

        // 켜져 있는 동안 상자 재료는 아직 소유 중인 상자의 것만 센다.
        public static bool Strict;

        /// <summary>
        /// Watches each chest inventory up front, even before the chest passes
        /// ContainerAccess.IsValid, then builds the indexes at once.
        /// </summary>
        public MaterialPool(List<Container> chests)
        {
            _chests = chests;
            if (_chests != null)
            {
                foreach (Container c in _chests)
                {
                    Inventory i = c != null ? c.GetInventory() : null;
                    if (i != null)
                    {
                        _watched.Add(i);
                    }
                }
            }
            Reindex();
        }

        /// <summary>
        /// With Strict off, any chest inventory counts. With it on, the inventory must map to a
        /// container that is still owned.
        /// </summary>
        private bool Ok(Inventory inv)
        {
            if (!Strict)
            {
                return true;
            }
            Container c;
            return inv != null && _containerOf.TryGetValue(inv, out c) && ContainerAccess.StillOwned(c);
        }

        private void Fresh()
        {
            if (Dirty)
            {
                Reindex();
            }
        }

        /// <summary>
        /// Reports whether an inventory is one this pool reads from: the current local player's,
        /// the one from the last index, or a watched chest.
        /// </summary>
        public bool Concerns(Inventory inv)
        {
            if (inv == null)
            {
                return false;
            }
            Player p = Player.m_localPlayer;
            if (p != null && inv == p.GetInventory())
            {
                return true;
            }
            if (inv == _playerInv)
            {
                return true;
            }
            return _watched.Contains(inv);
        }

        /// <summary>
        /// Player items are left out when equipped, locked by SlotLocks or treated as slot items by
        /// Equip.Api. Chest items get no such filter.
        /// </summary>
        public static bool UsableInPlayer(ItemDrop.ItemData it)
        {
            if (it == null || it.m_equipped)
            {
                return false;
            }
            if (SlotLocks.IsLocked(it))
            {
                return false;
            }
            if (Equip.Api.IsSlotItem(it))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears Dirty first and empties the lists in place, so names keep their list objects.
        /// With no local player, both indexes stay empty and ChestCount stays 0.
        /// </summary>
        public void Reindex()
        {
            Dirty = false;
            foreach (List<ItemDrop.ItemData> l in _inv.Values)
            {
                l.Clear();
            }
            foreach (List<KeyValuePair<Inventory, ItemDrop.ItemData>> l in _chest.Values)
            {
                l.Clear();
            }
            // Past 2000 distinct names the dictionaries themselves are dropped, so empty entries
            // for names that no longer occur do not pile up.
            if (_inv.Count > 2000)
            {
                _inv.Clear();
            }
            if (_chest.Count > 2000)
            {
                _chest.Clear();
            }
            ChestCount = 0;

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            _playerInv = player.GetInventory();
            foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
            {
                if (!UsableInPlayer(it))
                {
                    continue;
                }
                List<ItemDrop.ItemData> l;
                if (!_inv.TryGetValue(it.m_shared.m_name, out l))
                {
                    l = _inv[it.m_shared.m_name] = new List<ItemDrop.ItemData>();
                }
                l.Add(it);
            }

            if (_chests == null)
            {
                return;
            }
            foreach (Container c in _chests)
            {
                // An invalid chest is skipped here but stays in _watched if the constructor added
                // it.
                if (!ContainerAccess.IsValid(c))
                {
                    continue;
                }
                Inventory inv = c.GetInventory();
                if (inv == null)
                {
                    continue;
                }
                _watched.Add(inv);
                _containerOf[inv] = c;
                // ChestCount counts only chests that passed IsValid and returned an inventory.
                ChestCount++;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    List<KeyValuePair<Inventory, ItemDrop.ItemData>> l;
                    if (!_chest.TryGetValue(it.m_shared.m_name, out l))
                    {
                        l = _chest[it.m_shared.m_name] = new List<KeyValuePair<Inventory, ItemDrop.ItemData>>();
                    }
                    l.Add(new KeyValuePair<Inventory, ItemDrop.ItemData>(inv, it));
                }
            }
        }

        /// <summary>
        /// A negative quality accepts any quality. With matchWorldLevel, the item's world level
        /// must be at least the game's current one. Empty stacks never match.
        /// </summary>
        private static bool Match(ItemDrop.ItemData it, int quality, bool matchWorldLevel)
        {
            if (quality >= 0 && it.m_quality != quality)
            {
                return false;
            }
            if (matchWorldLevel && it.m_worldLevel < Game.m_worldLevel)
            {
                return false;
            }
            return it.m_stack > 0;
        }

        /// <summary>
        /// Sums the stack sizes of matching player items with that name. A null or unknown name
        /// gives 0.
        /// </summary>
        public int InvCount(string name, int quality, bool mwl)
        {
            Fresh();
            int n = 0;
            List<ItemDrop.ItemData> l;
            if (name != null && _inv.TryGetValue(name, out l))
            {
                foreach (ItemDrop.ItemData it in l)
                {
                    if (Match(it, quality, mwl))
                    {
                        n += it.m_stack;
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Same sum over chest items, also filtered through Ok so that Strict drops chests no
        /// longer owned.
        /// </summary>
        public int BoxCount(string name, int quality, bool mwl)
        {
            Fresh();
            int n = 0;
            List<KeyValuePair<Inventory, ItemDrop.ItemData>> l;
            if (name != null && _chest.TryGetValue(name, out l))
            {
                foreach (KeyValuePair<Inventory, ItemDrop.ItemData> kv in l)
                {
                    if (Ok(kv.Key) && Match(kv.Value, quality, mwl))
                    {
                        n += kv.Value.m_stack;
                    }
                }
            }
            return n;
        }

        public int Count(string name, int quality, bool matchWorldLevel)
        {
            return InvCount(name, quality, matchWorldLevel) + BoxCount(name, quality, matchWorldLevel);
        }

        public bool Have(string name, bool matchWorldLevel)
        {
            // Quality -1 counts items of any quality.
            return Count(name, -1, matchWorldLevel) > 0;
        }

        // isPrefabName=true  : name 을 프리팹 이름으로 보고 m_dropPrefab 으로 찾는다
        // isPrefabName=false : name 을 아이템 이름으로 보고 m_shared.m_name 으로 찾는다
        public ItemDrop.ItemData Get(string name, int quality, bool isPrefabName)
        {
            // Returns the first matching item, with the player inventory before chests, and world
            // level always matched. The prefab-name path scans every indexed list, because the
            // indexes are keyed by item name and not by prefab name.
            Fresh();
            if (name == null)
            {
                return null;
            }
            if (!isPrefabName)
            {
                List<ItemDrop.ItemData> lp;
                if (_inv.TryGetValue(name, out lp))
                {
                    foreach (ItemDrop.ItemData it in lp)
                    {
                        if (Match(it, quality, true))
                        {
                            return it;
                        }
                    }
                }
                List<KeyValuePair<Inventory, ItemDrop.ItemData>> lc;
                if (_chest.TryGetValue(name, out lc))
                {
                    foreach (KeyValuePair<Inventory, ItemDrop.ItemData> kv in lc)
                    {
                        if (Ok(kv.Key) && Match(kv.Value, quality, true))
                        {
                            return kv.Value;
                        }
                    }
                }
                return null;
            }
            foreach (List<ItemDrop.ItemData> l in _inv.Values)
            {
                foreach (ItemDrop.ItemData it in l)
                {
                    if (it.m_dropPrefab != null && it.m_dropPrefab.name == name && Match(it, quality, true))
                    {
                        return it;
                    }
                }
            }
            foreach (List<KeyValuePair<Inventory, ItemDrop.ItemData>> l in _chest.Values)
            {
                foreach (KeyValuePair<Inventory, ItemDrop.ItemData> kv in l)
                {
                    if (Ok(kv.Key) && kv.Value.m_dropPrefab != null && kv.Value.m_dropPrefab.name == name
                        && Match(kv.Value, quality, true))
                    {
                        return kv.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lists chests that are not owned yet and whose contents would cover what owned sources
        /// lack for r at the given quality, times mult (at least 1). A null recipe or resource list
        /// gives an empty list.
        /// </summary>
        public List<Container> ChestsToAcquire(Recipe r, int quality, int mult)
        {
            List<Container> need = new List<Container>();
            if (r == null || r.m_resources == null)
            {
                return need;
            }
            Fresh();
            bool onlyOne = r.m_requireOnlyOneIngredient;
            int m = Math.Max(1, mult);

            // For a recipe that needs any one ingredient, nothing is needed if one requirement is
            // already covered. Otherwise the first requirement that owned stock plus unowned
            // chests would cover picks the chests, and if none can, the list stays empty.
            if (onlyOne)
            {
                foreach (Piece.Requirement req in r.m_resources)
                {
                    int n = Amount(req, quality, m, true);
                    if (n <= 0)
                    {
                        continue;
                    }
                    if (OwnedCount(req.m_resItem.m_itemData.m_shared.m_name) >= n)
                    {
                        return need;
                    }
                }
                foreach (Piece.Requirement req in r.m_resources)
                {
                    int n = Amount(req, quality, m, true);
                    if (n <= 0)
                    {
                        continue;
                    }
                    string name = req.m_resItem.m_itemData.m_shared.m_name;
                    int have = OwnedCount(name);
                    int fromChest = 0;
                    // fromChest sums only chests that are not owned, across all qualities, since
                    // CountItems takes no quality.
                    foreach (Container c in _chests ?? new List<Container>())
                    {
                        if (c == null || ContainerAccess.StillOwned(c))
                        {
                            continue;
                        }
                        Inventory inv = c.GetInventory();
                        if (inv != null)
                        {
                            fromChest += inv.CountItems(name);
                        }
                    }
                    if (have + fromChest >= n)
                    {
                        AddChestsFor(name, n, have, need);
                        return need;
                    }
                }
                return need;
            }

            // For ordinary recipes, each short requirement adds its own chests to the shared list.
            foreach (Piece.Requirement req in r.m_resources)
            {
                int n = Amount(req, quality, m, false);
                if (n <= 0)
                {
                    continue;
                }
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                int have = OwnedCount(name);
                if (have >= n)
                {
                    continue;
                }
                AddChestsFor(name, n, have, need);
            }
            return need;
        }

        /// <summary>
        /// Example: GetAmount 5, an extra 2 for a one-ingredient recipe and mult 3 give (5 + 2) * 3
        /// = 21. A null requirement or item gives 0, which callers skip.
        /// </summary>
        private static int Amount(Piece.Requirement req, int quality, int mult, bool onlyOne)
        {
            if (req == null || req.m_resItem == null)
            {
                return 0;
            }
            int amount = req.GetAmount(quality);
            if (onlyOne)
            {
                amount += Math.Max(0, req.m_extraAmountOnlyOneIngredient);
            }
            return amount * mult;
        }

        /// <summary>
        /// Counts each quality from 1 to 10 and returns the largest single-quality total, not the
        /// sum, so 4 at quality 1 and 3 at quality 2 give 4. Chest stacks count only in owned
        /// containers, whatever Strict says.
        /// </summary>
        private int OwnedCount(string name)
        {
            int best = 0;
            for (int q = 1; q <= 10; q++)
            {
                int have = InvCount(name, q, true);
                List<KeyValuePair<Inventory, ItemDrop.ItemData>> l;
                if (_chest.TryGetValue(name, out l))
                {
                    foreach (KeyValuePair<Inventory, ItemDrop.ItemData> kv in l)
                    {
                        Container c;
                        if (!Match(kv.Value, q, true) || !_containerOf.TryGetValue(kv.Key, out c) || !ContainerAccess.StillOwned(c))
                        {
                            continue;
                        }
                        have += kv.Value.m_stack;
                    }
                }
                if (have > best)
                {
                    best = have;
                }
            }
            return best;
        }

        /// <summary>
        /// Adds unowned chests that hold the item, in list order, until have reaches amount.
        /// Example: with amount 10, have 4 and chests holding 3, 0 and 5, the first is added (7),
        /// the empty one is skipped and the third is added (12).
        /// </summary>
        private void AddChestsFor(string name, int amount, int have, List<Container> need)
        {
            foreach (Container c in _chests ?? new List<Container>())
            {
                if (have >= amount)
                {
                    return;
                }
                if (c == null || ContainerAccess.StillOwned(c) || need.Contains(c))
                {
                    continue;
                }
                Inventory inv = c.GetInventory();
                if (inv == null)
                {
                    continue;
                }
                int here = inv.CountItems(name);
                if (here <= 0)
                {
                    continue;
                }
                need.Add(c);
                have += here;
            }
        }

        /// <summary>
        /// Takes from player items first, then from owned chests in _chests order, matching quality
        /// and optionally world level. It warns with the amount still missing and then reindexes,
        /// since indexed stacks may be gone. An early return for a non-positive amount or a null
        /// name skips the reindex.
        /// </summary>
        public void Remove(string name, int amount, int quality, bool worldLevelBased)
        {
            Fresh();
            if (amount <= 0 || name == null)
            {
                return;
            }
            int left = amount;

            Player player = Player.m_localPlayer;
            Inventory pinv = player != null ? player.GetInventory() : null;
            List<ItemDrop.ItemData> p;
            if (pinv != null && _inv.TryGetValue(name, out p))
            {
                // Iterates a copy because removing items can change what the index lists.
                // ContainsItem skips items that have left the inventory since indexing.
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(p))
                {
                    if (left <= 0)
                    {
                        break;
                    }
                    if (!Match(it, quality, worldLevelBased) || !pinv.ContainsItem(it))
                    {
                        continue;
                    }
                    // left only drops when RemoveItem reports success.
                    int take = Math.Min(it.m_stack, left);
                    if (pinv.RemoveItem(it, take))
                    {
                        left -= take;
                    }
                }
            }

            if (left > 0 && _chest.TryGetValue(name, out List<KeyValuePair<Inventory, ItemDrop.ItemData>> remaining))
            {
                remaining = new List<KeyValuePair<Inventory, ItemDrop.ItemData>>(remaining);
                foreach (Container c in _chests)
                {
                    if (left <= 0)
                    {
                        break;
                    }
                    // Only owned chests are drawn from here, whatever Strict says.
                    if (!ContainerAccess.StillOwned(c))
                    {
                        continue;
                    }
                    Inventory inv = c.GetInventory();
                    foreach (KeyValuePair<Inventory, ItemDrop.ItemData> kv in remaining)
                    {
                        if (left <= 0)
                        {
                            break;
                        }
                        if (kv.Key != inv)
                        {
                            continue;
                        }
                        ItemDrop.ItemData it = kv.Value;
                        if (!Match(it, quality, worldLevelBased) || !inv.ContainsItem(it))
                        {
                            continue;
                        }
                        int take = Math.Min(it.m_stack, left);
                        if (inv.RemoveItem(it, take))
                        {
                            left -= take;
                        }
                    }
                }
            }

            if (left > 0)
            {
                Plugin.Warn("제작: " + name + " " + left + "개를 찾지 못했습니다 (그사이 내용이 바뀜).");
            }
            Reindex();
        }
    }
}
