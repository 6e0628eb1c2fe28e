/*
 * When the local player places a piece that has a TeleportWorld with empty text, the postfix names
 * it after the biome at its position plus the next unused number. The feature is gated by the
 * AutoName toggle and the master switch. Names are collected from PortalDirectory and from every
 * loaded TeleportWorld, and the new number is the highest suffix found for that biome plus one.
 * Any error is logged as a warning instead of propagating.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Meldador.Storage;

namespace Meldador.Portal
{
    // 외부 API 없이: 내가 Piece.SetCreator로 만들어진 포탈을 감지 → 비어 있으면 "바이옴-숫자" 이름 부여.
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    internal static class Patch_Piece_SetCreator_AutoName
    {
        private static void Postfix(Piece __instance, long uid)
        {
            try
            {
                if (!Plugin.On(Plugin.AutoName) || __instance == null) return;
                Player local = Player.m_localPlayer;
                // Pieces placed by another player's ID are left unnamed.
                if (local == null || uid != local.GetPlayerID()) return;
                TeleportWorld tw = __instance.GetComponent<TeleportWorld>();
                if (tw == null) return;
                // A portal that already has text keeps it.
                if (!string.IsNullOrEmpty(tw.GetText())) return;
                string name = NextName(__instance.transform.position, tw);
                if (!string.IsNullOrEmpty(name)) tw.SetText(name);
            }
            catch (Exception e) { Debug.LogWarning("[" + Plugin.NAME + "] 포탈 이름 자동 짓기 실패: " + e.Message); }
        }

        // 그 자리의 바이옴 이름 현지화. 실패하면 바이옴 enum 이름.
        public static string BiomeName(Vector3 pos)
        {
            Heightmap.Biome bm = Heightmap.FindBiome(pos);
            // An unknown biome (None) is named as Meadows.
            if (bm == Heightmap.Biome.None) bm = Heightmap.Biome.Meadows;
            string key = "$biome_" + bm.ToString().ToLower();
            string loc = ContainerAccess.Localize(key);
            // The enum name is used when localization returns empty text, returns the key
            // unchanged, or returns text starting with "[".
            if (string.IsNullOrEmpty(loc) || loc == key || loc.StartsWith("[", StringComparison.Ordinal)) return bm.ToString();
            return loc;
        }

        // "바이옴-숫자" 중 이 바이옴 것들과 맵의 모든 포탈(TeleportWorld.m_tag)을 보고 가장 큰 숫자+1. 없는 이름은 넘어감.
        private static string NextName(Vector3 pos, TeleportWorld self)
        {
            string prefix = BiomeName(pos) + "-";
            int max = 0;
            var names = new System.Collections.Generic.HashSet<string>();
            // Each source has its own try, so a failure in one does not block the other. The
            // HashSet merges names that appear in both sources.
            try { foreach (PortalInfo p in PortalDirectory.Current()) if (p != null && p.Name != null) names.Add(p.Name); } catch { } // 한 번도 스캔 안 돌았어도 지금 맵 포탈까지
            try
            {
                foreach (TeleportWorld tw in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
                    if (tw != null && tw != self)
                    {
                        string t = tw.GetText();
                        if (!string.IsNullOrEmpty(t)) names.Add(t);
                    }
            }
            catch { }
            foreach (string n in names)
                if (n.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(n.Substring(prefix.Length), out int k)) if (k > max) max = k;
            // If no name matches, the result is the prefix followed by 1.
            return prefix + (max + 1);
        }
    }
}
