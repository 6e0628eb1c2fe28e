/*
 * Teaches the local player items stored in base chests, and reroutes a mouse check while an item
 * is dragged. Learn runs at most once every three seconds. It takes the base cluster around the
 * player and the chests BaseArea lists for it, and skips chests the player cannot access. It
 * gathers each item name missing from the player's known-material set and calls AddKnownItem once
 * per new name. LearnSample does the same for one item. The transpiler replaces each
 * ZInput.GetMouseButton(int) call in InventoryGui.UpdateItemDrag with InvClicks.RightCancel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// 기지 상자에 든 아이템을 알게 된 재료로 등록한다.
    /// </summary>
    internal static class ChestKnowledge
    {
        /// <summary>
        /// When the reflected method is missing this is null, and Learn then treats every chest as
        /// accessible.
        /// </summary>
        private static readonly Func<Container, long, bool> CheckAccess =
            Fast.Method<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) }));
        private static readonly Func<Player, HashSet<string>> G_known =
            Fast.Getter<Player, HashSet<string>>(AccessTools.Field(typeof(Player), "m_knownMaterial"));
        /// <summary>
        /// These are shared scratch collections, cleared at both the start and the end of each
        /// Learn pass.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> _new = new List<ItemDrop.ItemData>();
        private static readonly HashSet<string> _seen = new HashSet<string>();
        private static float _next;

        /// <summary>3초마다 내가 있는 기지의 열 수 있는 상자를 훑어 처음 보는 아이템을 등록한다.</summary>
        public static void Learn()
        {
            Player p = Player.m_localPlayer;
            if (p == null || G_known == null || Time.time < _next) return;
            // The timer moves before the remaining checks, so a pass that finds no cluster or no
            // known set still waits another three seconds.
            _next = Time.time + 3f;

            HashSet<string> known = G_known(p);
            if (known == null) return;
            List<Vector3> cluster = BaseArea.Cluster(p.transform.position);
            if (cluster.Count == 0) return;
            List<Container> chests = BaseArea.Chests(cluster);
            long id = p.GetPlayerID();

            _new.Clear();
            _seen.Clear();
            for (int i = 0; i < chests.Count; i++)
            {
                Container box = chests[i];
                if (box == null) continue;
                if (CheckAccess != null && !CheckAccess(box, id)) continue;
                Inventory inv = box.GetInventory();
                if (inv == null) continue;
                List<ItemDrop.ItemData> items = inv.GetAllItems();
                for (int k = 0; k < items.Count; k++)
                {
                    ItemDrop.ItemData it = items[k];
                    if (it == null || it.m_shared == null) continue;
                    string name = it.m_shared.m_name;
                    // Unknown names are queued with their first item instance only, so wood found
                    // in two chests is added once.
                    if (!known.Contains(name) && _seen.Add(name)) _new.Add(it);
                }
            }
            for (int i = 0; i < _new.Count; i++)
            {
                // A throw for one item is swallowed so the remaining new items are still added.
                try { p.AddKnownItem(_new[i]); }
                catch { }
            }
            _new.Clear();
            _seen.Clear();
        }

        public static void LearnSample(ItemDrop.ItemData it)
        {
            Player p = Player.m_localPlayer;
            if (p == null || it == null || it.m_shared == null || G_known == null) return;
            HashSet<string> known = G_known(p);
            if (known == null || known.Contains(it.m_shared.m_name)) return;
            try { p.AddKnownItem(it); }
            catch { }
        }
    }

    /// <summary>아이템을 들고 있을 때 우클릭 취소 판정을 InvClicks.RightCancel 로 바꾼다.</summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    internal static class P_InvClicks_UpdateItemDrag
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins)
        {
            MethodInfo get = AccessTools.Method(typeof(ZInput), "GetMouseButton", new Type[] { typeof(int) });
            MethodInfo mine = AccessTools.Method(typeof(InvClicks), "RightCancel");
            int n = 0;
            foreach (CodeInstruction ci in ins)
            {
                if (get != null && (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && ci.operand as MethodInfo == get)
                {
                    n++;
                    // Labels move to the replacement so jumps that targeted the original call
                    // still land here. The argument already pushed for GetMouseButton stays on the
                    // stack for RightCancel.
                    yield return new CodeInstruction(OpCodes.Call, mine).MoveLabelsFrom(ci);
                    continue;
                }
                yield return ci;
            }
            if (n == 0) Plugin.Log.LogWarning("인벤토리 조작: 우클릭 들기 취소 처리를 찾지 못했습니다 (게임 업데이트?)");
        }
    }
}
