using BepInEx;
using HarmonyLib;

namespace Meldador.Storage
{
// When crafting from nearby storage is active, the repair button also counts damaged items
// in nearby storage instead of only the player's own inventory.
[HarmonyPatch(typeof(InventoryGui), "HaveRepairableItems")]
static class P_Repair_HaveRepairable
{
    /// <summary>
    /// Returning false skips the original so the nearby count stands; any exception falls back to
    /// vanilla.
    /// </summary>
    static bool Prefix(ref bool __result)
    {
        try
        {
            var p = Player.m_localPlayer;
            if (!NearbyCraft.Virtual(p)) return true;   // player's pouch only: vanilla logic

            __result = Plugin.Window.HaveRepairableNearby();
            return false;
        }
        catch { return true; }
    }
}
}
