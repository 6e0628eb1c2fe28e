using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Farm.Plant
{
    internal enum Status { Valid, Invalid, Blocked, NoSpace, NoSun, NotCultivated, WrongBiome, TooHot, TooCold, NoAttachPiece, LackResources }
    internal enum HarvestStyle { LikeResources, AllResources }
    internal enum ReplantStyle { HarvestedCrop, SelectedCrop }
    internal enum GridSnappingStyle { Intelligent }

    internal static class PlantModule
    {
        public static PlantConfig Cfg;
        /// <summary>Set once Init has bound the settings; the patches are applied only then.</summary>
        public static bool Enabled => Cfg != null;
        /// <summary>Plant and pickable pieces by prefab name.</summary>
        public static readonly Dictionary<string, GameObject> PrefabRefs = new Dictionary<string, GameObject>();
        public static readonly List<PickableDB> PickableRefs = new List<PickableDB>();
        private static int _prefabCount = -1;

        public static void Init(ConfigFile config, ServerSync sync)
        {
            if (Cfg != null) return;
            Cfg = new PlantConfig(config, sync);
            BuildTables();
        }

        public static void Update()
        {
            if (Cfg == null) return;
            BuildTables();
            BulkHarvest.Update();
            PlacementController.Update();
        }

        /// <summary>
        /// The plant and pickable pieces of the scene's prefabs, and the replant entry of each crop.
        /// The scene registers its prefabs after the plug-ins load, so new prefabs are picked up when
        /// its list grows; a prefab already listed is kept as it is.
        /// </summary>
        private static void BuildTables()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs.Count == _prefabCount) return;
            _prefabCount = scene.m_prefabs.Count;
            foreach (GameObject go in scene.m_prefabs)
            {
                if (go == null || go.GetComponent<Piece>() == null || !ModUtils.IsPlantOrPickable(go) || PrefabRefs.ContainsKey(go.name)) continue;
                PrefabRefs[go.name] = go;
                global::Plant plant = go.GetComponent<global::Plant>();
                if (plant == null) PickableRefs.Add(new PickableDB(go.name));
                else if (!ModUtils.IsSapling(plant)) new ReplantDB(go);
            }
            PickableDB.InitPickableSpacingConfig();
        }
    }

    internal static class ModUtils
    {
        /// <summary>The local player holds a build tool whose pieces include a plant or pickable.</summary>
        public static bool HoldingCultivator
        {
            get
            {
                ItemDrop.ItemData item = Reflect.GetRightItem(Player.m_localPlayer);
                PieceTable table = item != null ? item.m_shared.m_buildPieces : null;
                return table != null && table.m_pieces.Exists(IsPlantOrPickable);
            }
        }

        public static bool IsPlantOrPickable(GameObject go) =>
            go != null && (go.GetComponent<global::Plant>() != null || go.GetComponent<Pickable>() != null);

        /// <summary>A plant that grows into no pickable (a tree sapling).</summary>
        public static bool IsSapling(global::Plant plant) =>
            plant.m_grownPrefabs.Length == 0 || plant.m_grownPrefabs[0] == null || plant.m_grownPrefabs[0].GetComponent<Pickable>() == null;

        /// <summary>Other pickables and beehives within the harvest radius (only the same kind with LikeResources).</summary>
        public static List<Interactable> FindResourcesInRadius(GameObject go)
        {
            List<Interactable> found = new List<Interactable>();
            Interactable self = go.GetComponentInParent<Interactable>();
            Vector3 at = self is Component sc ? sc.transform.position : go.transform.position;
            string kind = self is Component k ? Utils.GetPrefabName(k.gameObject) : null;
            foreach (Collider c in Physics.OverlapSphere(at, PlantModule.Cfg.HarvestRadius, ~0))
            {
                Component r = c.GetComponentInParent<Pickable>();
                if (r == null) r = c.GetComponentInParent<Beehive>();
                if (r == null || ReferenceEquals(r, self) || found.Contains((Interactable)r)) continue;
                if (PlantModule.Cfg.HarvestStyle == HarvestStyle.LikeResources && Utils.GetPrefabName(r.gameObject) != kind) continue;
                found.Add((Interactable)r);
            }
            return found;
        }

        /// <summary>
        /// Grid step of a piece: a pickable's harvest radius; a plant's grow diameter plus the extra
        /// spacing. Unless the spacing is minimized, every crop (or every sapling) uses the widest
        /// of its kind, so their grids line up.
        /// </summary>
        public static float GetPieceSpacing(GameObject go)
        {
            global::Plant plant = go.GetComponent<global::Plant>();
            if (plant == null)
            {
                Piece piece = go.GetComponent<Piece>();
                return piece != null ? piece.m_harvestRadius : PlantModule.Cfg.DefaultGridSpacing;
            }
            bool sapling = IsSapling(plant);
            float r = plant.m_growRadius;
            if (!PlantModule.Cfg.MinimizeGridSpacing)
            {
                foreach (GameObject p in PlantModule.PrefabRefs.Values)
                {
                    global::Plant other = p != null ? p.GetComponent<global::Plant>() : null;
                    if (other != null && IsSapling(other) == sapling) r = Mathf.Max(r, other.m_growRadius);
                }
            }
            return r * 2f + (sapling ? PlantModule.Cfg.ExtraSaplingSpacing : PlantModule.Cfg.ExtraCropSpacing);
        }
    }

    /// <summary>Grid alignment is Convenience's (its hold and toggle keys).</summary>
    internal static class GridGate
    {
        public static bool Aligning() => Meldador.Convenience.PlayerModule.GridOn != null && Meldador.Convenience.Grid.IsAligning;
    }

    internal static class KeyHintPatches
    {
        /// <summary>Input path → the game button bound to it.</summary>
        public static readonly Dictionary<string, string> InputBindingPathToButtonDefNames = new Dictionary<string, string>();
        private static string _modifier;

        public static string KeyboardHarvestModifierKeyLocalized
        {
            get { if (_modifier == null) UpdateKeyHintText(); return _modifier; }
        }

        /// <summary>
        /// The modifier key as shown: the key token of the game button bound to it, else its key name.
        /// </summary>
        public static void UpdateKeyHintText()
        {
            KeyCode key = PlantModule.Cfg.KeyboardHarvestModifierKey;
            string path = Reflect.KeyCodeToPath(key);
            if (path != null && InputBindingPathToButtonDefNames.TryGetValue(path, out string button)) _modifier = "$KEY_" + button;
            else _modifier = (path != null ? Reflect.MapKeyFromPath(path) : null) ?? key.ToString();
        }

        // 작물·채집물 마우스오버: 범위 수확 키 안내와 수확 뒤 다시 심을 작물.
        [HarmonyPatch(typeof(Pickable), "GetHoverText")]
        private static class PickableHoverTextPatch
        {
            private static bool Prepare() => PlantModule.Enabled;

            private static void Postfix(Pickable __instance, ref string __result)
            {
                if (__instance.GetPicked()) return;
                PlantConfig cfg = PlantModule.Cfg;
                if (HoverText.ShouldShowHints())
                    __result += Reflect.Localize(HoverText.BuildAreaHint("수확"));
                if (cfg.ModActive && cfg.ShowHoverReplantHint && cfg.ReplantOnHarvest
                    && ReplantDB.Registry.TryGetValue(Utils.GetPrefabName(__instance.gameObject), out ReplantDB db)
                    && PlantModule.PrefabRefs.TryGetValue(db.PlantName, out GameObject crop))
                    __result += Reflect.Localize("\n다시 심기: " + crop.GetComponent<Piece>().m_name);
            }
        }
    }
}
