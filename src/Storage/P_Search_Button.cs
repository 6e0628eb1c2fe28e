using UnityEngine;

namespace Meldador.Storage
{
    // 검색칸에 입력하는 동안에는 게임의 버튼 입력이 눌리지 않게 합니다.
    [HarmonyLib.HarmonyPatch(typeof(ZInput), "GetButton")]
    internal static class P_Search_Button
    {
        /// <summary>
        /// Either search field holding focus swallows every game button, so typing never triggers
        /// game actions.
        /// </summary>
        static bool Prefix(ref bool __result)
        {
            if (!StorageWindow.SearchFocused && !Meldador.Storage.CraftSearch.Focused) return true;
            __result = false;
            return false;
        }
    }

}
