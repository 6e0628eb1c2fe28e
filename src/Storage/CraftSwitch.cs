/*
 * Builds fast accessors for the game's recipe-list records and patches InventoryGui's recipe list,
 * container, click and right-click paths. RecipePairs.Init inspects a list's element type and
 * caches Read/Write delegates for it, which RecipeReuse uses to compare rows. The two
 * UpdateRecipeList postfixes finish each rebuild: one culls and settles rows deferred by
 * RecipePool, the other sorts the list unless RecipeReuse skipped the rebuild. UpdateRecipe is
 * bracketed by NearbyCraft.Enter/Exit, and a counter on CraftRecolor.LightCaller is raised for the
 * duration of four InventoryGui handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Meldador.Convenience;
using UnityEngine;

namespace Meldador.Storage
{
    // Reads and writes the vanilla (Recipe, ItemData, GameObject, bool) recipe records,
    // compiled once per list type.
    internal static class RecipePairs
    {
        /// <summary>
        /// Out parameters let one call return all four fields of a record without boxing it.
        /// </summary>
        public delegate void ReadFn(object list, int i, out Recipe r, out ItemDrop.ItemData it, out GameObject el, out bool can);
        public delegate void WriteFn(object list, int i, Recipe r, ItemDrop.ItemData it, GameObject el, bool can);
        public static ReadFn Read;
        public static WriteFn Write;
        /// <summary>
        /// The list type the current Read/Write were built for; a call with the same type reuses
        /// them without reflection.
        /// </summary>
        static Type _for;

        public static bool Init(IList list)
        {
            if (list == null) return false;
            var lt = list.GetType();
            // Cached result for this type: true only if both delegates exist. A type that failed
            // once keeps failing here without retrying.
            if (lt == _for) return Read != null && Write != null;
            // A new type discards the old delegates before anything is rebuilt.
            _for = lt; Read = null; Write = null;
            // A non-generic list has no type argument, so the first element's runtime type is
            // used. An empty non-generic list yields null.
            Type pt = lt.IsGenericType ? lt.GetGenericArguments()[0]
                : (list.Count > 0 && list[0] != null ? list[0].GetType() : null);
            // Clearing _for lets a later call retry once the list has elements.
            if (pt == null) { _for = null; return false; }
            var pR = pt.GetProperty("Recipe");
            var pI = pt.GetProperty("ItemData");
            var pE = pt.GetProperty("InterfaceElement");
            var pC = pt.GetProperty("CanCraft");
            var ctor = pt.GetConstructor(new[] { typeof(Recipe), typeof(ItemDrop.ItemData), typeof(GameObject), typeof(bool) });
            // ItemData is optional. Without it, Emit bails out and the reflection fallback reports
            // ItemData as null.
            if (pR == null || pE == null || pC == null || ctor == null) return false;
            try { Emit(lt, pt, pR, pI, pE, pC, ctor); }
            catch { Read = null; Write = null; }
            // The reflection fallback covers class records, non-generic lists, and any emit
            // failure.
            if (Read == null || Write == null) Fallback(pR, pI, pE, pC, ctor);
            return Read != null && Write != null;
        }

        static void Emit(Type lt, Type pt, PropertyInfo pR, PropertyInfo pI, PropertyInfo pE,
            PropertyInfo pC, ConstructorInfo ctor)
        {
            // Only struct records in a generic list are compiled; the rest use the reflection fallback.
            if (!(lt.IsGenericType && pt.IsValueType && pI != null)) return;
            // The indexer accessors are looked up by signature, so set_Item must accept exactly
            // the record type.
            var iget = lt.GetMethod("get_Item", new[] { typeof(int) });
            var iset = lt.GetMethod("set_Item", new[] { typeof(int), pt });
            var gR = pR.GetGetMethod(true);
            var gI = pI.GetGetMethod(true);
            var gE = pE.GetGetMethod(true);
            var gC = pC.GetGetMethod(true);
            if (iget == null || iset == null || gR == null || gI == null || gE == null || gC == null) return;
            // The store opcodes below assume these exact types: Stind_Ref for the three references
            // and Stind_I1 for the bool.
            if (gR.ReturnType != typeof(Recipe) || gI.ReturnType != typeof(ItemDrop.ItemData)
                || gE.ReturnType != typeof(GameObject) || gC.ReturnType != typeof(bool)) return;
            {
                // ---- read ----
                var dmR = new DynamicMethod("LanremexPairRead", null,
                    new[] { typeof(object), typeof(int), typeof(Recipe).MakeByRefType(),
                        typeof(ItemDrop.ItemData).MakeByRefType(), typeof(GameObject).MakeByRefType(),
                        typeof(bool).MakeByRefType() },
                    typeof(RecipePairs).Module, true);
                // The record is copied into local 0. Its getters are then called through its
                // address (Ldloca), as instance calls on a value type require.
                var gil = dmR.GetILGenerator();
                gil.DeclareLocal(pt);
                gil.Emit(OpCodes.Ldarg_0); gil.Emit(OpCodes.Castclass, lt);
                gil.Emit(OpCodes.Ldarg_1); gil.Emit(OpCodes.Callvirt, iget);
                gil.Emit(OpCodes.Stloc_0);
                gil.Emit(OpCodes.Ldarg_2); gil.Emit(OpCodes.Ldloca_S, (byte)0); gil.Emit(OpCodes.Call, gR); gil.Emit(OpCodes.Stind_Ref);
                gil.Emit(OpCodes.Ldarg_3); gil.Emit(OpCodes.Ldloca_S, (byte)0); gil.Emit(OpCodes.Call, gI); gil.Emit(OpCodes.Stind_Ref);
                gil.Emit(OpCodes.Ldarg_S, (byte)4); gil.Emit(OpCodes.Ldloca_S, (byte)0); gil.Emit(OpCodes.Call, gE); gil.Emit(OpCodes.Stind_Ref);
                gil.Emit(OpCodes.Ldarg_S, (byte)5); gil.Emit(OpCodes.Ldloca_S, (byte)0); gil.Emit(OpCodes.Call, gC); gil.Emit(OpCodes.Stind_I1);
                gil.Emit(OpCodes.Ret);
                // The delegates are kept in locals and published together at the end, so a throw
                // while building the writer leaves both fields null.
                var read = (ReadFn)dmR.CreateDelegate(typeof(ReadFn));
                // ---- write ----
                var dmW = new DynamicMethod("LanremexPairWrite", null,
                    new[] { typeof(object), typeof(int), typeof(Recipe), typeof(ItemDrop.ItemData), typeof(GameObject), typeof(bool) },
                    typeof(RecipePairs).Module, true);
                var gw = dmW.GetILGenerator();
                // The record is a value copy, so it cannot be changed in place. The writer builds
                // a new one from the four values and stores it back through set_Item.
                gw.Emit(OpCodes.Ldarg_0); gw.Emit(OpCodes.Castclass, lt); gw.Emit(OpCodes.Ldarg_1);
                gw.Emit(OpCodes.Ldarg_2); gw.Emit(OpCodes.Ldarg_3); gw.Emit(OpCodes.Ldarg_S, (byte)4);
                gw.Emit(OpCodes.Ldarg_S, (byte)5); gw.Emit(OpCodes.Newobj, ctor); gw.Emit(OpCodes.Callvirt, iset);
                gw.Emit(OpCodes.Ret);
                var write = (WriteFn)dmW.CreateDelegate(typeof(WriteFn));
                Read = read; Write = write;
            }
        }

        /// <summary>
        /// Each call boxes the record and goes through reflection, so this path is slower than the
        /// emitted one.
        /// </summary>
        static void Fallback(PropertyInfo pR, PropertyInfo pI, PropertyInfo pE, PropertyInfo pC, ConstructorInfo ctor)
        {
            Read = (object l, int i, out Recipe r, out ItemDrop.ItemData it, out GameObject el, out bool can) =>
            {
                var p = ((IList)l)[i];
                r = pR.GetValue(p, null) as Recipe;
                it = pI != null ? pI.GetValue(p, null) as ItemDrop.ItemData : null;
                el = pE.GetValue(p, null) as GameObject;
                // The unboxing cast throws if CanCraft returns null.
                can = (bool)pC.GetValue(p, null);
            };
            Write = (object l, int i, Recipe r, ItemDrop.ItemData it, GameObject el, bool can) =>
                ((IList)l)[i] = ctor.Invoke(new object[] { r, it, el, can });
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class P_RecipeCull_UpdateRecipeList
    {
        /// <summary>
        /// Priority.Last runs this after default-priority postfixes, so deferred rows are settled
        /// last.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix()
        {
            // If culling throws, showAll becomes true so deferred rows are revealed rather than
            // left hidden.
            bool showAll = false;
            try { RecipeCull.MarkDirty(); RecipeCull.Tick(out showAll); } catch { showAll = true; }
            // Always runs, so deferring mode is switched off after every list rebuild, even one
            // that failed.
            RecipePool.EndDefer(showAll);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class SP_UpdateContainer
    {
        /// <summary>
        /// Priority 600 runs ahead of default-priority prefixes. Returning false replaces the
        /// game's container update with the picker's drawing.
        /// </summary>
        [HarmonyPriority(600)]
        static bool Prefix(InventoryGui __instance)
        {
            if (!SpawnPicker.Active) return true;
            // With the picker turned off, it is hidden and the game draws the container normally.
            if (!SpawnPicker.On) { SpawnPicker.OnHide(__instance); return true; }
            // An open storage window takes precedence: the picker is hidden, handed off, and the
            // game proceeds.
            if (Plugin.Window != null && Plugin.Window.IsOpen)
            {
                SpawnPicker.OnHide(__instance);
                SpawnPicker.HandOff(__instance);
                return true;
            }
            try { SpawnPicker.Draw(__instance); }
            catch (Exception e) { Plugin.Warn("스폰율 증가: " + e.Message); }
            // Returns false even if Draw threw, so the game's container update is still skipped.
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class P_Panel_OnSelectedItem
    {
        /// <summary>
        /// True only when the window has a virtual inventory and the GUI is dragging from that same
        /// instance. Any exception counts as false.
        /// </summary>
        static bool DragInvIsVirtual(InventoryGui gui, StorageWindow w)
        {
            try { return w.Virtual != null && StorageWindow.DragInv(gui) == w.Virtual; }
            catch { return false; }
        }

        [HarmonyPriority(800)]
        static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            var w = Plugin.Window;
            if (w == null) return true;
            if (!w.IsOpen)
                // While closing, clicks on the container grid or a drag from the virtual inventory are refused.
                return !w.Closing || (grid != StorageWindow.ContainerGrid(__instance) && !DragInvIsVirtual(__instance, w));

            // HandleSelected returns true when it consumed the click. The negation lets the game
            // run only for clicks the window left alone.
            try { return !w.HandleSelected(__instance, grid, item, pos, mod); }
            catch (Exception e) { StorageWindow.WarnOnce("클릭", e); return true; }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class P_CraftSort_UpdateRecipeList
    {
        static void Postfix(InventoryGui __instance)
        {
            try
            {
                var p = Player.m_localPlayer;
                // When RecipeReuse kept the previous rows, the list was not rebuilt, so it is not
                // re-sorted.
                if (p == null || RecipeReuse.Skipped) return;
                var w = Plugin.Window;
                if (w != null && w.CraftActive && NearbyCraft.Virtual(p))
                    CraftSort.Apply(__instance, false);
            }
            catch (Exception e) { StorageWindow.WarnOnce("제작 목록 정렬", e); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class P_Craft_UpdateRecipe
    {
        [HarmonyPriority(800)]
        static void Prefix(InventoryGui __instance, out bool __state) =>
            __state = NearbyCraft.Enter(__instance, NearbyCraft.Ctx.Recipe);

        /// <summary>
        /// __state records whether Enter took effect. A finalizer runs even when UpdateRecipe
        /// throws, so every successful Enter is paired with an Exit.
        /// </summary>
        static void Finalizer(bool __state) { if (__state) NearbyCraft.Exit(); }
    }

    [HarmonyPatch]
    internal static class P_Craft_LightCallers
    {
        /// <summary>
        /// Methods missing from InventoryGui are skipped instead of failing the whole patch.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "OnSelectedItem", "OnDropOutside", "DoCrafting", "OnRepairPressed" })
            {
                var m = AccessTools.Method(typeof(InventoryGui), name);
                if (m != null) yield return m;
            }
        }

        static void Prefix() { CraftRecolor.LightCaller++; }

        /// <summary>
        /// The guard keeps the counter from going below zero.
        /// </summary>
        static void Finalizer()
        {
            if (CraftRecolor.LightCaller > 0) CraftRecolor.LightCaller--;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class P_Panel_OnRightClickItem
    {
        [HarmonyPriority(800)]
        static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            var w = Plugin.Window;
            if (w == null) return true;
            // While closing, only right clicks on the container grid are refused; other grids
            // still reach the game.
            if (!w.IsOpen) return !w.Closing || !(grid == StorageWindow.ContainerGrid(__instance));
            try { return !w.HandleRightClick(__instance, grid, item); }
            catch (Exception e) { StorageWindow.WarnOnce("우클릭", e); return true; }
        }
    }
}
