using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// 설치 미리보기 격자 정렬. 바닐라 스냅이 되지 않은 경우에만 Grid.Snap 으로 맞추고,
    /// 기존 조각과 겹치면 설치 불가로 표시한다.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class Patch_Player_UpdatePlacementGhost_Grid
    {
        private static GameObject _lastGhost;
        private static Vector3 _lastPos;
        private static Quaternion _lastRot;
        private static int _lastFrame;
        private static bool _snapped;       /* 바닐라 스냅 여부 */
        private static bool _overlap;       /* 기존 조각과의 겹침 여부 */

        /// <summary>캐시해 둔 검사 결과를 무효화한다.</summary>
        public static void Invalidate() { _lastGhost = null; }

        private static void Postfix(Player __instance, GameObject ___m_placementGhost)
        {
            // Only the local player's ghost is handled, and only while grid alignment is on.
            if (__instance != Player.m_localPlayer || !Grid.IsAligning) return;
            try
            {
                if (___m_placementGhost == null) return;

                /* 같은 미리보기·위치·회전이면 최대 10프레임 동안 검사 결과를 다시 쓴다 */
                Vector3 pos = ___m_placementGhost.transform.position;
                Quaternion rot = ___m_placementGhost.transform.rotation;
                // Unity's == on Vector3 and Quaternion is approximate, so tiny jitter still reuses
                // the result.
                bool reuse = ___m_placementGhost == _lastGhost && pos == _lastPos && rot == _lastRot &&
                             UnityEngine.Time.frameCount - _lastFrame < 10;
                if (!reuse)
                {
                    _lastGhost = ___m_placementGhost; _lastPos = pos; _lastRot = rot;
                    _snapped = Grid.VanillaSnapped(___m_placementGhost, __instance);
                }

                if (!_snapped)
                {
                    // Snap runs on every call; only the vanilla-snap and overlap checks are
                    // cached.
                    Grid.Snap(__instance, ___m_placementGhost);
                    if (!reuse)
                    {
                        _lastFrame = UnityEngine.Time.frameCount;
                        // Overlap is computed only for ghosts the game didn't snap itself.
                        _overlap = Grid.Overlaps(___m_placementGhost);
                    }
                    if (_overlap)
                        Grid.MarkInvalid(__instance, ___m_placementGhost);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("그리드 정렬: " + e.Message); }
        }
    }
}
