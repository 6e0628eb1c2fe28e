using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage
{
    /// <summary>
    /// Re-spreads the contents of a set of chests. Partial stacks are merged first. Each item type then gets slot quotas,
    /// with a chest's largest type homed there when possible. Misplaced stacks are moved to chests whose quota holds their
    /// type. The player inventory can serve as a temporary parking place when nothing else moves. Finally every chest is
    /// compacted and ordered.
    /// </summary>
    public static class Sorter
    {
        public class Result { public int Types; public int ChestsWithItems; public int Moves; public bool Partial; public int LeftInPlayer; }

        private class TypeInfo { public string Name; public int MaxStack; public int Units; public int ItemCount; public int SlotsNeeded; public int Remaining; public int FirstSeen; }

        private static string T(ItemDrop.ItemData it) { return it.m_shared.m_name; }

        private static int Capacity(Inventory inv) { return inv.GetWidth() * inv.GetHeight(); }

        /// <summary>Item slots of this type (unstacked entries, not units) in the inventory.</summary>
        private static int SlotsOf(Inventory inv, string type)
        {
            int n = 0;
            foreach (var it in inv.GetAllItems()) if (T(it) == type) n++;
            return n;
        }

        private static bool HasEmpty(Inventory inv) { return inv.GetAllItems().Count < Capacity(inv); }

        /// <summary>
        /// Tops up stackable items with later stacks of the same type in one container, in grid order. Returns the number
        /// of merges performed.
        /// </summary>
        private static int StackWithin(Inventory inv)
        {
            int moves = 0;
            var items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            // flat order, top row first.
            items.Sort((a, b) => { int c = a.m_gridPos.y.CompareTo(b.m_gridPos.y); return c != 0 ? c : a.m_gridPos.x.CompareTo(b.m_gridPos.x); });
            for (int i = 0; i < items.Count; i++)
            {
                var t = items[i];
                if (t.m_stack <= 0 || t.m_shared.m_maxStackSize <= 1) continue;
                for (int j = i + 1; j < items.Count && t.m_stack < t.m_shared.m_maxStackSize; j++)
                {
                    var s = items[j];
                    // The list is a snapshot, so entries already emptied or gone from the
                    // inventory are skipped.
                    if (s.m_stack <= 0 || !s.IsSameType(t) || !inv.ContainsItem(s)) continue;
                    int take = Math.Min(t.m_shared.m_maxStackSize - t.m_stack, s.m_stack);
                    if (take <= 0) continue;
                    int before = s.m_stack;
                    inv.MoveItemToThis(inv, s, take, t.m_gridPos.x, t.m_gridPos.y);
                    // Counted only when the source stack actually changed.
                    if (s.m_stack != before) moves++;
                }
            }
            return moves;
        }

        /// <summary>
        /// Lays out the container's items from the top-left in ByOrder order, grid positions only, and notifies the
        /// inventory if anything moved. Does nothing when the items don't fit the grid.
        /// </summary>
        private static void OrderWithin(Inventory inv)
        {
            var items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            if (items.Count < 2) return;
            // Clamped to 1 so the modulo and division below stay defined. With width 8, index 10
            // lands at (2,1).
            int width = Math.Max(1, inv.GetWidth());
            // More items than cells cannot be laid out one per cell, so the layout is left
            // untouched.
            if (items.Count > width * inv.GetHeight()) return;
            items.Sort(ByOrder);
            bool anyMoved = false;
            for (int i = 0; i < items.Count; i++)
            {
                var pos = new Vector2i(i % width, i / width);
                if (items[i].m_gridPos.x != pos.x || items[i].m_gridPos.y != pos.y)
                {
                    items[i].m_gridPos = pos;
                    anyMoved = true;
                }
            }
            // When the Changed method was not found, positions change without notification.
            if (!anyMoved || M_changed == null) return;
            // A failing notification is ignored. The new positions stay set.
            try { CallChanged(inv); }
            catch { }
        }

        private static readonly MethodInfo M_changed = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

        private static Action<Inventory, bool, bool> _changed;

        private static readonly Comparison<ItemDrop.ItemData> ByOrder = (a, b) =>
        {
            // A failing comparer counts as equal, so the remaining keys decide.
            int c; try { c = CraftSort.CompareItems(a, b); } catch { c = 0; }
            if (c != 0) return c;
            c = a.m_variant.CompareTo(b.m_variant);
            if (c != 0) return c;
            // Larger stacks come first. The old position is the last tie-break.
            c = b.m_stack.CompareTo(a.m_stack);
            if (c != 0) return c;
            c = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
            return c != 0 ? c : a.m_gridPos.x.CompareTo(b.m_gridPos.x);
        };

        /// <summary>Balanced distribution: StackWithin merges, per-type slot quotas (each chest's largest type homed first,
        /// then the rest by most units held), moves of misplaced stacks to their quota chests, then a final merge and
        /// ordering. Items parked in the player inventory while unblocking are moved back; what doesn't fit is counted as
        /// LeftInPlayer.</summary>
        public static Result Run(List<Inventory> chests, Inventory playerInv)
        {
            var result = new Result();
            // The order of this list drives scan order and every tie-break through IndexOf.
            var list = new List<Inventory>(chests);
            if (list.Count == 0) return result;

            // Pass 1: fill partials inside each chest so the balancing below works with the fewest fragments.
            foreach (var inv in list) result.Moves += StackWithin(inv);

            var types = new Dictionary<string, TypeInfo>();
            var at = new Dictionary<Inventory, Dictionary<string, int>>();
            int seen = 0;
            foreach (var inv in list)
            {
                var byType = at[inv] = new Dictionary<string, int>();
                foreach (var it in inv.GetAllItems())
                {
                    string name = T(it);
                    // MaxStack is clamped to at least 1 so the ceiling division below never
                    // divides by zero.
                    if (!types.TryGetValue(name, out var ti)) types[name] = ti = new TypeInfo { Name = name, MaxStack = Math.Max(1, it.m_shared.m_maxStackSize), FirstSeen = seen++ };
                    ti.Units += it.m_stack;
                    ti.ItemCount++;
                    byType.TryGetValue(name, out int u);
                    byType[name] = u + it.m_stack;
                }
            }
            if (types.Count == 0) return result;
            result.Types = types.Count;
            foreach (var ti in types.Values)
            {
                // one slot per item for unstackables, else ceil(units/max) plus one per extra variant, never more than the items held.
                ti.SlotsNeeded = ti.MaxStack <= 1 ? ti.ItemCount : Math.Min(ti.ItemCount, (ti.Units + ti.MaxStack - 1) / ti.MaxStack + CountVariants(list, ti.Name) - 1);
                ti.Remaining = ti.SlotsNeeded;
            }

            var allowed = new Dictionary<Inventory, Dictionary<string, int>>();
            // Static copy read by DeficitTypes during Unblock. It stays set only for this run and
            // is cleared before returning.
            _allowed = allowed;
            var free = new Dictionary<Inventory, int>();
            var typeCount = new Dictionary<Inventory, int>();
            foreach (var inv in list)
            {
                allowed[inv] = new Dictionary<string, int>();
                free[inv] = Capacity(inv);
                typeCount[inv] = 0;
            }
            // A grant of zero or fewer slots changes nothing. typeCount counts distinct types per
            // chest.
            Action<Inventory, TypeInfo, int> grant = (c, ti, slots) =>
            {
                if (slots > 0)
                {
                    allowed[c].TryGetValue(ti.Name, out int had);
                    if (had == 0) typeCount[c]++;
                    allowed[c][ti.Name] = had + slots;
                    free[c] -= slots;
                    ti.Remaining -= slots;
                }
            };

            // Home each type on the chest holding most of it, one type per chest, biggest holdings first.
            var pairs = new List<KeyValuePair<Inventory, TypeInfo>>();
            var pairUnits = new List<int>();
            foreach (var inv in list)
                foreach (var kv in at[inv])
                {
                    pairs.Add(new KeyValuePair<Inventory, TypeInfo>(inv, types[kv.Key]));
                    pairUnits.Add(kv.Value);
                }
            var order = new int[pairs.Count];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            // Biggest holdings first, then earlier chest in the list, then the type seen first,
            // which keeps the result deterministic.
            Array.Sort(order, (a, b) =>
            {
                int c = pairUnits[b].CompareTo(pairUnits[a]);
                if (c != 0) return c;
                c = list.IndexOf(pairs[a].Key).CompareTo(list.IndexOf(pairs[b].Key));
                if (c != 0) return c;
                return pairs[a].Value.FirstSeen.CompareTo(pairs[b].Value.FirstSeen);
            });
            var homed = new HashSet<string>();
            foreach (int i in order)
            {
                var chest = pairs[i].Key;
                var ti = pairs[i].Value;
                // Each chest homes at most one type and each type is homed at most once. A type is
                // marked homed even when the chest had no free slots to grant.
                if (!homed.Contains(ti.Name) && typeCount[chest] <= 0)
                {
                    grant(chest, ti, Math.Min(ti.Remaining, free[chest]));
                    homed.Add(ti.Name);
                }
            }

            var units = new List<TypeInfo>(types.Values);
            // Types still needing the most slots are placed first, with ties broken by first
            // appearance.
            units.Sort((a, b) => { int c = b.Remaining.CompareTo(a.Remaining); return c != 0 ? c : a.FirstSeen.CompareTo(b.FirstSeen); });
            for (int pass = 0; pass < 2; pass++)
                // first pass only into chests without any type yet, the second into any chest with room.
                foreach (var ti in units)
                    while (ti.Remaining > 0)
                    {
                        Inventory to = null;
                        foreach (var c in list)
                            if (free[c] > 0 && (pass != 0 || typeCount[c] <= 0))
                                if (to == null) to = c;
                                else
                                {
                                    at[c].TryGetValue(ti.Name, out var u1); at[to].TryGetValue(ti.Name, out var u2);
                                    // Prefers the chest already holding more units of this type,
                                    // then the one with more free slots. On a full tie the earlier
                                    // chest in the list wins.
                                    if (u1 > u2 || (u1 == u2 && free[c] > free[to])) to = c;
                                }
                        // No chest has room, so the rest of this type's slots stay unassigned.
                        // Otherwise each grant takes at least one slot, so the while loop ends.
                        if (to == null) break;
                        grant(to, ti, Math.Min(ti.Remaining, free[to]));
                    }

            Func<Inventory, string, int> quota = (c, t) => allowed[c].TryGetValue(t, out int a) ? a : 0;
            var homes = new Dictionary<string, List<Inventory>>();
            foreach (var inv in list)
                foreach (var kv in allowed[inv])
                {
                    if (!homes.TryGetValue(kv.Key, out var hl)) { hl = new List<Inventory>(); homes[kv.Key] = hl; }
                    hl.Add(inv);
                }

            var parked = new List<ItemDrop.ItemData>();
            int qround = 0, stuck = 0;
            while (qround++ < 400)
            {
                bool moved = false, misplaced = false;
                foreach (var src in list)
                {
                    Inventory from = src;
                    foreach (var it in new List<ItemDrop.ItemData>(from.GetAllItems()))
                        if (from.ContainsItem(it))
                        {
                            string name = T(it);
                            int q = quota(src, name);
                            // Every stack of a type counts as misplaced while the chest has no
                            // quota for it or holds more slots of it than its quota, not only the
                            // excess stacks.
                            if (q <= 0 || SlotsOf(from, name) > q)
                            {
                                misplaced = true;
                                if (homes.TryGetValue(name, out var dests))
                                    foreach (var dest in dests)
                                        if (!ReferenceEquals(dest, src) && from.ContainsItem(it))
                                        {
                                            // room is true only when the destination is under its
                                            // quota for this type and has an empty cell.
                                            bool room = SlotsOf(dest, name) < quota(dest, name) && HasEmpty(dest);
                                            if (ContainerAccess.Move(from, it, dest, it.m_stack, false, room) > 0) { result.Moves++; moved = true; }
                                        }
                            }
                        }
                }
                // Done once a full round finds nothing misplaced.
                if (!misplaced) break;
                if (!moved)
                {
                    // stuck is never reset on progress, so it caps the total of unproductive
                    // rounds. Past 150, or when Unblock finds no step, the result is marked
                    // Partial.
                    if (stuck++ > 150 || !Unblock(list, quota, playerInv, parked, ref result.Moves))
                    {
                        result.Partial = true;
                        break;
                    }
                }
            }
            // Hitting the round cap also marks the result Partial.
            if (qround >= 400) result.Partial = true;

            // bring parked items back: their quota chests first, then any chest.
            foreach (var it in parked)
            {
                // Parked entries that are no longer in the player inventory are skipped.
                if (!playerInv.ContainsItem(it)) continue;
                string name = T(it);
                if (homes.TryGetValue(name, out var dests))
                    foreach (var dest in dests)
                        if (playerInv.ContainsItem(it)) ContainerAccess.Move(playerInv, it, dest, it.m_stack, false, true);
                foreach (var c in list)
                    if (playerInv.ContainsItem(it)) ContainerAccess.Move(playerInv, it, c, it.m_stack, false, true);
                if (playerInv.ContainsItem(it)) { result.LeftInPlayer++; result.Partial = true; }
            }

            // Moves can leave partial stacks behind, so each chest is merged again before
            // ordering.
            foreach (var c in list) result.Moves += StackWithin(c);
            foreach (var c in list) OrderWithin(c);
            foreach (var inv in list) if (inv.GetAllItems().Count > 0) result.ChestsWithItems++;
            _allowed = null;
            return result;
        }

        private static void CallChanged(Inventory inv)
        {
            // The delegate is built once. If that fails, each later call goes through reflection.
            if (_changed == null)
                try { _changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(M_changed, null, true); }
                catch { _changed = (i, a, b) => M_changed.Invoke(i, new object[] { a, b }); }
            _changed(inv, false, false);
        }

        /// <summary>Re-sort one chest's contents in place: merge stacks, then order.</summary>
        public static void TidyOne(Inventory inv) { StackWithin(inv); OrderWithin(inv); }

        private static int CountVariants(List<Inventory> list, string name)
        {
            var ids = new HashSet<string>();
            foreach (var a in list) foreach (var it in a.GetAllItems()) if (T(it) == name) ids.Add(ContainerAccess.KeyOf(it));
            // Never below 1, so the "- 1" in the slot formula cannot push the need under
            // ceil(units/max).
            return Math.Max(1, ids.Count);
        }

        /// <summary>One step toward freeing a full chest that still lacks slots for its quota types: move one misplaced stack
        /// to the other chest with the most free slots, else park it in an empty slot of the player inventory.</summary>
        private static bool Unblock(List<Inventory> list, Func<Inventory, string, int> quota, Inventory playerInv, List<ItemDrop.ItemData> parked, ref int moves)
        {
            foreach (Inventory from in list)
            {
                // Only full chests that still lack slots for one of their quota types are worked
                // on.
                if (HasEmpty(from) || !HasDeficit(from, from, quota)) continue;
                foreach (var it in new List<ItemDrop.ItemData>(from.GetAllItems()))
                {
                    string name = T(it);
                    int q = quota(from, name);
                    if (q > 0 && SlotsOf(from, name) <= q) continue;
                    Inventory to = null; int best = 0;
                    foreach (var c in list)
                        if (!ReferenceEquals(c, from)) { int free = Capacity(c) - c.GetAllItems().Count; if (free > best) { to = c; best = free; } }
                    if (to != null && ContainerAccess.Move(from, it, to, it.m_stack, false, true) > 0) { moves++; return true; }
                    int ex, ey;
                    if (ContainerAccess.FindEmptySlot(playerInv, true, out ex, out ey))
                    {
                        playerInv.MoveItemToThis(from, it, it.m_stack, ex, ey);
                        // The object found in the target slot is what gets recorded as parked.
                        var dest = playerInv.GetItemAt(ex, ey);
                        if (dest != null) { parked.Add(dest); moves++; return true; }
                    }
                }
            }
            return false;
        }

        private static bool HasDeficit(Inventory inv, Inventory container, Func<Inventory, string, int> quota)
        {
            return DeficitTypes(inv, container, quota);
        }

        private static Dictionary<Inventory, Dictionary<string, int>> _allowed;

        private static bool DeficitTypes(Inventory inv, Inventory container, Func<Inventory, string, int> quota)
        {
            // Outside Run, or for a chest without quotas, there is never a deficit.
            if (_allowed == null || !_allowed.TryGetValue(inv, out Dictionary<string, int> types)) return false;
            foreach (var kv in types)
            {
                int q = kv.Value;
                if (q > 0 && SlotsOf(container, kv.Key) < q) return true;
            }
            return false;
        }
    }
}
