using HarmonyLib;

namespace Meldador.Convenience
{
    /// <summary>
    /// 메깅요르드(힘의 허리띠) 효과 — 보너스 무게(순정 m_addMaxCarryWeight = 150)만 사용자 값으로.
    /// </summary>
    [HarmonyPatch(typeof(SE_Stats), "Setup")]
    internal static class Patch_SEStats_Setup
    {
        private static void Postfix(SE_Stats __instance)
        {
            if (!PlayerModule.PlayerOn.Value) return;
            // Only effects whose carry bonus is the game's 150 are changed; Approximately
            // tolerates float error. A user value other than 150 won't match again on a later
            // Setup.
            if (UnityEngine.Mathf.Approximately(__instance.m_addMaxCarryWeight, 150f))
                __instance.m_addMaxCarryWeight = PlayerModule.MegingjordBonus.Value;
        }
    }
}
