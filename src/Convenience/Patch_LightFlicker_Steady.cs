/*
 * Replaces LightFlicker's per-frame flicker with a steady light while the NoLightFlicker setting
 * and PerfSec are both on. Private fields are read and written through cached accessors. Lights
 * with a lifetime, and lights still fading in, keep the original update. For the rest, elapsed
 * time keeps advancing, and on roughly one frame in eight per light the intensity and local
 * position are reset to their base values.
 */
using HarmonyLib;
using System;
using UnityEngine;
using Config = Meldador.Convenience.PlayerModule;

namespace Meldador.Convenience {
    [HarmonyPatch(typeof(LightFlicker), "CustomUpdate")]
    internal static class Patch_LightFlicker_Steady {
        private static readonly Func<LightFlicker, Light> G_light = Fast.Getter<LightFlicker, Light>(AccessTools.Field(typeof(LightFlicker), "m_light"));
        private static readonly Func<LightFlicker, float> G_base = Fast.Getter<LightFlicker, float>(AccessTools.Field(typeof(LightFlicker), "m_baseIntensity"));
        private static readonly Func<LightFlicker, float> G_mult = Fast.Getter<LightFlicker, float>(AccessTools.Field(typeof(LightFlicker), "m_multiplier"));
        private static readonly Func<LightFlicker, float> G_time = Fast.Getter<LightFlicker, float>(AccessTools.Field(typeof(LightFlicker), "m_time"));
        private static readonly Action<LightFlicker, float> S_time = Fast.Setter<LightFlicker, float>(AccessTools.Field(typeof(LightFlicker), "m_time"));
        private static readonly Func<LightFlicker, Vector3> G_basePos = Fast.Getter<LightFlicker, Vector3>(AccessTools.Field(typeof(LightFlicker), "m_basePosition"));

        /// <summary>
        /// Returning false makes Harmony skip the patch, so if any field is missing the original
        /// behaviour stays in place.
        /// </summary>
        private static bool Prepare() {
            return G_light != null && G_base != null && G_mult != null && G_time != null && S_time != null && G_basePos != null;
        }

        private static bool Prefix(LightFlicker __instance, float deltaTime) {
            if (Config.NoLightFlicker == null || !Config.NoLightFlicker.Value || !Config.PerfSec)
                return true;
            try {
                if (__instance.m_ttl > 0f)
                    return true;
                float time = G_time(__instance);
                if (__instance.m_fadeInDuration > 0f && time < __instance.m_fadeInDuration)
                    return true;
                // Time is still advanced, so the fade-in comparison sees real elapsed time. It
                // stops growing once it passes one million seconds.
                if (time < 1000000f)
                    S_time(__instance, time + deltaTime);
                // Adding the instance ID spreads lights across frames. The body runs only when the
                // low three bits of the sum are zero, so each light updates once every 8 frames;
                // e.g. ID 5 runs on frame 3, since 3 + 5 = 8.
                if (((Time.frameCount + __instance.GetInstanceID()) & 7) != 0)
                    return false;
                Light L = G_light(__instance);
                if (L == null || !L.enabled)
                    return false;
                // The steady intensity is base intensity times multiplier. It is assigned only
                // when it differs, which avoids redundant writes.
                float want = G_base(__instance) * G_mult(__instance);
                if (!Mathf.Approximately(L.intensity, want))
                    L.intensity = want;
                Transform t = __instance.transform;
                Vector3 bp = G_basePos(__instance);
                if (t.localPosition != bp)
                    t.localPosition = bp;
                return false;
            }
            catch { return true; }
        }
    }
}
