using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// `Plant.SUpdate` — 현재 시각이 m_updateTime 을 넘었으면 m_updateTime 을 현재 시각으로 맞춰
    /// 멈춰 있던 작물·묘목이 다시 자라게 한다.
    /// </summary>
    [HarmonyPatch(typeof(Plant), "SUpdate")]
    internal static class Patch_Plant_SUpdate_Revive
    {
        private static int _revived;
        private static float _nextLog;

        /// <summary>
        /// When SUpdate's time has passed the scheduled m_updateTime, the schedule is pulled back
        /// to the current time.
        /// </summary>
        private static void Prefix(float time, ref float ___m_updateTime)
        {
            // Written as a negation so a NaN on either side also returns early.
            if (!(time > ___m_updateTime)) return;
            ___m_updateTime = time;
            _revived++;
            if (time >= _nextLog)
            {
                // The count covers every revival since the last line and is reset once logged.
                _nextLog = time + 60f;        /* 60초에 최대 한 줄 */
                int n = _revived; _revived = 0;
                if (Plugin.Log != null)
                    Plugin.Log.LogInfo("멈춰 있던 작물·묘목 " + n + "개를 다시 자라게 했습니다 (순정 성장 멈춤 버그 방지).");
            }
        }
    }
}
