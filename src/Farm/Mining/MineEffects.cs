/*
 * Cuts down mining effects and speeds up support checks on multi-part mine rocks. The DamageArea
 * transpiler reroutes every EffectList.Create call to a wrapper. When FewerEffects is on, that
 * wrapper spawns each effect list at most once per frame. The GetSupport prefix answers from a
 * per-rock map of collider to hit area, read through a compiled delegate. It falls back to vanilla
 * for null or ground-layer colliders, unmapped colliders, unbuildable maps and any exception. The
 * CheckSupport prefix hands each check to MineBatch while batching is on and not flushing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Farm.Mining
{
    [HarmonyPatch(typeof(MineRock5), "DamageArea")]
    static class MineEffects_DamageArea
    {
        /// <summary>
        /// Resolved once. If the method is not found, the transpiler rewrites nothing and logs a
        /// warning.
        /// </summary>
        static readonly MethodInfo M_create = AccessTools.Method(typeof(EffectList), "Create");

        public static GameObject[] Create(EffectList list, Vector3 pos,
            Quaternion rot, Transform parent, float scale, int variant, ZDOID gp)
        {
            if (list == null) return _none;
            if (AreaMining.FewerEffects != null && AreaMining.FewerEffects.Value)
            {
                int frame = Time.frameCount;
                // Example: two hits in frame 100 on the same list. The first stores 100 and
                // spawns, and the second sees 100 == 100 and returns the empty array. In frame 101
                // it spawns again.
                if (_lastFrame.TryGetValue(list, out var last) && last == frame) return _none;
                // Once more than 256 lists are tracked the whole table is cleared, so growth stays
                // bounded. A list may then spawn twice in the frame of the clear.
                if (_lastFrame.Count > 256) _lastFrame.Clear();
                _lastFrame[list] = frame;
            }
            return list.Create(pos, rot, parent, scale, variant, gp);
        }

        static readonly Dictionary<EffectList, int> _lastFrame = new Dictionary<EffectList, int>();
        static readonly GameObject[] _none = new GameObject[0];

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var replacement = AccessTools.Method(typeof(MineEffects_DamageArea), nameof(Create));
            int rewritten = 0;
            foreach (var instruction in instructions)
            {
                if (M_create != null && instruction.Calls(M_create))
                {
                    // Set to Call because the replacement is static. The same instruction object
                    // is edited, so its labels and blocks stay attached.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    rewritten++;
                }
                yield return instruction;
            }
            // Checked only after all instructions have been yielded.
            if (rewritten == 0) Plugin.Log.LogWarning("범위 채광: 효과 줄이기를 적용하지 못했습니다 (바닐라 효과 그대로).");
        }
    }

    // 콜라이더 → 히트존 맵으로 히트존의 m_supported 를 바로 읽는다.
    // 맵을 만들 수 없거나 찾지 못하면 바닐라 GetSupport 로 넘긴다.
    [HarmonyPatch(typeof(MineRock5), "GetSupport")]
    static class MineSupport_GetSupport
    {
        const string F_areas_name = "m_hitAreas";
        const string F_ground_name = "m_groundLayer";

        static readonly FieldInfo F_areas = AccessTools.Field(typeof(MineRock5), F_areas_name);
        static readonly FieldInfo F_ground = AccessTools.Field(typeof(MineRock5), F_ground_name);
        /// <summary>
        /// If the nested type is missing, the three fields that depend on it stay null and Prepare
        /// disables the patch.
        /// </summary>
        static readonly Type T_area = AccessTools.Inner(typeof(MineRock5), "HitArea");
        static readonly FieldInfo F_collider = T_area == null ? null : AccessTools.Field(T_area, "m_collider");
        static readonly FieldInfo F_supported = T_area == null ? null : AccessTools.Field(T_area, "m_supported");
        /// <summary>
        /// Static initializers run in textual order, so MakeSupported already sees T_area and
        /// F_supported.
        /// </summary>
        static readonly Func<object, bool> G_supported = MakeSupported();

        /// <summary>
        /// Zero also means "not read yet", so a ground layer of 0 is re-read on every call.
        /// </summary>
        static int _ground;
        /// <summary>
        /// Weak keys let a rock's map be collected along with the rock.
        /// </summary>
        static readonly ConditionalWeakTable<MineRock5, Dictionary<Collider, object>> _maps
            = new ConditionalWeakTable<MineRock5, Dictionary<Collider, object>>();

        static Func<object, bool> MakeSupported()
        {
            // bool MineRock5.HitArea::m_supported 을 리플렉션 없이 읽는 델리게이트
            try
            {
                if (F_supported == null) return null;
                // Compiles (object a) => ((HitArea)a).m_supported. Any failure yields null, which
                // Prepare rejects.
                var p = System.Linq.Expressions.Expression.Parameter(typeof(object), "a");
                return System.Linq.Expressions.Expression.Lambda<Func<object, bool>>(
                    System.Linq.Expressions.Expression.Field(
                        System.Linq.Expressions.Expression.Convert(p, T_area), F_supported), p).Compile();
            }
            catch { return null; }
        }

        /// <summary>
        /// Returning false makes Harmony skip this patch entirely.
        /// </summary>
        static bool Prepare()
        {
            return F_areas != null && F_ground != null && F_collider != null && G_supported != null;
        }

        // 히트존 개수가 달라지면 다시 훑어 만든다
        static Dictionary<Collider, object> Map(MineRock5 rock)
        {
            var areas = F_areas.GetValue(rock) as IList;
            if (areas == null) return null;
            var map = _maps.GetValue(rock, _ => new Dictionary<Collider, object>());
            // Rebuilt only when the area count changes. Example: 5 areas with 5 entries reuses the
            // map, while 6 areas clears and refills it.
            if (map.Count != areas.Count)
            {
                map.Clear();
                foreach (var area in areas)
                {
                    var collider = area == null ? null : F_collider.GetValue(area) as Collider;
                    if (collider != null && !map.ContainsKey(collider)) map[collider] = area;
                }
                // A null area, a null collider or a repeated collider leaves fewer entries than
                // areas. The map is then emptied, so the next call rebuilds and tries again.
                if (map.Count != areas.Count) { map.Clear(); return null; }   // 중복 콜라이더 → 바닐라로
            }
            return map;
        }

        static bool Prefix(MineRock5 __instance, Collider c, ref bool __result)
        {
            try
            {
                if (c == null) return true;
                // Read from a static field, hence the null target.
                if (_ground == 0) _ground = (int)F_ground.GetValue(null);
                if (c.gameObject.layer == _ground) return true;

                var map = Map(__instance);
                if (map == null || !map.TryGetValue(c, out var area)) return true;
                // Returning false skips the original and returns the stored hit area's flag.
                __result = G_supported(area);
                return false;
            }
            catch { return true; }         // 매핑이 깨지면 조용히 바닐라로
        }
    }

    // 범위 채광 중에는 받침대 검사를 MineBatch 에 미룬다. 꺼져 있거나 비우는 중이면 바닐라대로 돈다.
    [HarmonyPatch(typeof(MineRock5), "CheckSupport")]
    static class MineBatch_CheckSupport
    {
        static bool Prefix(MineRock5 __instance)
        {
            if (MineBatch.Flushing || !MineBatch.On) return true;   // 바닐라 검사
            try
            {
                // Returning false means vanilla does not check now; MineBatch does it later.
                MineBatch.DeferSupport(__instance);
                return false;
            }
            catch { return true; }
        }
    }
}
