using UnityEngine;

namespace Meldador.Combat
{
    /// <summary>
    /// Meldador Combat: 비전투 판정. 몬스터가 나를 노릴 때마다 Notify로 시각을 적고, 어그로가 끊긴 뒤
    /// (게임 기준 약 1초) ST_Grace초가 더 지나면 스태미나 소모를 막는다.
    /// </summary>
    static class Aggro
    {
        /// <summary>How long the game keeps a target after its last targeting call.</summary>
        const float Hold = 1f;

        static float _last = float.NegativeInfinity;

        public static void Notify() => _last = Time.time;

        public static bool ShouldBlock(Player p, float v, string tag)
        {
            if (!Plugin.ST_Enabled.Value || p == null || p != Player.m_localPlayer || v <= 0f) return false;
            return Time.time - _last >= Hold + Plugin.ST_Grace.Value;
        }
    }
}
