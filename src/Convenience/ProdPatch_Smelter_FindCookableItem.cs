/*
 * Takes over the charcoal kiln's choice of input when the kiln module and KilnKeepWood are both
 * on, so fine wood and round logs are never picked from the given inventory. Other smelters, and
 * the kiln with either setting off, fall through to the game's method.
 */
using HarmonyLib;

namespace Meldador.Convenience
{
    // Charcoal kiln: optionally keep fine wood and round logs out of the kiln.
    [HarmonyPatch(typeof(Smelter), "FindCookableItem")]
    internal static class ProdPatch_Smelter_FindCookableItem
    {
        private static bool Prefix(Smelter __instance, Inventory inventory, ref ItemDrop.ItemData __result)
        {
            try
            {
                if (__instance.m_name != ProdSmelter.N_Kiln) return true;
                if (!ProdCfg.Kiln.On) return true;
                bool keepWood = ProdCfg.KilnKeepWood.Value;
                if (!keepWood) return true;
                // From here on the game's method is skipped. __result stays null when no allowed
                // item is found, so the kiln takes nothing.
                __result = null;
                if (inventory == null || __instance.m_conversion == null) return false;
                // Walk the conversion list in order, skipping the kept woods.
                foreach (Smelter.ItemConversion conv in __instance.m_conversion)
                {
                    if (conv == null || conv.m_from == null) continue;
                    string name = conv.m_from.m_itemData.m_shared.m_name;
                    if (keepWood && name == ProdSmelter.FineWood) continue;
                    if (name == ProdSmelter.RoundLog) continue;
                    ItemDrop.ItemData item = inventory.GetItem(name, -1, false);
                    if (item != null) { __result = item; return false; }
                }
                return false;
            }
            catch (System.Exception ex)
            {
                // The error is logged through LogOnce and the game's own method runs instead.
                ProdSmelter.LogOnce("Smelter.FindCookableItem", ex);
                return true;
            }
        }
    }
}
