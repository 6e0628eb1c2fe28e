/*
 * Temporarily gives the local player a crafting station while the crafting panel updates, when the
 * plugin window has crafting active and the player stands at no real station. Enter picks a
 * station by context (the window's primary one, a repair-capable one, or the best one matching the
 * selected recipe's required station), pushes the player's current station and sets the pick. Exit
 * pops it back, so each Enter that returns true needs exactly one Exit. Fields are read through
 * compiled delegates when those exist and through reflection otherwise. The file also redirects
 * recipe-row destruction to RecipePool, schedules WarmUp on local spawn, and keeps a container
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;
using Meldador.Convenience;

namespace Meldador.Storage
{
 internal static class NearbyCraft
 {
  public enum Ctx { Panel, Recipe, Repair }

  /// <summary>
  /// The delegates below may be null, in which case GetStation and SetStation fall back to this
  /// FieldInfo.
  /// </summary>
  internal static readonly FieldInfo F_currentStation = AccessTools.Field(typeof(Player), "m_currentStation");
  static readonly Func<Player, CraftingStation> G_currentStation = Fast.Getter<Player, CraftingStation>(F_currentStation);
  static readonly Action<Player, CraftingStation> S_currentStation = Fast.Setter<Player, CraftingStation>(F_currentStation);

  static readonly FieldInfo F_selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
  static readonly FieldInfo F_craftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
  static readonly FieldInfo F_craftUpgrade = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
  static readonly Func<InventoryGui, Recipe> G_craftRecipe = Fast.Getter<InventoryGui, Recipe>(F_craftRecipe);
  static readonly Func<InventoryGui, ItemDrop.ItemData> G_craftUpgrade = Fast.Getter<InventoryGui, ItemDrop.ItemData>(F_craftUpgrade);
  static readonly Func<InventoryGui, Recipe> G_selRecipe = SelectedGetter<Recipe>("Recipe");
  static readonly Func<InventoryGui, ItemDrop.ItemData> G_selItem = SelectedGetter<ItemDrop.ItemData>("ItemData");
  static readonly Stack<CraftingStation> _stack = new Stack<CraftingStation>();
  static int _depth;

  internal static CraftingStation GetStation(Player p)
  {
   if (G_currentStation != null) return G_currentStation(p);
   return F_currentStation.GetValue(p) as CraftingStation;
  }

  static void SetStation(Player p, CraftingStation st)
  {
   if (S_currentStation != null) S_currentStation(p, st);
   else F_currentStation.SetValue(p, st);
  }

  /// <summary>
  /// Emits ldflda on m_selectedRecipe and calls the property getter on that address, so the struct
  /// is never boxed; this is why a non-value field type is rejected. Returns null when the field,
  /// property or return type does not fit or emission throws, and Pick then uses reflection.
  /// </summary>
  static Func<InventoryGui, T> SelectedGetter<T>(string prop)
  {
   try
   {
    if (F_selected == null) return null;
    var ft = F_selected.FieldType;
    var pg = ft.GetProperty(prop)?.GetGetMethod(true);
    if (pg == null || pg.ReturnType != typeof(T) || !ft.IsValueType) return null;
    var dyn = new DynamicMethod("LanremexSel" + prop, typeof(T), new[] { typeof(InventoryGui) }, typeof(NearbyCraft).Module, true);
    var il = dyn.GetILGenerator();
    il.Emit(OpCodes.Ldarg_0);
    il.Emit(OpCodes.Ldflda, F_selected);
    il.Emit(OpCodes.Call, pg);
    il.Emit(OpCodes.Ret);
    return (Func<InventoryGui, T>)dyn.CreateDelegate(typeof(Func<InventoryGui, T>));
   }
   catch { return null; }
  }

  public static bool Virtual(Player p)
  {
   var w = Plugin.Window;
   if (w == null || !w.CraftActive) return false;
   if (p == null || p != Player.m_localPlayer || F_currentStation == null) return false;
   // Inside a nested Enter the player's station is the substituted one, so the depth check keeps
   // nested calls virtual.
   if (_depth > 0) return true;
   var real = GetStation(p);
   return real == null;
  }

  /// <summary>
  /// Returns whether a station was pushed. If Pick throws, the player is given a null station but
  /// the push still counts and must be undone by Exit.
  /// </summary>
  public static bool Enter(InventoryGui gui, Ctx ctx)
  {
   var p = Player.m_localPlayer;
   if (!Virtual(p)) return false;
   CraftingStation pick = null;
   try { pick = Pick(gui, ctx); } catch { }
   _stack.Push(GetStation(p));
   _depth++;
   SetStation(p, pick);
   return true;
  }

  public static void Exit()
  {
   var p = Player.m_localPlayer;
   if (_depth <= 0) return;
   _depth--;
   var prev = _stack.Count > 0 ? _stack.Pop() : null;
   // At depth 0, Enter only proceeds when the real station is null, so the outermost Exit restores
   // null rather than the popped value.
   if (p != null) SetStation(p, _depth != 0 ? prev : null);
  }

  /// <summary>
  /// Resolved once, from the runtime type of the first selected value read by reflection.
  /// </summary>
  static PropertyInfo P_pairRecipe, P_pairItem;

  static CraftingStation Pick(InventoryGui gui, Ctx ctx)
  {
   var w = Plugin.Window;
   switch (ctx)
   {
    case Ctx.Panel: return w.Primary();
    case Ctx.Repair: return w.RepairCapable();
    default:
    {
     // Source order: the active craft recipe and upgrade item, then the selected pair through
     // delegates, then the selected pair through reflection.
     Recipe r = G_craftRecipe != null ? G_craftRecipe(gui) : F_craftRecipe.GetValue(gui) as Recipe;
     ItemDrop.ItemData up = null;
     if (r != null) up = G_craftUpgrade != null ? G_craftUpgrade(gui) : F_craftUpgrade.GetValue(gui) as ItemDrop.ItemData;
     else if (G_selRecipe != null && G_selItem != null)
     {
      r = G_selRecipe(gui);
      up = G_selItem(gui);
     }
     else
     {
      var s = F_selected.GetValue(gui);
      if (s != null)
      {
       if (P_pairRecipe == null)
       {
        P_pairRecipe = s.GetType().GetProperty("Recipe");
        P_pairItem = s.GetType().GetProperty("ItemData");
       }
       r = P_pairRecipe != null ? P_pairRecipe.GetValue(s, null) as Recipe : null;
       up = P_pairItem != null ? P_pairItem.GetValue(s, null) as ItemDrop.ItemData : null;
      }
     }
     if (r == null) return w.Primary();
     // A new item asks for quality 1; upgrading an item at quality 2 asks for the station needed
     // for quality 3.
     int q = up == null ? 1 : up.m_quality + 1;
     var req = r.GetRequiredStation(q);
     // A recipe with no required station leaves the player with no station.
     if (req == null) return null;
     return w.Best(req.m_name);
    }
   }
  }
 }

 [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
 internal static class Patch_RecipePool_UpdateRecipeList
 {
  [HarmonyPriority(800)]
  static void Prefix() { RecipePool.BeginDefer(); }

  static Exception Finalizer(Exception __exception)
  {
   if (__exception != null) RecipePool.EndDefer(true);
   return __exception;
  }

  /// <summary>
  /// Only the first Object.Destroy(Object) call is rewired to RecipePool.Release, and a warning is
  /// logged when none is found.
  /// </summary>
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
   var destroy = AccessTools.Method(typeof(UnityEngine.Object), "Destroy", new[] { typeof(UnityEngine.Object) });
   var repl = AccessTools.Method(typeof(RecipePool), nameof(RecipePool.Release));
   int done = 0;
   foreach (var ins in instructions)
   {
    if (done == 0 && ins.Calls(destroy))
    {
     ins.opcode = OpCodes.Call;
     ins.operand = repl;
     done++;
    }
    yield return ins;
   }
   if (done == 0) UnityEngine.Debug.LogWarning("[Meldador 상자] 제작 목록 재사용: UpdateRecipeList 에서 Destroy 를 찾지 못했습니다.");
  }
 }

 [HarmonyPatch(typeof(Player), "OnSpawned")]
 internal static class P_WarmUp_OnSpawned
 {
  static void Postfix(Player __instance)
  {
   // Exceptions are swallowed so a warm-up failure cannot disturb spawning.
   try { if (__instance == Player.m_localPlayer) WarmUp.Schedule(); }
   catch { }
  }
 }

 /// <summary>
 /// Add and Remove invalidate BaseArea's chest cache only when set membership actually changes.
 /// </summary>
 internal static class ContainerRegistry
 {
  static readonly HashSet<Container> _set = new HashSet<Container>();
  static readonly List<Container> _tmp = new List<Container>();
  static bool _seeded;

  public static void Add(Container c)
  {
   if (c != null && _set.Add(c)) BaseArea.InvalidateChests();
  }

  public static void Remove(Container c)
  {
   if (c != null && _set.Remove(c)) BaseArea.InvalidateChests();
  }

  /// <summary>
  /// The first call seeds the set with a scan of active containers. The returned list is shared and
  /// refilled on each call, so callers must not keep it.
  /// </summary>
  public static List<Container> All()
  {
   if (!_seeded)
   {
    _seeded = true;
    foreach (var c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
     _set.Add(c);
   }
   _tmp.Clear();
   // Unity's overloaded equality treats destroyed containers as null, so this drops them.
   _set.RemoveWhere(c => c == null);
   foreach (var c in _set) if (c.isActiveAndEnabled) _tmp.Add(c);
   return _tmp;
  }
 }
}
