/*
 * Reaches the cooking station's private members and scales each conversion's cook time by a
 * setting. It resolves the slot, conversion and spawn methods and the nested Status enum by
 * reflection, then builds typed delegates for them once at class load. Slot access goes through
 * DynamicMethod IL so the caller can pass the status as a plain int; if IL generation throws, each
 * delegate falls back to MethodInfo.Invoke. A delegate stays null when its method or the Status
 * type is not found.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    internal static class ProdCookStation
    {
        internal static readonly FieldInfo F_nview = AccessTools.Field(typeof(CookingStation), "m_nview");
        internal static readonly Func<CookingStation, ZNetView> NView =
            Fast.Getter<CookingStation, ZNetView>(F_nview);

        internal static readonly MethodInfo M_getSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");
        internal static readonly MethodInfo M_setSlot = AccessTools.Method(typeof(CookingStation), "SetSlot");
        internal static readonly MethodInfo M_conv    = AccessTools.Method(typeof(CookingStation), "GetItemConversion", new Type[] { typeof(string) });
        internal static readonly MethodInfo M_spawn   = AccessTools.Method(typeof(CookingStation), "SpawnItem");

        private static readonly Type T_status = AccessTools.Inner(typeof(CookingStation), "Status");

        /// <summary>
        /// Boxes an int as the Status enum, for calls that need the real enum type.
        /// </summary>
        internal static object Status(int v) { return Enum.ToObject(T_status, v); }

        // 델리게이트는 MethodDelegate 로, 안 되면 리플렉션 폴백.
        internal static readonly ProdCookStation.GetSlotFn GetSlot = MakeGetSlot();
        internal static readonly ProdCookStation.SetSlotFn SetSlot = MakeSetSlot();
        internal static readonly Func<CookingStation, string, CookingStation.ItemConversion> GetConv = MakeConv();
        internal static readonly Action<CookingStation, string, int, Vector3, bool> Spawn = MakeSpawn();

        /// <summary>
        /// Tries a direct open-instance delegate first and wraps Invoke if binding throws.
        /// </summary>
        private static Func<CookingStation, string, CookingStation.ItemConversion> MakeConv()
        {
            if (M_conv == null) return null;
            try { return AccessTools.MethodDelegate<Func<CookingStation, string, CookingStation.ItemConversion>>(M_conv); }
            catch { return (cs, n) => M_conv.Invoke(cs, new object[] { n }) as CookingStation.ItemConversion; }
        }
        private static Action<CookingStation, string, int, Vector3, bool> MakeSpawn()
        {
            if (M_spawn == null) return null;
            try { return AccessTools.MethodDelegate<Action<CookingStation, string, int, Vector3, bool>>(M_spawn); }
            catch { return (cs, n, i, p, ch) => M_spawn.Invoke(cs, new object[] { n, i, p, ch }); }
        }

        internal delegate void GetSlotFn(CookingStation cs, int slot,
            out string name, out float time, out int status, out bool cheated);
        internal delegate void SetSlotFn(CookingStation cs, int slot, string name,
            float time, int status, bool cheated, long sender);

        private static GetSlotFn MakeGetSlot()
        {
            if (M_getSlot == null || T_status == null) return null;
            try
            {
                // The last argument, true, skips visibility checks, so the IL may call the private
                // GetSlot.
                var dm = new DynamicMethod("LanremexCookGetSlot", null,
                    new[] { typeof(CookingStation), typeof(int), typeof(string).MakeByRefType(),
                            typeof(float).MakeByRefType(), typeof(int).MakeByRefType(),
                            typeof(bool).MakeByRefType() }, typeof(ProdCookStation).Module, true);
                var il = dm.GetILGenerator();
                // Local 0 receives the status as the enum type the real method expects.
                il.DeclareLocal(T_status);
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1);
                // Stack for GetSlot: station, slot, the name and time refs, the address of the
                // enum local, then the cheated ref from argument 5.
                il.Emit(OpCodes.Ldarg_2); il.Emit(OpCodes.Ldarg_3); il.Emit(OpCodes.Ldloca_S, (byte)0);
                il.Emit(OpCodes.Ldarg_S, (byte)5); il.Emit(OpCodes.Call, M_getSlot);
                // After the call, the enum value is stored as a 4-byte int through the status ref
                // in argument 4.
                il.Emit(OpCodes.Ldarg_S, (byte)4); il.Emit(OpCodes.Ldloc_0); il.Emit(OpCodes.Stind_I4);
                il.Emit(OpCodes.Ret);
                return (GetSlotFn)dm.CreateDelegate(typeof(GetSlotFn));
            }
            catch { return (CookingStation cs, int slot, out string name, out float time, out int status, out bool cheated) =>
            {
                // Invoke writes out-parameter results back into this array, so slots 1 to 4 hold
                // name, time, boxed enum and cheated afterwards; a null status reads as 0.
                object[] a = { slot, null, 0f, null, false };
                M_getSlot.Invoke(cs, a);
                name = a[1] as string; time = (float)a[2];
                status = a[3] != null ? System.Convert.ToInt32(a[3]) : 0; cheated = (bool)a[4];
            };}
        }

        private static SetSlotFn MakeSetSlot()
        {
            if (M_setSlot == null || T_status == null) return null;
            try
            {
                var dm = new DynamicMethod("LanremexCookSetSlot", null,
                    new[] { typeof(CookingStation), typeof(int), typeof(string), typeof(float),
                            typeof(int), typeof(bool), typeof(long) }, typeof(ProdCookStation).Module, true);
                var il = dm.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldarg_2);
                il.Emit(OpCodes.Ldarg_3);
                // The int status is passed straight where SetSlot takes the enum, so no conversion
                // is needed; only the reflection fallback boxes it through Status.
                il.Emit(OpCodes.Ldarg_S, (byte)4);
                il.Emit(OpCodes.Ldarg_S, (byte)5); il.Emit(OpCodes.Ldarg_S, (byte)6);
                il.Emit(OpCodes.Call, M_setSlot);
                il.Emit(OpCodes.Ret);
                return (SetSlotFn)dm.CreateDelegate(typeof(SetSlotFn));
            }
            catch { return (cs, slot, name, time, status, cheated, sender) =>
                M_setSlot.Invoke(cs, new object[] { slot, name, time, Status(status), cheated, sender });}
        }

        /// <summary>화덕일 때만 — 프로스트 파운드리와 구분한다.</summary>
        public static bool IsFood(CookingStation cs)
        {
            // Any station whose name differs from ProdCooking.N_FrostFoundry counts as food.
            return cs != null && cs.m_name != ProdCooking.N_FrostFoundry;
        }

        /// <summary>
        /// Keyed weakly by conversion object and holding the cook time first seen, so entries
        /// vanish along with their conversions.
        /// </summary>
        private static readonly ConditionalWeakTable<CookingStation.ItemConversion, StrongBox<float>> _origTime =
            new ConditionalWeakTable<CookingStation.ItemConversion, StrongBox<float>>();

        public static void ApplyTimes(CookingStation cs)
        {
            if (cs.m_conversion == null || !IsFood(cs)) return;
            // With cooking off the multiplier is 1, which restores the original times; otherwise
            // it is at least 0.05.
            float mult = ProdCfg.CookOn.Value ? Mathf.Max(0.05f, ProdCfg.CookTimeMult.Value) : 1f;
            foreach (CookingStation.ItemConversion c in cs.m_conversion)
            {
                if (c == null) continue;
                StrongBox<float> orig;
                if (!_origTime.TryGetValue(c, out orig)) { orig = new StrongBox<float>(c.m_cookTime); _origTime.Add(c, orig); }
                // Always scales from the stored original, so repeated calls do not compound: an
                // original of 25 at 0.5 gives 12.5, and later at 2 gives 50.
                c.m_cookTime = orig.Value * mult;
            }
        }
    }
}
