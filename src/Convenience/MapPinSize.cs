/*
 * Computes large-map pin size: LargeSize multiplies m_pinSizeLarge by ZoomScale when the
 * PinZoomSize setting is on.
 */
using System.Reflection;
using HarmonyLib;

namespace Meldador.Convenience
{
    /// <summary>
    /// 큰 지도 줌에 따른 핀 크기 보정의 계산.
    /// </summary>
    public static class MapPinSize
    {
        private static readonly FieldInfo F_largeZoom = AccessTools.Field(typeof(Minimap), "m_largeZoom");
        private static readonly System.Func<Minimap, float> G_largeZoom =
            Fast.Getter<Minimap, float>(F_largeZoom);

        public static float ZoomScale(Minimap map)
        {
            if (map == null) return 1f;         /* 지도가 없으면 그대로 둔다 */
            // With neither accessor available, the zoom defaults to 0.1, which gives scale 1.
            float lz = G_largeZoom != null ? G_largeZoom(map)
                     : (F_largeZoom != null ? (float)F_largeZoom.GetValue(map) : 0.1f);
            // Scale is 0.10 divided by the zoom, clamped to 0.4–3: zoom 0.05 gives 2, and zoom 0.5
            // gives 0.2, clamped to 0.4; a zoom near zero keeps 1.
            if (lz > 0.0001f) return UnityEngine.Mathf.Clamp(0.10f / lz, 0.4f, 3.0f);
            return 1f;
        }

        public static float LargeSize(Minimap map)
        {
            float baseSize = map.m_pinSizeLarge;
            if (PlayerModule.PinZoomSize == null || !PlayerModule.PinZoomSize.Value) return baseSize;
            return baseSize * ZoomScale(map);
        }
    }
}
