using UnityEngine;

namespace Meldador.Convenience {
/// <summary>광역 수리 상태이다. 광역 수리가 지금 퍼지는 중인지 표시한다.</summary>
internal static class AreaRepairState {
    /// <summary>광역 수리가 지금 퍼지는 중이다.</summary>
    public static bool Active;
    /// <summary>수리 연출을 이미 한 번 띄웠다.</summary>
    public static bool EffectPlayed;
    /// <summary>광역 수리로 고친 조각 수이다.</summary>
    public static int Count;
}
}
