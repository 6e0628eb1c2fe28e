/*
 * Before skills are lowered, multiplies the loss factor by the configured percentage; at zero or
 * below, returning false skips the lowering entirely.
 */
using HarmonyLib;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(Skills), "LowerAllSkills")]
    internal static class Patch_Skills_LowerAllSkills
    {
        private static bool Prefix(ref float factor)
        {
            if (!PlayerModule.PlayerOn.Value)
            {
                return true;
            }

            float p = PlayerModule.DeathPenaltyPct.Value;
            if (p <= 0f)
            {
                return false;
            }

            factor *= p;
            return true;
        }
    }
}
