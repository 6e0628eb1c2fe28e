/*
 * Adjusts two cooking stations identified by m_name: ovens and frost foundries. Delegates built by
 * reflection reach each station's network view and its fuel getter and setter. OvenInfinite
 * reports whether an oven's fuel should be held at maximum. Apply rewrites a frost foundry's cook
 * and per-fuel times, or restores them from the ProdOrig copy. AutoFuel tops up the foundry from
 * nearby chests, either directly as owner or through one RPC per unit.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// "$piece_oven" 가마 · "$piece_frostfoundry" 얼음용광로.
    /// 가마는 불 설정이 켜져 있으면 연료 무한, 얼음용광로는 변환 시간 배율과 주변 상자에서의 자동 연료.
    /// </summary>
    internal static class ProdCooking
    {
        public const string N_Oven = "$piece_oven";
        public const string N_FrostFoundry = "$piece_frostfoundry";

        public static readonly FieldInfo F_nview = AccessTools.Field(typeof(CookingStation), "m_nview");
        private static readonly MethodInfo M_getFuel = AccessTools.Method(typeof(CookingStation), "GetFuel");
        private static readonly System.Func<CookingStation, ZNetView> G_nview = Fast.Getter<CookingStation, ZNetView>(F_nview);
        private static readonly System.Func<CookingStation, float> D_getFuel = MakeFuel();
        private static readonly System.Action<CookingStation, float> D_setFuel =
            Fast.Method<System.Action<CookingStation, float>>(AccessTools.Method(typeof(CookingStation), "SetFuel", new Type[] { typeof(float) }));

        private static System.Func<CookingStation, float> MakeFuel()
        {
            if (M_getFuel == null) return null;
            // If a direct delegate cannot be bound, it falls back to calling the method through
            // reflective Invoke.
            try { return AccessTools.MethodDelegate<System.Func<CookingStation, float>>(M_getFuel); }
            catch
            {
                MethodInfo m = M_getFuel;
                return c => (float)m.Invoke(c, null);
            }
        }

        public static ZNetView NView(CookingStation c) { return G_nview(c); }
        public static float Fuel(CookingStation c) { return D_getFuel(c); }

        /// <summary>불 설정이 켜져 있으면 가마 연료 무한.</summary>
        public static bool OvenInfinite(CookingStation c)
        {
            return c.m_useFuel && c.m_name == N_Oven && ProdCfg.FireOn.Value;
        }

        /// <summary>
        /// 얼음용광로 변환 시간. 끄면 원본 그대로. 켜면 조리(cookTime)·연료(secPerFuel)를 하나의 기준 배율로 묶는다.
        /// </summary>
        public static void Apply(CookingStation c)
        {
            if (c.m_name != N_FrostFoundry) return;
            ProdStation cfg = ProdCfg.FrostFoundry;
            CookingStation o = ProdOrig.Of(c);

            if (cfg.On)
            {
                // The configured speed, floored at 0.1, becomes every conversion's cook time.
                float speed = Mathf.Max(0.1f, cfg.Speed.Value);
                if (c.m_conversion != null)
                    foreach (CookingStation.ItemConversion it in c.m_conversion)
                        if (it != null) it.m_cookTime = speed;

                float perFuelBase = o != null ? o.m_secPerFuel : cfg.Speed.Base / 5f;
                // Fuel time scales by the same ratio as cook time, with a minimum of 1. For
                // example, an original 30 s per fuel with Base 60 and speed 30 gives
                // round(30*30/60) = 15. Without a stored original, Base / 5 is used.
                c.m_secPerFuel = Mathf.Max(1, (int)System.Math.Round(perFuelBase * speed / cfg.Speed.Base));
            }
            else if (o != null)
            {
                /// 끄면 원본 값. 켰다가 껐을 때 흐르던 값이 남지 않게 한다.
                c.m_secPerFuel = o.m_secPerFuel;
                if (c.m_conversion != null && o.m_conversion != null)
                    foreach (CookingStation.ItemConversion it in c.m_conversion)
                        if (it != null)
                            foreach (CookingStation.ItemConversion oit in o.m_conversion)
                                if (oit != null && oit.m_from == it.m_from && oit.m_to == it.m_to) { it.m_cookTime = oit.m_cookTime; break; }
            }
        }

        public static void AutoFuel(CookingStation c, ZNetView nv)
        {
            if (c.m_fuelItem == null) return;
            // Need is capacity minus fuel rounded up. For example, max 10 and fuel 7.3 give 10 - 8
            // = 2.
            int need = c.m_maxFuel - (int)Math.Ceiling(Fuel(c));
            if (need <= 0) return;

            ProdStation cfg = ProdCfg.FrostFoundry;
            System.Collections.Generic.List<Container> cs = ProdChests.Find(c.transform.position, cfg.R, cfg.CheckWard);
            if (cs.Count == 0) return;

            bool cheated = false;
            int took = ProdChests.Take(cs, c.m_fuelItem.m_itemData.m_shared.m_name, need, ref cheated);  /// cheated 는 쓰지 않는다.
            if (took <= 0) return;

            if (nv.IsOwner() && D_setFuel != null)
            {
                // As owner, the fuel is written directly and the add effect plays once. Otherwise
                // one RPC_AddFuel per unit asks the owner to add it.
                D_setFuel(c, Fuel(c) + took);
                c.m_fuelAddedEffects.Create(c.transform.position, c.transform.rotation, c.transform, 1f);
            }
            else
            {
                for (int i = 0; i < took; i++) nv.InvokeRPC("RPC_AddFuel");
            }
        }
    }
}
