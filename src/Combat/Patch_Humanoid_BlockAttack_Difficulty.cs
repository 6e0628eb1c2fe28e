/*
 * Takes the difficulty damage rate out of a player's block of a non-player hit, then puts the
 * intended amount back afterwards. The prefix divides the hit by Game.m_enemyDamageRate for timed
 * parries, or for any block when AlsoBlock is on. It also resets static flags that other code can
 * set during the block. The postfix uses _blockCalled and _preBlock to rebuild the final damage,
 * and the finalizer clears the flags.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat;

[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
internal static class Patch_Humanoid_BlockAttack_Difficulty
{
    private static readonly FieldInfo F_blockTimer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");

    private static readonly MethodInfo M_getBlocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

    private static readonly Func<Humanoid, float> GetBlockTimer = Fast.Getter<Humanoid, float>(F_blockTimer);

    private static readonly Func<Humanoid, ItemDrop.ItemData> GetBlocker = Fast.Method<Func<Humanoid, ItemDrop.ItemData>>(M_getBlocker);

    internal static bool _inBlock;

    internal static bool _blockCalled;

    internal static float _preBlock;

    private static void Prefix(Humanoid __instance, HitData hit, Character attacker, out float __state)
    {
        __state = 0f;
        try
        {
            if (ParryDifficulty.Enabled.Value && hit != null && __instance.IsPlayer() && !(attacker == null) && !attacker.IsPlayer())
            {
                float enemyDamageRate = Game.m_enemyDamageRate;
                // Nothing happens when the rate is about 1 or less, or when the hit travels the
                // way the player faces, meaning from behind.
                if (!(enemyDamageRate <= 1.0001f) && !(Vector3.Dot(hit.m_dir, __instance.transform.forward) > 0f))
                {
                    ItemDrop.ItemData itemData = ((GetBlocker != null) ? GetBlocker(__instance) : null);
                    if (itemData != null)
                    {
                        float blockTimer = ((GetBlockTimer != null) ? GetBlockTimer(__instance) : (-1f));
                        // A parry is a block within 0.25 s of raising a shield whose timed-block
                        // bonus is above 1; a timer of -1 means it could not be read.
                        if ((itemData.m_shared.m_timedBlockBonus > 1f && blockTimer != -1f && blockTimer < 0.25f) || ParryDifficulty.AlsoBlock.Value)
                        {
                            // Example: with a rate of 1.5, a hit of 30 is evaluated as 20 during
                            // the block.
                            hit.ApplyModifier(1f / enemyDamageRate);
                            __state = enemyDamageRate;
                            _inBlock = true;
                            _blockCalled = false;
                            _preBlock = 0f;
                        }
                    }
                }
            }
        }
        catch
        {
        }
    }

    private static void Postfix(HitData hit, float __state)
    {
        if (!(__state <= 0f) && hit != null)
        {
            if (!_blockCalled)
            {
                // With no recorded block step, the hit is simply scaled back up, so 20 becomes 30
                // again.
                hit.ApplyModifier(__state);
                return;
            }
            float afterBlock = hit.GetTotalDamage();
            // A fully blocked hit stays at zero and is not scaled.
            if (!(afterBlock <= 0.0001f))
            {
                float blocked = _preBlock - afterBlock;
                // Example: _preBlock 20, rate 1.5, 5 left after the block, so 15 was blocked and
                // wanted = max(0, 30 − 15) = 15. The modifier is 15 / 5 = 3.
                float wanted = Mathf.Max(0f, _preBlock * __state - blocked);
                hit.ApplyModifier(wanted / afterBlock);
            }
        }
    }

    private static Exception Finalizer(Exception __exception)
    {
        // _preBlock is not reset here; the next qualifying Prefix resets it.
        _inBlock = false;
        _blockCalled = false;
        return __exception;
    }
}
