/*
 * Lets a harvest act on every resource in range and replants crops that were picked. BulkHarvest
 * queues interactions and runs them on the next Update, first marking an unpicked Pickable whose
 * prefab ReplantDB knows. The Harmony postfix on Pickable.Interact consumes that mark and, if the
 * pick took, HarvestState plants a crop at the same spot and rotation.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Farm.Plant
{
    /// <summary>범위 수확: 보조키를 누른 채 수확하면 반경 안의 자원을 다음 프레임에 같은 방식으로 수확한다.</summary>
    internal static class BulkHarvest
    {
        private struct Job
        {
            public Interactable target;
            public Player player;
            public bool hold, alt, replant;
        }

        private static readonly Queue<Job> _queue = new Queue<Job>();

        public static void Enqueue(Interactable target, Player player, bool hold, bool alt, bool replant) =>
            _queue.Enqueue(new Job { target = target, player = player, hold = hold, alt = alt, replant = replant });

        public static void Update()
        {
            // The whole queue is drained in one call.
            while (_queue.Count > 0)
            {
                Job j = _queue.Dequeue();
                // Unity's null: the target may have gone since it was queued.
                if (!(j.target is Component c) || c == null || j.player == null) continue;
                // Only a Pickable not yet picked and known to ReplantDB is marked, by instance id,
                // before it is interacted with.
                if (j.replant && j.target is Pickable p && !p.GetPicked() && ReplantDB.Registry.ContainsKey(Utils.GetPrefabName(p.gameObject)))
                    HarvestState.Add(p.GetInstanceID());
                j.target.Interact(j.player, j.hold, j.alt);
            }
        }
    }

    /// <summary>수확 시 다시 심기: 기록해 둔 작물이 수확되면 그 자리에 작물을 다시 심는다(재료가 있을 때).</summary>
    internal static class HarvestState
    {
        private static readonly HashSet<int> _pending = new HashSet<int>();

        public static void Add(int id) => _pending.Add(id);

        private static void Replant(Pickable picked, Player p)
        {
            if (p == null || !ReplantDB.Registry.TryGetValue(Utils.GetPrefabName(picked.gameObject), out ReplantDB db)) return;
            string name = db.PlantName;
            string selected = PlacementState.LastSelectedPlantName;
            // SelectedCrop swaps in the crop last chosen with the cultivator, when a prefab for it
            // is known.
            if (PlantModule.Cfg.ReplantStyle == ReplantStyle.SelectedCrop && selected != null && PlantModule.PrefabRefs.ContainsKey(selected)) name = selected;
            if (!PlantModule.PrefabRefs.TryGetValue(name, out GameObject prefab)) return;
            Piece piece = prefab.GetComponent<Piece>();
            bool free = Reflect.NoPlacementCost(p);
            // Outside a no-cost mode the player needs the materials, and they are taken only after
            // the piece is placed.
            if (!free && !p.HaveRequirements(piece, Player.RequirementMode.CanBuild))
            {
                p.Message(MessageHud.MessageType.TopLeft, "다시 심을 재료가 없습니다: " + piece.m_name);
                return;
            }
            p.PlacePiece(piece, picked.transform.position, picked.transform.rotation);
            if (!free) p.ConsumeResources(piece.m_resources, 0, -1, 1);
        }

        [HarmonyPatch(typeof(Pickable), "Interact")]
        private static class PickableInteractPatch
        {
            private static bool Prepare() => PlantModule.Enabled;

            private static void Postfix(Pickable __instance, Humanoid user)
            {
                // Remove runs first, so a mark is used up by the first interaction even when
                // nothing was picked.
                if (!_pending.Remove(__instance.GetInstanceID()) || !__instance.GetPicked()) return;
                try { Replant(__instance, user as Player); }
                catch (System.Exception e) { Plugin.Log.LogWarning("다시 심기: " + e.Message); }
            }
        }
    }
}
