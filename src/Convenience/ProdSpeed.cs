using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// 생산 속도 전역 배율(ProdCfg.AllSpeed). 생산 시간 자체를 배율로 나눈다.
    /// 유효 = 원본 ÷ max(배율, 0.01). 1=바닐라.
    /// </summary>
    internal sealed class ProdSpeed
    {
        public float Base;       /// 원본 생산 시간(초) = 모드 미적용(바닐라) 기본값
        /// <summary>
        /// Example: Base 60 s with multiplier 2 gives 30 s. A multiplier of 0 or below is treated
        /// as 0.01, which gives 100 × Base.
        /// </summary>
        public float Value { get { float m = ProdCfg.AllSpeed == null ? 1f : ProdCfg.AllSpeed.Value; return Base / Mathf.Max(0.01f, m); } }
        public ProdSpeed(float vanillaSec) { Base = vanillaSec; }
    }
}
