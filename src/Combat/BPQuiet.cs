namespace Meldador.Combat
{
    /// <summary>
    /// Meldador Combat: 내 캐릭터를 불러오거나 보스의 힘을 되살리는 동안 그 메시지를 숨긴다.
    /// </summary>
    static class BPQuiet
    {
        public static bool Loading;
        public static bool Restoring;

        public static bool Muted => Loading || Restoring || Meldador.Convenience.BuffKeep.Restoring;

        /// <summary>A boss power being set up on the local player.</summary>
        public static bool Active(StatusEffect se) =>
            se != null && se.m_character != null && se.m_character == Player.m_localPlayer && BP.IsPowerSE(se);
    }
}
