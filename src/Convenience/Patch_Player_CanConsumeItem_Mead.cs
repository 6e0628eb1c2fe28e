/*
 * Routes the two status-effect checks in Player.CanConsumeItem through ResistMead.HaveBlocking and
 * ResistMead.HaveCategoryBlocking. The prefix sets ResistMead.DrinkingLingering to tell those
 * methods what is being consumed: 1 for an item that IsLingering accepts, 0 for one that only
 * IsHeal accepts, and -1 otherwise. The finalizer resets the flag to -1 whether or not the method
 * throws, so the flag is only meaningful during this call.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Meldador.Convenience;

[HarmonyPatch(typeof(Player), "CanConsumeItem")]
static class Patch_Player_CanConsumeItem_Mead
{
    static void Prefix(ItemDrop.ItemData item)
    {
        // The flag is reset first, so an early return or a caught exception leaves it at the
        // neutral -1.
        ResistMead.DrinkingLingering = -1;

        try
        {
            var se = item?.m_shared?.m_consumeStatusEffect;

            // Items with food value, or with no consume status effect, keep -1.
            if (se == null || item.m_shared.m_food > 0f) return;

            bool lingering = ResistMead.IsLingering(item.m_dropPrefab, se);

            if (lingering || ResistMead.IsHeal(se))
                ResistMead.DrinkingLingering = lingering ? 1 : 0;
        }
        catch
        {
        }
    }

    static void Finalizer() => ResistMead.DrinkingLingering = -1;

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        var have = AccessTools.Method(typeof(SEMan), "HaveStatusEffect", new[] { typeof(int) });
        var cat = AccessTools.Method(typeof(SEMan), "HaveStatusEffectCategory", new[] { typeof(string) });
        var myHave = AccessTools.Method(typeof(ResistMead), "HaveBlocking");
        var myCat = AccessTools.Method(typeof(ResistMead), "HaveCategoryBlocking");

        int n = 0;

        foreach (var ci in code)
        {
            if (ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call)
            {
                var m = ci.operand as MethodInfo;

                if (m == have || m == cat)
                {
                    var repl = new CodeInstruction(OpCodes.Call, m == have ? myHave : myCat);
                    repl.labels.AddRange(ci.labels);
                    repl.blocks.AddRange(ci.blocks);
                    n++;
                    yield return repl;
                    continue;
                }
            }

            yield return ci;
        }

        // Two replacements are expected, one for each SEMan call; any other count is logged as a
        // partial match.
        if (n != 2)
            Plugin.Log.LogWarning("내성 물약 다시 마시기: 바닐라 코드가 바뀌어 일부 적용하지 못했습니다 (" + n + "/2).");
    }
}
