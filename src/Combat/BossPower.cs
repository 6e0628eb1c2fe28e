/*
 * Harmony patches that govern the boss power and the local player's lifecycle around it. The
 * StartGuardianPower prefix decides, in order, between ending a received (gifted) power, rest mode
 * gated by the rested buff, and unlimited mode that toggles the power and zeroes its cooldown.
 * Per-player RPCs forward power time and gifts to BP, but only on the local player's owned view.
 * Load and Save are wrapped so that BPQuiet.Loading, the saved rest-block flag and the cooldown
 * are set for the call and restored by finalizers. BPSource.RpcSender holds the sender of a
 * status-effect RPC only while that RPC runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat
{
    /// <summary>
    /// Meldador Combat: 보스의 힘 사용 제한(휴식 모드·무제한 모드)과 받은 보스의 힘, 저장·불러오기 처리.
    /// </summary>
    [HarmonyPatch(typeof(Player), "StartGuardianPower")]
    static class BP_StartGuardianPower
    {
        /// <summary>
        /// Returning false skips vanilla StartGuardianPower, and __result becomes its return value.
        /// The gifted check wins over rest mode, and rest mode wins over unlimited mode.
        /// </summary>
        static bool Prefix(Player __instance, ref bool __result)
        {
            // Other players' characters always run the vanilla code.
            if (__instance != Player.m_localPlayer) return true;
            if (BP.HasGifted)
            {
                BP.TurnOffGifted(__instance);
                __result = true;
                return false;
            }
            if (BP.RestMode)
            {
                // With no guardian status effect selected, or the field not found, vanilla handles
                // the press.
                if (BP.F_guardianSE == null || BP.F_guardianSE.GetValue(__instance) == null) return true;
                if (BP.IsBlocked(__instance))
                {
                    __instance.Message(MessageHud.MessageType.Center, "휴식 버프를 새로 받으면 다시 쓸 수 있습니다", 0, null, false);
                    __result = false;
                    return false;
                }
                if (BP.Rested(__instance) == null)
                {
                    __instance.Message(MessageHud.MessageType.Center, "휴식 버프가 있어야 보스의 힘을 쓸 수 있습니다", 0, null, false);
                    __result = false;
                    return false;
                }
                // In rest mode the rested buff replaces the cooldown as the gate, so the cooldown
                // is cleared and vanilla can start the power at once.
                __instance.m_guardianPowerCooldown = 0f;
                return true;
            }
            if (!BP.Unlimited) return true;
            // Pressing again while the power is active turns it off instead of restarting it, and
            // still reports success.
            if (BP.Active)
            {
                BP.TurnOff(__instance);
                __result = true;
                return false;
            }
            __instance.m_guardianPowerCooldown = 0f;
            return true;
        }
    }

    /// <summary>보스의 힘 시간·선물 RPC를 플레이어마다 등록한다.</summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    static class BP_PlayerAwake_Rpc
    {
        /// <summary>
        /// If this lookup fails, Postfix leaves without registering either RPC.
        /// </summary>
        private static readonly FieldInfo F_view = AccessTools.Field(typeof(Character), "m_nview");

        static void Postfix(Player __instance)
        {
            try
            {
                ZNetView view = F_view != null ? F_view.GetValue(__instance) as ZNetView : null;
                if (view == null || !view.IsValid()) return;
                Player me = __instance;
                view.Register<int, float>("Meldador_GPTime", (sender, hash, ttl) =>
                {
                    // Remote copies of this player, or views this client does not own, ignore the
                    // call, so only the local owner applies a time update.
                    if (me != null && me == Player.m_localPlayer && view.IsOwner())
                        BP.OnTime(me, hash, ttl);
                });
                view.Register<ZPackage>("Meldador_GPGift", (sender, pkg) =>
                {
                    if (me != null && me == Player.m_localPlayer && view.IsOwner())
                    {
                        try { BP.OnGift(me, pkg); }
                        catch (Exception ex) { Plugin.Log.LogWarning("보스의 힘 받기 오류: " + ex.Message); }
                    }
                });
            }
            catch (Exception e) { Plugin.Log.LogWarning("보스의 힘 시간 받기 등록 실패: " + e.Message); }
        }
    }

    /// <summary>내 캐릭터를 불러오는 동안 메시지를 숨긴다.</summary>
    [HarmonyPatch(typeof(Player), "Load")]
    static class BP_QuietLoad
    {
        /// <summary>
        /// Runs first so Loading is already true when other Load prefixes and the load itself show
        /// messages.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer) BPQuiet.Loading = true;
        }

        /// <summary>
        /// A finalizer runs even when Load throws, so Loading is never left true; returning the
        /// exception rethrows it unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            BPQuiet.Loading = false;
            return __exception;
        }
    }

    /// <summary>Every loaded stand is tracked, so BP.Tick sees the heads hung on it.</summary>
    [HarmonyPatch(typeof(ItemStand), "Awake")]
    static class BP_ItemStandAwake
    {
        /// <summary>
        /// Stands are added here on Awake; nothing in these patches removes them.
        /// </summary>
        static void Postfix(ItemStand __instance) => BP.Stands.Add(__instance);
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class BP_PlayerOnSpawned
    {
        [HarmonyPriority(Priority.Low)]
        static void Postfix(Player __instance)
        {
            // Low priority makes the restore run after most other OnSpawned postfixes.
            BP.RestoreState(__instance);
        }
    }

    /// <summary>상태 효과 RPC를 보낸 쪽을 기록한다.</summary>
    [HarmonyPatch(typeof(SEMan), "RPC_AddStatusEffect")]
    static class BP_RpcAddStatusEffect
    {
        static void Prefix(long sender)
        {
            // Code running inside the RPC can read who sent it; the finalizer resets it to 0 even
            // when the RPC throws.
            BPSource.RpcSender = sender;
        }

        static Exception Finalizer(Exception __exception)
        {
            BPSource.RpcSender = 0L;
            return __exception;
        }
    }

    /// <summary>저장할 때 휴식 제한 상태를 기록하고, 제한 중이면 쿨다운을 0으로 저장한 뒤 되돌린다.</summary>
    [HarmonyPatch(typeof(Player), "Save")]
    static class BP_PlayerSave_Clean
    {
        static void Prefix(Player __instance, out float __state)
        {
            // A negative state tells Finalizer there is no cooldown to put back.
            __state = -1f;
            try
            {
                if (__instance != Player.m_localPlayer) return;
                bool blocked = BP.IsBlocked(__instance);
                // Stores "1" while blocked and an empty string otherwise, only when the character
                // store can be read.
                if (CharStore.Readable) CharStore.Set(BP.RestKey, blocked ? "1" : string.Empty);
                if (blocked)
                {
                    // For example, a cooldown of 300 is written to the save as 0, and Finalizer
                    // sets it back to 300 afterwards.
                    __state = __instance.m_guardianPowerCooldown;
                    __instance.m_guardianPowerCooldown = 0f;
                }
            }
            catch { }
        }

        static Exception Finalizer(Exception __exception, Player __instance, float __state)
        {
            if (__state >= 0f && __instance != null) __instance.m_guardianPowerCooldown = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "Message")]
    static class BP_QuietMessage
    {
        static bool Prefix(Player __instance)
        {
            // While muted, only the local player's messages are dropped; other players' messages
            // still go through.
            if (!BPQuiet.Muted) return true;
            return __instance != Player.m_localPlayer;
        }
    }
}
