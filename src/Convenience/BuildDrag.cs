/*
 * Harmony patches that relay local-player build events: every PlacePiece call ends in
 * BuildDrag.OnPlaced, and each vanilla snap-point search records its ghost position and frame in
 * Grid.
 */
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class BuildDrag_Placed
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) BuildDrag.OnPlaced();
        }
    }

    /// <summary>바닐라 스냅 지점 탐색의 중심과 프레임을 Grid 에 알린다.</summary>
    [HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
    internal static class Patch_Player_FindClosestSnapPoints_Grid
    {
        private static void Prefix(Transform ghost)
        {
            if (ghost == null) return;
            Grid.VanillaSnapCenter = ghost.position;
            // The value -1 marks the search as unfinished until the local player's postfix stamps
            // the current frame.
            Grid.VanillaSnapFrame = -1;
        }

        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) Grid.VanillaSnapFrame = Time.frameCount;
        }
    }

}
