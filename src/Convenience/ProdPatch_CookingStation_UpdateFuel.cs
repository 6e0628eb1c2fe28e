/*
 * Before a cooking station's fuel update, sets the time step to zero when ProdCooking reports the
 * oven as infinite; any exception is logged once and the original still runs.
 */
using System;
using HarmonyLib;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(CookingStation), "UpdateFuel")]
    internal static class ProdPatch_CookingStation_UpdateFuel
    {
        private static void Prefix(CookingStation __instance, ref float dt)
        {
            try
            {
                if (ProdCooking.OvenInfinite(__instance))
                {
                    dt = 0f;
                }
            }
            catch (Exception e)
            {
                ProdSmelter.LogOnce("CookingStation.UpdateFuel", e);
            }
        }
    }
}
