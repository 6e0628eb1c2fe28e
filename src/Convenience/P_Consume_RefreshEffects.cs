using System;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// `Player.ConsumeItem` — 이미 걸려 있던 상태효과를 같은 물약·음식으로 다시 갱신했을 때
    /// 시작 메시지·소리·이펙트를 다시 낸다.
    /// </summary>
    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class P_Consume_RefreshEffects
    {
        /// <summary>
        /// Records the consume effect if it is already active before the item is used. A first-time
        /// use leaves __state null, so its effects aren't played twice.
        /// </summary>
        private static void Prefix(Player __instance, ItemDrop.ItemData item, out StatusEffect __state)
        {
            __state = null;
            try
            {
                // Only the local player's consumption is handled.
                if (__instance != Player.m_localPlayer) return;
                if (item == null || item.m_shared == null) return;
                StatusEffect started = item.m_shared.m_consumeStatusEffect;
                SEMan sem = __instance.GetSEMan();
                // The active instance is looked up by the name hash of the item's consume effect.
                if (started != null && sem != null) __state = sem.GetStatusEffect(started.NameHash());
            }
            catch { /* Prefix 절대 예외 금지 */ }
        }

        // StatusEffect.RemoveStartEffects / TriggerStartEffects 는 바깥에서 부를 수 없어
        // AccessTools.Method 로 꺼낸 뒤 Fast.Method 로 델리게이트를 한 번만 만들어 캐시해 둔다.
        private static readonly System.Action<StatusEffect> D_remove =
            Fast.Method<System.Action<StatusEffect>>(AccessTools.Method(typeof(StatusEffect), "RemoveStartEffects"));
        /// <summary>
        /// Either delegate is null when its method can't be found. Without the trigger delegate the
        /// postfix does nothing.
        /// </summary>
        private static readonly System.Action<StatusEffect> D_trigger =
            Fast.Method<System.Action<StatusEffect>>(AccessTools.Method(typeof(StatusEffect), "TriggerStartEffects"));

        /// <summary>
        /// Runs only when the item was actually consumed and its effect was active beforehand.
        /// </summary>
        private static void Postfix(Player __instance, bool __result, StatusEffect __state)
        {
            if (!__result || __state == null || D_trigger == null) return;
            try
            {
                // The start message is shown again only when the effect defines one.
                if (!string.IsNullOrEmpty(__state.m_startMessage))
                    __instance.Message(__state.m_startMessageType, __state.m_startMessage);
                // 남아 있던 시작 이펙트를 지우고
                if (D_remove != null) D_remove(__state);
                // 소리·이펙트를 다시 재생
                D_trigger(__state);
            }
            catch (Exception e)
            {
                // Failures are logged as warnings and never propagate out of the postfix.
                Plugin.Log.LogWarning("물약 소리·이펙트: " + e.Message);
            }
        }
    }
}
