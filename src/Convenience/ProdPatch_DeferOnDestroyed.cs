/*
 * Patches Smelter.OnDestroyed and Fermenter.OnDestroyed, whichever of them exist. Before the
 * original runs, the owner of a valid network view drops every deferred item for the station one
 * unit above it. The prefix always raises ProdDefer.NoDefer, and the finalizer lowers it after the
 * original finishes or throws, so the counter is above zero exactly while the destroy handler
 * runs.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Meldador.Convenience {
    [HarmonyPatch]
    internal static class ProdPatch_DeferOnDestroyed {
        private static IEnumerable<MethodBase> TargetMethods() {
            MethodBase smelterOnDestroyed = AccessTools.Method(typeof(Smelter), "OnDestroyed");
            if (smelterOnDestroyed != null)
                yield return smelterOnDestroyed;
            MethodBase fermenterOnDestroyed = AccessTools.Method(typeof(Fermenter), "OnDestroyed");
            if (fermenterOnDestroyed != null)
                yield return fermenterOnDestroyed;
        }

        private static void Prefix(Component __instance) {
            try {
                ZNetView nv = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid() && nv.IsOwner())
                    ProdDefer.DropAll(nv.GetZDO(), __instance.transform.position + Vector3.up);
            }
            catch { }
            finally { ProdDefer.NoDefer++; }
        }

        private static System.Exception Finalizer(System.Exception __exception) {
            if (ProdDefer.NoDefer > 0)
                ProdDefer.NoDefer--;
            // Returning the exception unchanged lets Harmony rethrow it.
            return __exception;
        }
    }
}
