using System;
using HarmonyLib;

namespace Meldador.Convenience
{
    /// <summary>
    /// `Fermenter.DelayedTap` — 설정이 켜져 있고 이 클라이언트가 소유자면 꺼내기를 ProdFermenter 가 대신 처리한다.
    /// 오류가 나면 순정 처리로 넘긴다.
    /// </summary>
    [HarmonyPatch(typeof(Fermenter), "DelayedTap")]
    internal static class ProdPatch_Fermenter_DelayedTap
    {
        /// <summary>
        /// Returning false skips the game's DelayedTap. Only the owner of the network object does
        /// the custom tap.
        /// </summary>
        private static bool Prefix(Fermenter __instance)
        {
            try
            {
                if (!ProdCfg.Fermenter.Dep) return true;
                ZNetView nview = ProdFermenter.NView(__instance);
                // An invalid view or a non-owner leaves the tap to the game's own code.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return true;
                ProdFermenter.DelayedTap(__instance, nview);
                return false;
            }
            catch (Exception e)
            {
                // Any failure falls through to the game's handling and is logged once under this
                // key.
                ProdSmelter.LogOnce("Fermenter.DelayedTap", e);
                return true;
            }
        }
    }
}
