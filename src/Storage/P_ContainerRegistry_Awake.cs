/*
 * Adds each Container to ContainerRegistry right after its Awake runs.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage
{
    // 상자가 생길 때 목록에 올립니다.
    [HarmonyPatch(typeof(Container), "Awake")]
    static class P_ContainerRegistry_Awake
    {
        static void Postfix(Container __instance) { ContainerRegistry.Add(__instance); }
    }
}
