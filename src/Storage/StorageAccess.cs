using HarmonyLib;

namespace Meldador.Storage
{
    /// <summary>
    /// 인벤토리가 바뀌면 그 인벤토리를 다루는 재료 풀을 더티로 표시한다.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class P_Inventory_Changed_Pool
    {
        static void Postfix(Inventory __instance)
        {
            // Only a MaterialPool override is marked, and only for inventories it concerns, so
            // unrelated inventory changes leave it untouched.
            MaterialPool pool = Convenience.CraftChests.Override as MaterialPool;
            if (pool != null && pool.Concerns(__instance)) pool.Dirty = true;
        }
    }

    /// <summary>
    /// 인벤토리 패널이 닫히면 보관 창도 닫는다.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class P_Panel_Hide
    {
        static void Postfix()
        {
            StorageWindow w = Plugin.Window;
            if (w != null && w.IsOpen) w.Close(true);
        }
    }
}
