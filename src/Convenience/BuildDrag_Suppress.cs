using HarmonyLib;

namespace Meldador.Convenience
{
    /// <summary>
    /// `Player.TryPlacePiece` — BuildDrag 가 설치를 막는 동안에는 설치하지 않고 false 를 돌려준다.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class BuildDrag_Suppress
    {
        /// <summary>
        /// Runs ahead of other prefixes. A false __result reports that nothing was placed, and the
        /// original method is skipped.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ref bool __result)
        {
            if (!BuildDrag.Suppress) return true;
            __result = false;
            return false;
        }
    }
}
