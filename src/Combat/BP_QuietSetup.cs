/*
 * While BPQuiet.Muted is set, blanks the start message of a local player's status effect that
 * BPQuiet.Active selects, for the duration of Setup. The original text is kept in __state and
 * restored in the postfix.
 */
using HarmonyLib;

namespace Meldador.Combat;

[HarmonyPatch(typeof(StatusEffect), "Setup")]
internal static class BP_QuietSetup
{
    private static void Prefix(StatusEffect __instance, Character character, out string __state)
    {
        __state = null;
        if (!(__instance == null) && !(character == null) && !(character != Player.m_localPlayer) && BPQuiet.Muted)
        {
            // The character is assigned before the original Setup runs, so BPQuiet.Active can
            // already read the owner.
            __instance.m_character = character;
            if (BPQuiet.Active(__instance))
            {
                __state = __instance.m_startMessage;
                __instance.m_startMessage = string.Empty;
            }
        }
    }

    private static void Postfix(StatusEffect __instance, string __state)
    {
        // A null state means the message was never changed.
        if (__state != null)
        {
            __instance.m_startMessage = __state;
        }
    }
}
