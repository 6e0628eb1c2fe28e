/*
 * Decides whether a recipe-list rebuild can be skipped while craft mode is active for a virtual
 * player in the craft tab. TrySkip compares a signature of the recipe list and search query with
 * the last built one, then re-checks each existing row. Built must follow a rebuild so that its
 * signature becomes the new reference. Skipped tells the sorting postfix that the rows were kept.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage
{
    // Skips a recipe list rebuild when the recipes, the search query and every row's
    // craftable state are unchanged since the last build.
    internal static class RecipeReuse
    {
        static readonly FieldInfo F_list = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        static long _lastSig;
        static long _pendingSig;
        public static bool Skipped;

        /// <summary>
        /// Sig never returns 0, so zero always forces the next comparison to fail.
        /// </summary>
        public static void Invalidate() { _lastSig = 0L; }

        static bool Applies(InventoryGui gui)
        {
            var p = Player.m_localPlayer;
            var w = Plugin.Window;
            return p != null && gui != null && w != null && w.CraftActive && gui.InCraftTab() && NearbyCraft.Virtual(p);
        }

        static long Sig(List<Recipe> recipes)
        {
            long h = 1469598103934665603L ^ recipes.Count;
            for (int i = 0; i < recipes.Count; i++)
                h = (h ^ (recipes[i] == null ? 0 : RuntimeHelpers.GetHashCode(recipes[i]))) * 1099511628211L;
            h ^= (long)(CraftSearch.Query ?? string.Empty).GetHashCode() << 1;
            // 0 is reserved for "no previous build" and is remapped to 1.
            return h == 0L ? 1L : h;
        }

        static bool RowsStillValid(InventoryGui gui)
        {
            var p = Player.m_localPlayer;
            var list = F_list == null ? null : F_list.GetValue(gui) as IList;
            if (p == null || list == null || list.Count == 0 || !RecipePairs.Init(list)) return false;
            for (int i = 0; i < list.Count; i++)
            {
                RecipePairs.Read(list, i, out Recipe r, out ItemDrop.ItemData it, out GameObject el, out bool can);
                if (r == null || el == null || el.transform.parent != gui.m_recipeListRoot) return false;
                // Rows that carry an item force a rebuild.
                if (it != null) return false;
                // Catches a change in craftability, such as gaining a material, even when the
                // recipe list itself is unchanged.
                if (p.HaveRequirements(r, false, 1, 1) != can) return false;
            }
            return true;
        }

        public static bool TrySkip(InventoryGui gui, List<Recipe> recipes)
        {
            Skipped = false;
            _pendingSig = 0L;
            // Outside the applicable state, the stored signature is cleared, so the first build
            // after returning is never skipped.
            if (recipes == null || !Applies(gui)) { _lastSig = 0L; return false; }
            if ((_pendingSig = Sig(recipes)) != _lastSig || !RowsStillValid(gui)) return false;
            Skipped = true;
            return true;
        }

        public static void Built()
        {
            // A skipped pass leaves the previous signature in place, and _pendingSig stays 0 when
            // TrySkip returned early.
            if (!Skipped) _lastSig = _pendingSig;
        }
    }
}
