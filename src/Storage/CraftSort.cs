/*
 * Builds sort keys for inventory items and for the crafting recipe list, and reorders the GUI's
 * available recipe rows in place. Difficulty comes from the fixed MatTier and StationTier tables
 * plus a recursive walk through each item's own recipe. The results are memoised per ObjectDB
 * instance, and EnsureCache wipes every memo when ObjectDB.instance changes. CompareItems orders
 * items by tab, guide order, category, set or tier, name and quality. Apply reads the recipe rows
 * through RecipePairs into pooled Key objects and gives set pieces a shared Unit tier. It then
 * sorts them with one of two comparisons, writes the rows back and repositions their
 * RectTransforms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage
{
    /// <summary>
    /// 질량 성장 티어(쉬운→어려운) + 제작 방식(임시드→이캔→불가) 정렬 키 계산.
    /// 카테고리별/필터 결과 레시피를 같은 키로 정렬하기 위해 분리하여 공유한다.
    /// </summary>
    internal static class CraftSort
    {
        /// <summary>원자재 프리팹 → 질량 성장 지표(아이템 성장 순서와 일치).</summary>
        private static readonly Dictionary<string, float> MatTier = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            { "Wood", 10 }, { "Stone", 10 }, { "Flint", 10 }, { "LeatherScraps", 10 },
            { "DeerHide", 10 }, { "Resin", 10 }, { "Feathers", 10 }, { "Raspberry", 10 },
            { "Mushroom", 10 }, { "Honey", 10 }, { "BoneFragments", 10 }, { "NeckTail", 10 },
            { "Dandelion", 10 }, { "RawMeat", 10 }, { "DeerMeat", 10 },

            { "HardAntler", 15 }, { "TrophyDeer", 10 }, { "TrophyBoar", 10 }, { "GreydwarfEye", 20 },
            { "Blueberries", 20 }, { "AncientSeed", 20 }, { "TrollHide", 21 },

            { "Coal", 21 }, { "Thistle", 21 }, { "CarrotSeeds", 21 }, { "Carrot", 21 },
            { "CopperOre", 21 }, { "TinOre", 21 }, { "Copper", 22 }, { "Tin", 22 }, { "Bronze", 23 },
            { "BronzeNails", 23 }, { "FineWood", 24 }, { "CryptKey", 25 },

            { "SurtlingCore", 24 }, { "BjornHide", 21 }, { "BjornMeat", 21 }, { "BjornPaw", 21 },
            { "MushroomYellow", 21 }, { "RoundLog", 25 },

            { "Guck", 31 }, { "Entrails", 31 }, { "Bloodbag", 31 }, { "Ooze", 31 }, { "Root", 31 },
            { "TurnipSeeds", 31 }, { "Turnip", 31 }, { "WitheredBone", 31 }, { "IronScrap", 31 },
            { "Iron", 32 }, { "IronNails", 32 }, { "Chain", 32 }, { "ElderBark", 33 }, { "Wishbone", 35 },

            { "SerpentScale", 37 }, { "SerpentMeat", 37 }, { "Chitin", 37 }, { "SilverOre", 41 },
            { "WolfPelt", 41 }, { "WolfFang", 41 }, { "Obsidian", 41 }, { "FreezeGland", 41 },
            { "OnionSeeds", 41 }, { "Onion", 41 }, { "WolfMeat", 41 }, { "WolfClaw", 41 },
            { "Silver", 42 }, { "Crystal", 42 }, { "JuteRed", 42 }, { "DragonEgg", 45 },
            { "DragonTear", 45 }, { "TrophyHatchling", 41 },

            { "Barley", 51 }, { "Flax", 51 }, { "BarleyFlour", 51 }, { "LoxPelt", 51 }, { "LoxMeat", 51 },
            { "Needle", 51 }, { "Tar", 51 }, { "GoblinTotem", 51 }, { "Cloudberry", 51 }, { "BlackMetalScrap", 51 },
            { "BlackMetal", 52 }, { "LinenThread", 52 }, { "YagluthDrop", 55 }, { "TrophyGoblin", 51 },

            { "Carapace", 61 }, { "Sap", 61 }, { "YggdrasilWood", 61 }, { "BlackMarble", 61 },
            { "ScaleHide", 61 }, { "BugMeat", 61 }, { "RoyalJelly", 61 }, { "Wisp", 61 },
            { "GiantBloodSack", 61 }, { "Softtissue", 62 }, { "BlackCore", 62 }, { "JuteBlue", 62 },
            { "Mandible", 62 }, { "Eitr", 63 }, { "QueenDrop", 65 },
            { "MushroomJotunPuffs", 61 }, { "MushroomMagecap", 61 }, { "DvergrNeedle", 62 },
            { "Bilebag", 61 },

            { "FlametalOre", 71 }, { "FlametalOreNew", 71 }, { "CharredBone", 71 }, { "AskHide", 71 },
            { "Blackwood", 71 }, { "Grausten", 71 }, { "Charredskull", 71 }, { "AsksvinMeat", 71 },
            { "Vineberry", 71 }, { "VineberrySeeds", 71 }, { "Fiddleheadfern", 71 }, { "SulfurStone", 71 },
            { "Flametal", 72 }, { "FlametalNew", 72 }, { "MoltenCore", 72 }, { "CelestialFeather", 72 },
            { "ProustitePowder", 72 }, { "CeramicPlate", 72 }, { "MorgenSinew", 72 }, { "MorgenHeart", 72 },
            { "BellFragment", 72 }, { "FaderDrop", 75 },
        };

        /// <summary>요구 제작대 프리팹 → 티어(제작대 종류 상승 보너스).</summary>
        private static readonly Dictionary<string, float> StationTier = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            { "piece_workbench", 10 },
            { "piece_cauldron", 22 }, { "forge", 22 },
            { "piece_stonecutter", 32 },
            { "piece_artisanstation", 45 }, { "blackforge", 61 }, { "piece_magetable", 61 },
            { "piece_preptable", 62 }, { "piece_MeadCauldron", 62 },
        };

        /// <summary>아이템 티어(재귀 계산) 캐시 — ObjectDB 바뀌면 초기화. 재귀 중단용 visiting 포함.</summary>
        private static readonly Dictionary<string, float> _tierCache = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the prefabs whose tier is being computed right now. Tier returns 0 for a prefab
        /// already in this set, so a cycle in the recipe graph ends instead of recursing forever.
        /// </summary>
        private static readonly HashSet<string> _visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The ObjectDB the caches below were filled for, compared by reference in EnsureCache.
        /// </summary>
        private static ObjectDB _cacheFor;
        /// <summary>SharedData → IKey 정적 캐시. ObjectDB 바뀌면 초기화.</summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, IKey> _ikeys = new Dictionary<ItemDrop.ItemData.SharedData, IKey>();
        /// <summary>handler 세트 이름별 최저 가공 티어 캐시(ObjectDB 바뀌면 초기화).</summary>
        private static readonly Dictionary<string, float> _setTier = new Dictionary<string, float>();
        /// <summary>Recipe 정렬 키(Group/G/Tab/Name/Tier/Part) 캐시(ObjectDB 바뀌면 초기화).</summary>
        private static readonly Dictionary<Recipe, RInfo> _rinfo = new Dictionary<Recipe, RInfo>();

        /// <summary>
        /// Returns a prefab's difficulty. The lookup order is the MatTier entry, then the memoised
        /// value, then the tier of the item's own quality-1 recipe. It returns 0 when there is no
        /// prefab, ItemDrop or recipe. It does not call EnsureCache itself, so callers must do that
        /// first.
        /// </summary>
        private static float Tier(string prefab)
        {
            // Null or empty names rate 0 and are never cached.
            if (string.IsNullOrEmpty(prefab)) return 0f;
            float t;
            // Listed materials are matched case-insensitively and are neither cached nor
            // recomputed.
            if (MatTier.TryGetValue(prefab, out t)) return t;
            if (_tierCache.TryGetValue(prefab, out t)) return t;
            // Add fails only if this prefab is already on the recursion path. That 0 is not cached
            // here; the outer call for the same prefab caches its own result.
            if (!_visiting.Add(prefab)) return 0f;
            t = 0f;
            // Any exception, for example when ObjectDB.instance is null, leaves t at 0. The prefab
            // is still removed from _visiting and cached.
            try
            {
                var itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
                var item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                var recipe = item != null ? ObjectDB.instance.GetRecipe(item.m_itemData) : null;
                // RecipeTier calls back into Tier for each ingredient, so an item rates as the
                // hardest link in its crafting chain. For example, a recipe at "forge" level 1
                // needing "Copper" (22) and "Tin" (22) gives 22.
                if (recipe != null) t = RecipeTier(recipe, 1);
            }
            catch { }
            _visiting.Remove(prefab);
            // Zero results are cached too, so a prefab without a recipe is not looked up again
            // until the ObjectDB changes.
            _tierCache[prefab] = t;
            return t;
        }

        /// <summary>제작법(조합) 난이도 = 요구 제작대 상승 + 비용 재료 최대 티어(최고 제작대 단일 지표).</summary>
        private static float RecipeTier(Recipe r, int quality)
        {
            // The station and the ingredients are not added together; the larger of the two wins.
            // For example, "piece_workbench" at level 3 gives 10 + 2 × 0.3 = 10.6, and adding an
            // "Iron" ingredient (32) raises the result to 32. With only "Wood" (10) the result
            // stays 10.6.
            float t = 0f;
            var st = r.GetRequiredStation(quality);
            if (st != null)
            {
                float ts;
                // A station missing from StationTier contributes 0 base but still gets the level
                // bonus.
                if (StationTier.TryGetValue(Utils.GetPrefabName(st.gameObject), out ts)) t = ts;
                // Max(0, …) keeps a required level of 0 or 1 from lowering the value.
                t += Mathf.Max(0, r.GetRequiredStationLevel(quality) - 1) * 0.3f;
            }
            if (r.m_resources != null)
                foreach (var req in r.m_resources)
                {
                    if (req == null || req.m_resItem == null) continue;
                    // Above quality 1, an ingredient counts if either its per-level or its base
                    // amount is positive. At quality 1 only the base amount matters, so
                    // upgrade-only ingredients do not raise a first craft's tier.
                    if (quality > 1 ? (req.m_amountPerLevel <= 0 && req.m_amount <= 0)
                                    : req.m_amount <= 0) continue;
                    t = Mathf.Max(t, Tier(Utils.GetPrefabName(req.m_resItem.gameObject)));
                }
            return t;
        }

        /// <summary>내장 카테고리 인덱스(타일바는 TabBar 위젯 사용; 주머니는 정렬 정책).</summary>
        internal static int Category(ItemDrop.ItemData.SharedData sh, out int sub)
        {
            // Categories with no subdivision leave sub at 0.
            sub = 0;
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // Weapon-like types split by skill. Pickaxes, woodcutting and fishing items
                    // move to category 5 beside torches and tools. Every other listed skill stays
                    // in 0 with sub 1–7 for melee, 10–11 for ranged and 20–21 for magic. Unlisted
                    // skills get sub 30, so they come after the listed weapon subgroups.
                    switch (sh.m_skillType)
                    {
                        case Skills.SkillType.Swords: sub = 1; return 0;
                        case Skills.SkillType.Knives: sub = 2; return 0;
                        case Skills.SkillType.Axes: sub = 3; return 0;
                        case Skills.SkillType.Clubs: sub = 4; return 0;
                        case Skills.SkillType.Spears: sub = 5; return 0;
                        case Skills.SkillType.Polearms: sub = 6; return 0;
                        case Skills.SkillType.Unarmed: sub = 7; return 0;
                        case Skills.SkillType.Bows: sub = 10; return 0;
                        case Skills.SkillType.Crossbows: sub = 11; return 0;
                        case Skills.SkillType.ElementalMagic: sub = 20; return 0;
                        case Skills.SkillType.BloodMagic: sub = 21; return 0;
                        case Skills.SkillType.Pickaxes: sub = 1; return 5;
                        case Skills.SkillType.WoodCutting: sub = 2; return 5;
                        case Skills.SkillType.Fishing: sub = 3; return 5;
                        default: sub = 30; return 0;
                    }
                case ItemDrop.ItemData.ItemType.Shield: return 1;
                case ItemDrop.ItemData.ItemType.Helmet: sub = 1; return 2;
                case ItemDrop.ItemData.ItemType.Chest: sub = 2; return 2;
                case ItemDrop.ItemData.ItemType.Legs: sub = 3; return 2;
                case ItemDrop.ItemData.ItemType.Hands: sub = 4; return 2;
                case ItemDrop.ItemData.ItemType.Shoulder: sub = 5; return 2;
                case ItemDrop.ItemData.ItemType.Utility: sub = 1; return 3;
                case ItemDrop.ItemData.ItemType.Trinket: sub = 2; return 3;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return 4;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return 5;
                case ItemDrop.ItemData.ItemType.Consumable:
                    // Consumables with any food, stamina or eitr value share category 6 with fish;
                    // the rest go to 8.
                    if (sh.m_food > 0 || sh.m_foodStamina > 0 || sh.m_foodEitr > 0) return 6;
                    return 8;
                case ItemDrop.ItemData.ItemType.Material: return 9;
                case ItemDrop.ItemData.ItemType.Fish: return 6;
                case ItemDrop.ItemData.ItemType.Trophy: return 11;
                // Unlisted item types fall into 10, between materials (9) and trophies (11).
                default: return 10;
            }
        }

        /// <summary>아이템의 난이도 티어(드롭 원본→그 제작법, 원본 없으면 직접 레시피).</summary>
        private static float ItemTier(ItemDrop.ItemData it)
        {
            // The drop prefab's name routes through Tier, which memoises. The direct-recipe
            // fallback below is not memoised here; KeyOf caches the key that holds it.
            string src = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
            if (!string.IsNullOrEmpty(src)) return Tier(src);
            try
            {
                var r = ObjectDB.instance.GetRecipe(it);
                return r != null ? RecipeTier(r, 1) : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>handler 세트에 속한 실제 아이템 중 최저 가공 티어.</summary>
        private static float SetTier(string set, float fallback)
        {
            // Scans every ObjectDB item with this set name and keeps the lowest positive tier,
            // starting from fallback. Fallback is therefore an upper bound, and pieces that rate 0
            // are ignored. For example, fallback 42 and pieces rating 41, 42 and 0 give 41. The
            // result is cached per set name, so the first caller's fallback fixes the value until
            // the caches clear.
            float t;
            if (_setTier.TryGetValue(set, out t)) return t;
            t = fallback;
            try
            {
                foreach (var po in ObjectDB.instance.m_items)
                {
                    var idrop = po != null ? po.GetComponent<ItemDrop>() : null;
                    // The name comparison is exact and case-sensitive.
                    if (idrop == null || idrop.m_itemData.m_shared.m_setName != set) continue;
                    float tt = Tier(po.name);
                    if (tt > 0f && tt < t) t = tt;
                }
            }
            catch { }
            _setTier[set] = t;
            return t;
        }

        /// <summary>아이템 정렬 키 — 세션 내 변하지 않으므로 SharedData 별로 1회만 계산해 재사용.</summary>
        private static IKey KeyOf(ItemDrop.ItemData it)
        {
            // EnsureCache runs first so a key built for an earlier ObjectDB is never returned.
            EnsureCache();
            IKey k;
            // Keys are cached per SharedData reference, so every stack sharing it gets the same
            // key. Quality is compared separately in CompareItems.
            if (_ikeys.TryGetValue(it.m_shared, out k)) return k;
            k = new IKey();
            k.Cat = Category(it.m_shared, out k.Sub);
            // An item without a drop prefab passes null to GuideOrder.Of.
            k.G = GuideOrder.Of(it.m_dropPrefab != null ? it.m_dropPrefab.name : null);
            // Guide items encode their tab in the millions: G = 3004005 gives tab 3. Items outside
            // the guide (G == GuideOrder.Unknown) take the tab of their category.
            k.Tab = k.G == GuideOrder.Unknown ? GuideOrder.TabOfCategory(k.Cat) : k.G / 1000000;
            k.Name = ContainerAccess.Localize(it.m_shared.m_name);
            k.Set = string.Empty;
            // Tier and set data are computed only for items outside the guide. Guide items are
            // ordered by G and quality alone, so their Tier, Set and SetTier keep their defaults.
            if (k.G == GuideOrder.Unknown)
            {
                k.Tier = ObjectDB.instance != null ? ItemTier(it) : 0f;
                // Only category 2 (helmet through shoulder) takes a set name, so sets of other
                // item types do not group.
                k.Set = k.Cat == 2 && !string.IsNullOrEmpty(it.m_shared.m_setName)
                    ? it.m_shared.m_setName : string.Empty;
                // The item's own tier is the fallback, so an armour set never rates above the tier
                // of the piece first keyed from it.
                k.SetTier = k.Set.Length > 0 ? SetTier(k.Set, k.Tier) : k.Tier;
            }
            _ikeys[it.m_shared] = k;
            return k;
        }

        /// <summary>
        /// 인벤토리 아이템 비교 — 진행 탭 → 가이드 순서 → 카테고리 인덱스 → 세트/티어 →
        /// 이름 → 품질. TabBar 카운트와 동일한 그룹핑.
        /// </summary>
        public static int CompareItems(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            var ka = KeyOf(a);
            var kb = KeyOf(b);
            int c = ka.Tab.CompareTo(kb.Tab);
            if (c != 0) return c;
            c = ka.G.CompareTo(kb.G);
            if (c != 0) return c;
            // Two items at the same known guide position differ only by quality.
            if (ka.G != GuideOrder.Unknown) return a.m_quality.CompareTo(b.m_quality);
            c = ka.Cat.CompareTo(kb.Cat);
            if (c != 0) return c;
            // Armour sorts by the higher SetTier first, then by set name, then by slot (helmet 1
            // to shoulder 5). This keeps all pieces of one set adjacent even when their individual
            // tiers differ.
            if (ka.Cat == 2) // 재료 무거운 세트 선두 + 세트 단위 묶음(가슴·신발·투구 재료 티어 차이로 갈라짐 방지)
            {
                c = kb.SetTier.CompareTo(ka.SetTier);
                if (c != 0) return c;
                c = string.CompareOrdinal(ka.Set, kb.Set);
                if (c != 0) return c;
                c = ka.Sub.CompareTo(kb.Sub);
                if (c != 0) return c;
            }
            else
            {
                c = ka.Sub.CompareTo(kb.Sub);
                if (c != 0) return c;
                // Outside armour, the subgroup comes first and then the harder item comes first.
                c = kb.Tier.CompareTo(ka.Tier);
                if (c != 0) return c;
            }
            // The name order follows the current culture, so it can differ between locales.
            c = string.Compare(ka.Name, kb.Name, StringComparison.CurrentCulture);
            if (c != 0) return c;
            return a.m_quality.CompareTo(b.m_quality);
        }

        // ---------- 레시피 정렬(제작리스트 정렬) ----------

        private static void EnsureCache()
        {
            // This is a reference check. Swapping the ObjectDB clears the tier, item key, set tier
            // and recipe info caches; _applySetTier and _visiting are left alone.
            if (ObjectDB.instance != _cacheFor)
            {
                _cacheFor = ObjectDB.instance;
                _tierCache.Clear();
                _ikeys.Clear();
                _setTier.Clear();
                _rinfo.Clear();
            }
        }

        /// <summary>
        /// Caches sort data per Recipe reference. The caller must ensure r.m_item is not null,
        /// which Apply checks. The tier uses the guide rank when it is 0 or more, otherwise the
        /// recipe's quality-1 tier. Group and Part come from GuideOrder.Set when the prefab is
        /// listed there. Otherwise an armour set name is used, with the slot sub as the part, so
        /// pieces order from helmet to shoulder.
        /// </summary>
        private static RInfo InfoOf(Recipe r)
        {
            RInfo i;
            if (_rinfo.TryGetValue(r, out i)) return i;
            i = new RInfo { Group = string.Empty, Name = string.Empty };
            var sh = r.m_item.m_itemData.m_shared;
            i.Cat = Category(sh, out i.Sub);
            i.G = GuideOrder.Of(Utils.GetPrefabName(r.m_item.gameObject));
            i.Tab = i.G == GuideOrder.Unknown ? GuideOrder.TabOfCategory(i.Cat) : i.G / 1000000;
            i.Name = ContainerAccess.Localize(sh.m_name);
            var lname = Utils.GetPrefabName(r.m_item.gameObject);
            float rank = GuideOrder.RankOf(lname);
            // 가이드 순위가 없으면 제작법 티어(RecipeTier)로 폴백
            i.Tier = rank >= 0 ? rank : RecipeTier(r, 1);
            KeyValuePair<string, int> set;
            if (GuideOrder.Set.TryGetValue(lname, out set))
            {
                i.Group = set.Key;
                i.Part = set.Value;
            }
            else if (i.Cat == 2 && !string.IsNullOrEmpty(sh.m_setName))
            {
                i.Group = sh.m_setName;
                i.Part = i.Sub;
            }
            _rinfo[r] = i;
            return i;
        }

        /// <summary>
        /// Per-item sort key filled once by KeyOf.
        /// </summary>
        private sealed class IKey
        {
            public int Cat, Sub, G, Tab;
            public string Set;
            public float Tier, SetTier;
            public string Name;
        }

        /// <summary>
        /// One recipe row during Apply. R, Up, El and Can are the row's contents, read and written
        /// back through RecipePairs. Index is the row's original position.
        /// </summary>
        private sealed class Key
        {
            public Recipe R;
            public ItemDrop.ItemData Up;
            public GameObject El;
            public bool Can;
            public int Quality, Index, G, Tab, Part;
            public string Group;
            public float Tier;
            public string Name, St;
            public float StRank, Unit;
        }

        /// <summary>
        /// Recipe data that does not depend on the row's upgrade state or station, so it can be
        /// cached per recipe.
        /// </summary>
        private sealed class RInfo
        {
            public int Cat, Sub, G, Tab, Part;
            public float Tier;
            public string Name, Group;
        }

        /// <summary>
        /// Reads a private InventoryGui field by reflection. If the field is not found this is null
        /// and Apply does nothing.
        /// </summary>
        private static readonly FieldInfo F_list = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        /// <summary>
        /// Working list for one Apply call, emptied at its end.
        /// </summary>
        private static readonly List<Key> _keys = new List<Key>();
        /// <summary>
        /// Grows to the largest row count seen, and its entries are reused by index.
        /// </summary>
        private static readonly List<Key> _keyPool = new List<Key>();
        /// <summary>
        /// Highest tier per station + "\x1" + group, rebuilt on every Apply call.
        /// </summary>
        private static readonly Dictionary<string, float> _applySetTier = new Dictionary<string, float>();

        /// <summary>
        /// Rows order by availability (craftable 0, not craftable 1, unknown 2), then by station
        /// rank descending and station name. Next come Unit descending, group, part and guide
        /// order, with name only for rows outside the guide, then quality. The final Index
        /// comparison makes the order total, so List.Sort, which is unstable, still gives a
        /// repeatable result.
        /// </summary>
        private static readonly Comparison<Key> ByKey = (a, b) =>
        {
            int c = Avail(a).CompareTo(Avail(b));
            if (c != 0) return c;
            c = b.StRank.CompareTo(a.StRank); // 필요 제작대 순위 높은 쪽 선두
            if (c != 0) return c;
            c = string.CompareOrdinal(a.St, b.St);
            if (c != 0) return c;
            c = b.Unit.CompareTo(a.Unit);
            if (c != 0) return c;
            c = string.CompareOrdinal(a.Group, b.Group); // 세트 단위 묶음(가슴·신발·투구 재료 티어 차이로 갈라짐 방지)
            if (c != 0) return c;
            if (a.Group.Length > 0) { c = a.Part.CompareTo(b.Part); if (c != 0) return c; } // 헬멧→가슴→다리→손→어깨
            c = a.G.CompareTo(b.G);
            if (c != 0) return c;
            if (a.G == GuideOrder.Unknown) { c = string.Compare(a.Name, b.Name, StringComparison.CurrentCulture); if (c != 0) return c; }
            c = a.Quality.CompareTo(b.Quality);
            return c != 0 ? c : a.Index.CompareTo(b.Index);
        };
        /// <summary>
        /// Rows order by availability, tab and guide order. Among rows outside the guide they then
        /// order by Unit descending, group, part and name. Every row falls back to quality and then
        /// original index.
        /// </summary>
        private static readonly Comparison<Key> ByCategory = (a, b) =>
        {
            int c = Avail(a).CompareTo(Avail(b));
            if (c != 0) return c;
            c = a.Tab.CompareTo(b.Tab);
            if (c != 0) return c;
            c = a.G.CompareTo(b.G);
            if (c != 0) return c;
            if (a.G == GuideOrder.Unknown)
            {
                c = b.Unit.CompareTo(a.Unit);
                if (c != 0) return c;
                c = string.CompareOrdinal(a.Group, b.Group);
                if (c != 0) return c;
                if (a.Group.Length > 0) { c = a.Part.CompareTo(b.Part); if (c != 0) return c; }
                c = string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
                if (c != 0) return c;
            }
            c = a.Quality.CompareTo(b.Quality);
            return c != 0 ? c : a.Index.CompareTo(b.Index);
        };

        /// <summary>
        /// The unknown check comes before Can, so an unknown recipe sorts last even when Can is
        /// true.
        /// </summary>
        private static int Avail(Key k)
        {
            if (CraftSearch.IsUnknown(k.R)) return 2;
            if (k.Can) return 0;
            return 1;
        }

        /// <summary>
        /// The guide's station rank wins over StationTier, and unlisted stations rate 0. Apply
        /// keeps -1 for rows with no station, so under ByKey's descending order they come after
        /// every station.
        /// </summary>
        private static float StationRank(string st)
        {
            float r;
            if (GuideOrder.Station.TryGetValue(st, out r)) return r;
            if (StationTier.TryGetValue(st, out r)) return r;
            return 0f;
        }

        /// <summary>
        /// 제작 가능 레시피 정렬(이캔>미캔). byCategory=false → 제작대 순위·난이도 티어
        /// (세트 단위 묶음). byCategory=true → 진행 탭 순서(아이템 정렬과 동일 체계).
        /// </summary>
        public static void Apply(InventoryGui gui, bool byCategory)
        {
            // Clears stale caches before InfoOf reads them.
            EnsureCache();
            var list = F_list != null ? F_list.GetValue(gui) as IList : null;
            // Lists with fewer than two rows, or ones RecipePairs.Init rejects, are left
            // untouched.
            if (list == null || list.Count < 2 || !RecipePairs.Init(list)) return;

            var keys = _keys;
            keys.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                // 키 풀 재사용 — 매번 신규 할당(프레임 드롭) 대신 인스턴스 재활용
                if (_keyPool.Count <= i) _keyPool.Add(new Key());
                var k = _keyPool[i];
                RecipePairs.Read(list, i, out k.R, out k.Up, out k.El, out k.Can);
                k.Index = i;
                // Every field is reset because the Key is reused from the pool. G, Tab and Unit
                // are set further down on every path.
                k.Group = string.Empty; k.Name = string.Empty; k.Quality = 0; k.Tier = 0f;
                k.Part = 0; k.St = string.Empty; k.StRank = -1f;
                var r = k.R;
                if (r != null && r.m_item != null)
                {
                    var info = InfoOf(r);
                    k.Tier = info.Tier; k.Name = info.Name; k.Group = info.Group;
                    k.G = info.G; k.Tab = info.Tab; k.Part = info.Part;
                    // Quality is 1 for a new craft and the current quality + 1 for an upgrade, so
                    // the station lookup uses the level the craft would produce.
                    k.Quality = k.Up == null ? 1 : k.Up.m_quality + 1;
                    CraftingStation st = null;
                    // If the station lookup throws, St stays empty and StRank stays -1.
                    try { st = r.GetRequiredStation(k.Quality); } catch { }
                    if (st != null)
                    {
                        k.St = Utils.GetPrefabName(st.gameObject);
                        k.StRank = StationRank(k.St);
                    }
                }
                else { k.G = GuideOrder.Unknown; k.Tab = 99; }
                keys.Add(k);
            }
            // 세트 단위 묶음: 같은 세트(broadAxe 등)의 가슴/신발/투구를 헬멧→가슴→신발 순으로 붙이려면
            // 세트 최고 티어를 세트 행의 Unit 으로 써야 한다(재료 티어 차이로 Unit 이 섞이면 Part 순서가 깨짐).
            var setTier = _applySetTier;
            setTier.Clear();
            for (int i = 0; i < keys.Count; i++)
            {
                var k = keys[i];
                if (k.Group.Length == 0) continue;
                // The station is part of the key, so one group crafted at two stations forms two
                // separate units.
                var sk = k.St + "\x1" + k.Group;
                float prev;
                // For example, three pieces of a group at one station rating 41, 42 and 45 all get
                // Unit 45. Unit then ties and Part decides their order.
                setTier[sk] = !setTier.TryGetValue(sk, out prev) ? k.Tier : Mathf.Max(prev, k.Tier);
            }
            for (int i = 0; i < keys.Count; i++)
            {
                var k = keys[i];
                // Rows without a group use their own tier as Unit.
                k.Unit = k.Group.Length > 0 ? setTier[k.St + "\x1" + k.Group] : k.Tier;
            }
            keys.Sort(byCategory ? ByCategory : ByKey);

            // 정렬 순서로 목록을 되쓰고 각 행 위치를 재배치
            float rs = gui.m_recipeListSpace;
            for (int i = 0; i < keys.Count; i++)
            {
                var k = keys[i];
                // Each Key holds its row's contents from before any write, so overwriting slots in
                // ascending order never loses data. Only rows that moved are rewritten.
                if (k.Index != i) RecipePairs.Write(list, i, k.R, k.Up, k.El, k.Can);
                var rt = k.El != null ? k.El.transform as RectTransform : null;
                // Row i is placed i spacings down. For example, with a spacing of 32, row 3 sits
                // at y = -96.
                if (rt != null) rt.anchoredPosition = new Vector2(0f, i * -rs);
                // Dropping references keeps pooled keys from holding recipes, items or GameObjects
                // alive between calls.
                k.R = null; k.Up = null; k.El = null; // 풀 참조 해제
            }
            keys.Clear();
        }
    }
}
