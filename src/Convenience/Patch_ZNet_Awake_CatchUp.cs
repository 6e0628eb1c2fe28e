/*
 * After ZNet's Awake, applies PlayerModule's maximum catch-up setting.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience;

[HarmonyPatch(typeof(ZNet), "Awake")]
static class Patch_ZNet_Awake_CatchUp
{
    static void Postfix() => PlayerModule.ApplyMaxCatchUp();
}
