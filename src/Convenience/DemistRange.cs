/*
 * Scales each Demister's force-field end range by a configured multiplier while keeping the
 * unscaled value. Apply reads the m_forceField object by reflection and stores the first endRange
 * it sees per Demister in a weak table. It then sets endRange to that original times Mult.
 * ApplyAll runs this over every listed demister, and an OnEnable postfix applies it as each one
 * turns on.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// 안개 걷기(Demister) 범위. ForceField 의 endRange 를 원본 × 배율로 맞춘다.
    /// </summary>
    internal static class DemistRange
    {
        private static readonly FieldInfo F_field = AccessTools.Field(typeof(Demister), "m_forceField");
        private static PropertyInfo _endRange;
        /// <summary>
        /// Weak keys let entries go away with their Demister. Because only the first reading is
        /// stored, repeated Apply calls never compound the multiplier.
        /// </summary>
        private static readonly ConditionalWeakTable<Demister, Orig> _orig = new ConditionalWeakTable<Demister, Orig>();

        private sealed class Orig { public float Range; }

        /// <summary>
        /// 건축물에 달린 것은 DemistPieceMult, 그 밖에는 DemistItemMult (0.5~5). 꺼져 있으면 1.
        /// </summary>
        private static float Mult(Demister d)
        {
            if (PlayerModule.DemistOn != null && !PlayerModule.DemistOn.Value) return 1f;
            // For example, a demister under a Piece with DemistPieceMult 8 gets 5 after clamping.
            return Mathf.Clamp(d.GetComponentInParent<Piece>() != null ? PlayerModule.DemistPieceMult.Value : PlayerModule.DemistItemMult.Value, 0.5f, 5f);
        }

        public static void Apply(Demister d)
        {
            if (d == null || F_field == null) return;
            object inst = F_field.GetValue(d);
            // The second test catches destroyed Unity objects, which are non-null references that
            // compare false.
            if (inst == null || (inst is UnityEngine.Object && !(UnityEngine.Object)inst)) return;
            // The property is looked up once from the first instance's runtime type and reused for
            // all later ones.
            if (_endRange == null) _endRange = inst.GetType().GetProperty("endRange", BindingFlags.Public | BindingFlags.Instance);
            if (_endRange == null) return;

            Orig o;
            if (!_orig.TryGetValue(d, out o))
            {
                o = new Orig { Range = System.Convert.ToSingle(_endRange.GetValue(inst, null)) };
                _orig.Add(d, o);
            }
            float target = o.Range * Mult(d);
            float cur = System.Convert.ToSingle(_endRange.GetValue(inst, null));
            // It writes only when the range is off by more than 0.001, so settled ranges are left
            // untouched.
            if (Mathf.Abs(cur - target) > 0.001f) _endRange.SetValue(inst, target, null);
        }

        public static void ApplyAll()
        {
            try
            {
                foreach (Demister d in Demister.GetDemisters()) Apply(d);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("안개 걷기 범위: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Demister), "OnEnable")]
    internal static class Patch_Demister_OnEnable
    {
        static void Postfix(Demister __instance)
        {
            try { DemistRange.Apply(__instance); }
            catch (System.Exception e) { Plugin.Log.LogWarning("안개 걷기 범위: " + e.Message); }
        }
    }
}
