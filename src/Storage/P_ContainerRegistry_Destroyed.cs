/*
 * Drops a container from ContainerRegistry just before the game's OnDestroyed runs for it.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace Meldador.Storage
{
    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class P_ContainerRegistry_Destroyed
    {
        static void Prefix(Container __instance) => ContainerRegistry.Remove(__instance);
    }
}
