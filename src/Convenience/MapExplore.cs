using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// 지도 '밝히기' 범위 — Minimap.UpdateExplore 의 m_exploreRadius 에 설정 배율(0.5~5배)을 건다.
    /// 지도마다 처음 읽은 원래 값을 기준으로 계산하므로 배율을 바꿔도 값이 계속 늘어나지 않는다.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    internal static class MapExplore
    {
        /// <summary>원래 값을 읽어 둔 지도.</summary>
        private static Minimap _for;
        /// <summary>배율을 걸기 전 m_exploreRadius.</summary>
        private static float _orig;
        private static readonly FieldInfo F_radius = AccessTools.Field(typeof(Minimap), "m_exploreRadius");
        private static readonly System.Func<Minimap, float> G_radius = Fast.Getter<Minimap, float>(F_radius);
        private static readonly System.Action<Minimap, float> S_radius = Fast.Setter<Minimap, float>(F_radius);

        /// <summary>
        /// The original radius is read once per Minimap instance and the multiplier is always
        /// applied to it. Example: original 100 at ×2 gives 200; changing to ×3 gives 300, not 600.
        /// </summary>
        private static void Prefix(Minimap __instance)
        {
            if (F_radius == null) return;
            try
            {
                if (__instance != _for) { _for = __instance; _orig = G_radius(__instance); }
                // Multiplier is kept within 0.5–5.
                float mult = Mathf.Clamp(PlayerModule.ExploreMult.Value, 0.5f, 5f);
                float want = _orig * mult;
                // The field is written only when it differs from the wanted value.
                if (G_radius(__instance) != want) S_radius(__instance, want);
            }
            catch (System.Exception e)
            {
                // After a failure the instance is still recorded, so the original isn't read again
                // for it.
                _for = __instance;
                Plugin.Log.LogWarning("지도 밝히기 범위: " + e.Message);
            }
        }
    }
}
