/*
 * Overrides a false Piece.CanBeRemoved result for a piece carrying a Ship, but only while InRemove
 * is set and the hammer ship-removal settings are on. The local player must be the only one aboard
 * and not attached, and any container on the piece must itself be removable.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// 망치로 배 부수기. 배에 나 혼자 타 있고 키를 잡고 있지 않으며, 실린 상자가 비어 있으면 부술 수 있게 한다.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
    internal static class ShipRemoveSelf
    {
        internal static bool InRemove;

        private static readonly FieldInfo F_players = AccessTools.Field(typeof(Ship), "m_players");
        private static readonly Func<Ship, List<Player>> G_players = F_players != null ? Fast.Getter<Ship, List<Player>>(F_players) : null;

        private static void Postfix(Piece __instance, ref bool __result)
        {
            // Only false results are reconsidered, and only while InRemove is set.
            if (__result || !InRemove || G_players == null) return;
            try
            {
                if (!PlayerModule.BuildOn.Value || !PlayerModule.ShipRemove.Value) return;
                Player me = Player.m_localPlayer;
                if (me == null) return;
                Ship ship = __instance.GetComponentInChildren<Ship>();
                if (ship == null) return;
                List<Player> aboard = G_players(ship);
                if (aboard == null || aboard.Count == 0) return;
                foreach (Player p in aboard)
                    if (p != me) return;
                if (me.IsAttached()) return;

                Container box = __instance.GetComponentInChildren<Container>();
                // A ship with no container counts as removable.
                if (box == null || box.CanBeRemoved()) __result = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("망치로 배 부수기: " + e.Message); }
        }
    }
}
