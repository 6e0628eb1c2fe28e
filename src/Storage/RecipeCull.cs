/*
 * Hides recipe-list rows that lie well outside the visible list area and shows the rows near it.
 * The work is redone only when scroll position, viewport height or recipe count changes, or after
 * MarkDirty. The remaining patches route stack-all into the plugin window, mark the material pool
 * dirty on local equip changes, and wrap UpdateCraftingPanel in NearbyCraft Enter/Exit. They also
 * let RecipeReuse skip UpdateRecipeList and hold back Inventory.Changed while an InvBatch is open.
 */
using System.Collections;
using System.Reflection;
using UnityEngine;
using Meldador.Convenience;

namespace Meldador.Storage
{
 internal static class RecipeCull
 {
  static readonly FieldInfo F_avail = HarmonyLib.AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");

  /// <summary>
  /// NaN never compares equal, so the first Tick always does a full pass.
  /// </summary>
  static Vector2 _lastPos = new Vector2(float.NaN, float.NaN);
  static float _lastH = -1f;
  static int _lastCount = -1;
  static bool _force;

  public static void MarkDirty() { _force = true; }

  public static bool Tick()
  {
   bool broken;
   return Tick(out broken);
  }

  /// <summary>
  /// A true result means visibility is up to date. broken flags missing UI, a missing field or a
  /// failed RecipePairs.Init, while a merely hidden panel returns false with broken unset.
  /// </summary>
  public static bool Tick(out bool broken)
  {
   broken = false;
   var gui = InventoryGui.instance;
   if (gui == null || gui.m_recipeListRoot == null || F_avail == null) { broken = true; return false; }
   if (!InventoryGui.IsVisible()) return false;
   if (gui.m_crafting == null || !gui.m_crafting.gameObject.activeInHierarchy) return false;

   var list = gui.m_recipeListRoot;
   var listParent = list.parent as RectTransform;
   if (listParent == null) { broken = true; return false; }

   var avail = F_avail.GetValue(gui) as IList;
   if (avail == null || !RecipePairs.Init(avail)) { broken = true; return false; }

   var pos = list.anchoredPosition;
   float h = listParent.rect.height;
   if (!_force && pos == _lastPos && Mathf.Approximately(h, _lastH) && avail.Count == _lastCount)
    return true;
   _force = false;
   _lastPos = pos; _lastH = h; _lastCount = avail.Count;

   var view = listParent.rect;
   // With a list spacing of 10, the margin is max(10, 20) * 4 = 80 units above and below the view.
   float margin = Mathf.Max(gui.m_recipeListSpace, 20f) * 4f;

   for (int i = 0; i < avail.Count; i++)
   {
    Recipe r; ItemDrop.ItemData up; GameObject go; bool canCraft;
    RecipePairs.Read(avail, i, out r, out up, out go, out canCraft);
    if (go == null) continue;
    var rt = go.transform as RectTransform; if (rt == null) continue;

    // Compares each row's center, in the parent's local space, against the view rect widened by
    // its height (at least the spacing) plus the margin. Example: c.y = -500, extent 32, margin 80
    // and yMin -400 give -388 >= -400, so the row stays visible.
    Vector3 c = listParent.InverseTransformPoint(rt.position);
    float halfH = Mathf.Max(rt.rect.height, gui.m_recipeListSpace);
    bool vis = c.y + halfH + margin >= view.yMin && c.y - halfH - margin <= view.yMax;
    // SetActive is called only on change, which avoids work for rows whose state already matches.
    if (go.activeSelf != vis) go.SetActive(vis);
   }
   return true;
  }
 }

 [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "OnStackAll")]
 internal static class P_Panel_OnStackAll
 {
  [HarmonyLib.HarmonyPriority(800)]
  static bool Prefix()
  {
   var w = Plugin.Window;
   // With the window closed, the game's own stack-all runs.
   if (w == null || !w.IsOpen) return true;
   w.QuickDepositIntoOpened();
   return false;
  }
 }

 [HarmonyLib.HarmonyPatch]
 internal static class P_Pool_EquipChanged
 {
  static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
  {
   var equip = HarmonyLib.AccessTools.Method(typeof(Humanoid), "EquipItem");
   var unequip = HarmonyLib.AccessTools.Method(typeof(Humanoid), "UnequipItem");
   if (equip != null) yield return equip;
   if (unequip != null) yield return unequip;
  }

  static void Postfix(Humanoid __instance)
  {
   if (__instance == null || __instance != Player.m_localPlayer) return;
   // Only a MaterialPool override is flagged; other overrides are left untouched.
   if (CraftChests.Override is MaterialPool p) p.Dirty = true;
  }
 }

 [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
 internal static class P_Craft_UpdateCraftingPanel
 {
  [HarmonyLib.HarmonyPriority(800)]
  static void Prefix(InventoryGui __instance, out bool __state) { __state = NearbyCraft.Enter(__instance, NearbyCraft.Ctx.Panel); }
  static void Finalizer(bool __state) { if (__state) NearbyCraft.Exit(); }
 }

 [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
 internal static class P_RecipeReuse_UpdateRecipeList
 {
  /// <summary>
  /// Priority 0 places this prefix after higher-priority ones. A true TrySkip skips the rebuild,
  /// and an error resets RecipeReuse and lets the rebuild run.
  /// </summary>
  [HarmonyLib.HarmonyPriority(0)]
  static bool Prefix(InventoryGui __instance, System.Collections.Generic.List<Recipe> recipes)
  {
   try { return !RecipeReuse.TrySkip(__instance, recipes); }
   catch { RecipeReuse.Invalidate(); RecipeReuse.Skipped = false; return true; }
  }

  [HarmonyLib.HarmonyPriority(800)]
  static void Postfix()
  {
   try { RecipeReuse.Built(); } catch { }
  }

  static System.Exception Finalizer(System.Exception __exception)
  {
   if (__exception != null) { RecipeReuse.Invalidate(); RecipeReuse.Skipped = false; }
   return __exception;
  }
 }

 [HarmonyLib.HarmonyPatch(typeof(Inventory), "Changed")]
 internal static class P_InvBatch_Changed
 {
  [HarmonyLib.HarmonyPriority(800)]
  static bool Prefix(Inventory __instance)
  {
   // Outside a batch the call proceeds. Inside one, each inventory is recorded once and its
   // Changed is suppressed.
   if (InvBatch.Depth <= 0) return true;
   if (!InvBatch.Pending.Contains(__instance)) InvBatch.Pending.Add(__instance);
   return false;
  }
 }
}
