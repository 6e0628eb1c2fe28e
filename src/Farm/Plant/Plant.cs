/*
 * Glue for the plant module. PickableDB applies or restores a configured harvest radius on each
 * pickable prefab. Patches on Player keep the placement rotation across ghost rebuilds and lay out
 * a ghost grid while a cultivator is held. The Interact patch marks pickables for replanting and
 * queues bulk harvests of nearby resources. The UpdatePlacement patch feeds drag-planting input
 * before vanilla runs and cleans up after it. Every patch class is gated by PlantModule.Enabled.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Farm.Plant
{
    /// <summary>
    /// Per-prefab record keyed by prefab name. The prefab is looked up again on each access, while
    /// the Piece is cached once found.
    /// </summary>
    sealed class PickableDB
    {
        public readonly string key;
        public GameObject Prefab =>
            PlantModule.PrefabRefs.TryGetValue(key, out var p) ? p : null;
        Piece piece;
        /// <summary>
        /// Only a non-null Piece is cached, so a missing prefab is looked up again on the next
        /// access.
        /// </summary>
        public Piece Piece =>
            piece != null ? piece :
            (piece = Prefab != null ? Prefab.GetComponent<Piece>() : null);

        public PickableDB(string k) { key = k; }

        // Vanilla harvest radius, cached before the first change.
        public float vanillaRadius = -1f;

        /// <summary>
        /// First call saves the prefab's radius, and later calls apply the configured spacing or
        /// put the saved value back. Example: vanilla 2 with spacing 0.5 sets 0.5, and turning the
        /// feature off restores 2.
        /// </summary>
        public static void InitPickableSpacingConfig()
        {
            // Nothing registered yet, so no radius is saved or changed.
            if (PlantModule.PrefabRefs.Count == 0) return;
            bool active = PlantModule.Cfg.PickableOn;
            foreach (var pd in PlantModule.PickableRefs)
            {
                var piece = pd.Piece;
                if (piece == null) continue;
                if (pd.vanillaRadius < 0) pd.vanillaRadius = piece.m_harvestRadius;
                piece.m_harvestRadius = active ? PlantModule.Cfg.PickableSpacing(pd.key) : pd.vanillaRadius;
            }
            // Rebuilds the local player's ghost so the new radius shows right away.
            if (Player.m_localPlayer) Reflect.SetupPlacementGhost(Player.m_localPlayer);
        }
    }

    sealed class GhostCache : MonoBehaviour
    {
        public Piece piece;
        public global::Plant plant;
        /// <summary>
        /// -1 marks a ghost that has never been updated.
        /// </summary>
        public int lastUpdatedVersion = -1;
        public void Init()
        {
            piece = GetComponent<Piece>();
            plant = GetComponent<global::Plant>();
        }
    }

    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    static class PlayerSetupPlacementGhostPatch
    {
        static bool Prepare() => PlantModule.Enabled;
        /// <summary>
        /// Written by the Prefix before vanilla rebuilds the ghost, and read back in the Postfix.
        /// </summary>
        static int placementRotation;

        static void Prefix(int ___m_placeRotation)
        {
            if (PlantModule.Cfg.ModActive && ModUtils.HoldingCultivator)
                placementRotation = ___m_placeRotation;
        }

        static void Postfix(GameObject ___m_placementGhost, ref int ___m_placeRotation)
        {
            if (PlacementController.IsPlanting) return;
            // Runs on every rebuild, even when the mod is inactive or no cultivator is held.
            GhostGrid.PrepareGhostPool(___m_placementGhost);
            if (PlantModule.Cfg.ModActive && ___m_placementGhost && ModUtils.HoldingCultivator)
            {
                // Reset the remembered plant selection when the ghost is rebuilt.
                PlacementState.LastSelectedPlantName = null;

                if (ModUtils.IsPlantOrPickable(___m_placementGhost))
                {
                    // Keep the rotation from before the ghost was rebuilt, then lay out the grid.
                    ___m_placeRotation = placementRotation;
                    GhostGrid.BuildGrid(___m_placementGhost);
                }
            }
        }
    }

    // Key hints for hover texts.
    static class HoverText
    {
        public static string CurrentModifierKey =>
            ZInput.GamepadActive ? "$KEY_AltKeys" : KeyHintPatches.KeyboardHarvestModifierKeyLocalized;

        public static bool ShouldShowHints() =>
            PlantModule.Cfg.ModActive && PlantModule.Cfg.EnableBulkHarvest
            && PlantModule.Cfg.ShowHoverKeyHints;

        public static string BuildAreaHint(string actionText)
        {
            // Example on gamepad: a line break, then "[$KEY_AltKeys + $KEY_Use]" in bold yellow,
            // then the action text and a fixed suffix.
            return "\n[<color=yellow><b>" + CurrentModifierKey + " + $KEY_Use</b></color>] " + actionText + " (범위)";
        }
    }

    [HarmonyPatch(typeof(Player), "Interact")]
    static class PlayerInteractPatch
    {
        static bool Prepare() => PlantModule.Enabled;
        static void Prefix(Player __instance, GameObject go, bool hold, bool alt, float ___m_lastHoverInteractTime)
        {
            var cfg = PlantModule.Cfg;
            bool active = cfg.ModActive && cfg.EnableBulkHarvest;
            // Continues if either bulk harvest or replant-on-harvest is enabled.
            if (!active && !cfg.ReplantOnHarvest) return;

            // Ignore invalid or in-motion interactions.
            if (__instance.InAttack() || __instance.InDodge() || (hold && Time.time - ___m_lastHoverInteractTime < 0.2f) || !go) return;
            var inter = go.GetComponentInParent<Interactable>();
            if (inter == null) return;

            bool altPressed = alt || ZInput.GetKey(cfg.KeyboardHarvestModifierKey, false);

            bool replant = cfg.ReplantOnHarvest && GridGate.Aligning();
            // Needs no modifier key. An unpicked pickable whose prefab name is registered is
            // marked by instance ID while grid aligning is on.
            if (replant && inter is Pickable p && !p.GetPicked() && ReplantDB.Registry.ContainsKey(Utils.GetPrefabName(p.gameObject)))
                HarvestState.Add(p.GetInstanceID());

            // Skip bulk processing for unrelated resources.
            if (!active || !altPressed || !(inter is Pickable || inter is Beehive)) return;

            // Queue every matching resource in radius.
            foreach (var target in ModUtils.FindResourcesInRadius(go))
                BulkHarvest.Enqueue(target, __instance, hold, alt, replant);
        }
    }

    // Drag-to-plant: handles input before the placement update and cleans up after it.
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    static class P_DragPlant_UpdatePlacement
    {
        static bool Prepare() => PlantModule.Enabled;
        /// <summary>
        /// Priority 600 runs this prefix ahead of default-priority (400) prefixes.
        /// </summary>
        [HarmonyPriority(600)]
        static void Prefix(Player __instance, bool takeInput)
        {
            if (__instance != Player.m_localPlayer) return;
            try { DragPlant.Input(__instance, takeInput); }
            catch (System.Exception e) { Plugin.Log.LogWarning("드래그 심기: " + e.Message); }
        }
        /// <summary>
        /// Runs whether or not UpdatePlacement threw, so cleanup always happens. The original
        /// exception is returned unchanged, and errors from After are swallowed.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception, Player __instance)
        {
            if (__instance == Player.m_localPlayer) { try { DragPlant.After(__instance); } catch { } }
            return __exception;
        }
    }

    /// <summary>
    /// Binds to the seven-parameter AddButton overload only.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), "AddButton",
        new System.Type[] { typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(float) })]
    static class ZInputAddButtonPatch
    {
        static bool Prepare() => PlantModule.Enabled;
        static void Prefix(string name, string path)
        {
            // Records which button name owns a binding path. A later registration of the same path
            // overwrites it, and null paths are skipped.
            if (path != null) KeyHintPatches.InputBindingPathToButtonDefNames[path] = name;
        }
    }
}
