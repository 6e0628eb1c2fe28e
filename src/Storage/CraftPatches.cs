/*
 * Two Harmony patches on InventoryGui: one keeps item-bearing rows out of AddRecipeToList on the
 * craft tab, the other wraps OnCraftPressed in a NearbyCraft context that is left again
 * afterwards.
 */
using HarmonyLib;

namespace Meldador.Storage
{
    // 제작 탭에서는 강화 항목(아이템이 붙은 줄)을 목록에 넣지 않습니다.
    [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
    internal static class Patch_CraftTab_NoUpgrades
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item)
        {
            // Returning false skips the original, so a row with an item is dropped only on the
            // craft tab, and a row without one always goes through.
            return item == null || !__instance.InCraftTab();
        }
    }

    // 만들기 버튼을 누르는 동안 주변 제작대·상자를 씁니다.
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class P_Craft_OnCraftPressed
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(InventoryGui __instance, out bool __state)
        {
            __state = NearbyCraft.Enter(__instance, NearbyCraft.Ctx.Recipe);
        }

        /// <summary>
        /// A Harmony finalizer runs even when OnCraftPressed throws, so every Enter that returned
        /// true is matched by an Exit.
        /// </summary>
        static void Finalizer(bool __state)
        {
            if (__state) NearbyCraft.Exit();
        }
    }
}
