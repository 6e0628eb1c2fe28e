/*
 * Assorted Harmony patches. Just before an autosave, the minimap data cache is prebuilt once, and
 * SetMapData clears that cache. ItemDrop.TimedDestruction gets a configurable lifetime in place of
 * the 3600 constant, plus a prefix that can keep animal food lying near tamed eaters.
 * Player.RemovePiece has its removable check replaced by CanRemove, so ships can be taken apart
 * with the hammer. Player.UpdatePlacement input is filtered by PieceClickGuard.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Meldador.Storage;
using UnityEngine;

namespace Meldador.Convenience
{
    [HarmonyPatch(typeof(Game), "UpdateSaving")]
    internal static class Patch_Game_UpdateSaving_Prebuild
    {
        /// <summary>
        /// Holds the save interval that the prebuild already ran for during the current countdown;
        /// -1 means not yet armed.
        /// </summary>
        private static float _armedFor = -1f;

        private static void Postfix(Game __instance)
        {
            try
            {
                // Example: an interval of 1800 and a timer of 1798.5 leave 1.5 s, inside the 2 s
                // window, so the prebuild runs once. Later frames in that window return early
                // because _armedFor equals the interval. Once the timer resets, left rises above 2
                // and the patch disarms.
                float left = Game.m_saveInterval - __instance.m_saveTimer;
                if (left > 2f) { _armedFor = -1f; return; }
                if (left <= 0f || _armedFor == Game.m_saveInterval) return;
                _armedFor = Game.m_saveInterval;
                if (Minimap.instance != null)
                    Patch_Minimap_GetMapData_Fast.Prebuild(Minimap.instance);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Minimap), "SetMapData")]
    internal static class Patch_Minimap_SetMapData_ClearCache
    {
        private static void Postfix()
        {
            // Any failure is ignored, so vanilla SetMapData has already completed normally.
            try { Patch_Minimap_GetMapData_Fast.Clear(); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "TimedDestruction")]
    internal static class Patch_ItemDrop_TimedDestruction
    {
        /// <summary>
        /// This is null if the method cannot be bound, and the age check is then skipped.
        /// </summary>
        private static readonly Func<ItemDrop, double> D_age = Fast.Method<Func<ItemDrop, double>>(AccessTools.Method(typeof(ItemDrop), "GetTimeSinceSpawned"));

        /// <summary>
        /// Returning true lets vanilla TimedDestruction run. That happens when the feature is off,
        /// the item is younger than Duration(), a player is within 25 m, or the item is inside a
        /// player base. Otherwise vanilla runs only if no tamed eater is near.
        /// </summary>
        private static bool Prefix(ItemDrop __instance)
        {
            try
            {
                if (!PlayerModule.KeepAnimalFood.Value) return true;
                if (D_age != null && D_age(__instance) <= Duration()) return true;
                var pos = __instance.transform.position;
                if (Player.IsPlayerInRange(pos, 25f)) return true;
                if (EffectArea.IsPointInsideArea(pos, EffectArea.Type.PlayerBase, 0f)) return true;
                return !AnimalFood.NearTamedEater(__instance);
            }
            catch { return true; }
        }

        public static double Duration()
        {
            // Example: 7200 becomes 3600, and a negative value becomes 0.
            return Mathf.Clamp(PlayerModule.DroppedItemSeconds.Value, 0f, 3600f);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var repl = AccessTools.Method(typeof(Patch_ItemDrop_TimedDestruction), nameof(Duration));
            bool done = false;
            foreach (var x in instructions)
            {
                // Only the first ldc.r8 near 3600 is replaced. The static Duration() pushes a
                // double just as the constant did, so the stack is unchanged.
                if (!done && x.opcode == OpCodes.Ldc_R8 && x.operand is double && Math.Abs((double)x.operand - 3600d) < 0.5)
                {
                    x.opcode = OpCodes.Call;
                    x.operand = repl;
                    done = true;
                }
                yield return x;
            }
            if (!done)
                Plugin.Log.LogWarning("바닥 아이템 유지 시간: ItemDrop.TimedDestruction 에서 3600 을 찾지 못했습니다.");
        }
    }

    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class ShipRemove
    {
        private static readonly FieldInfo F_canBeRemoved = AccessTools.Field(typeof(Piece), "m_canBeRemoved");

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins)
        {
            int n = 0;
            foreach (var x in ins)
            {
                // Every matching load is replaced, and MoveLabelsFrom keeps branches that targeted
                // the ldfld pointing at the new call.
                if (F_canBeRemoved != null && x.opcode == System.Reflection.Emit.OpCodes.Ldfld && x.operand as FieldInfo == F_canBeRemoved)
                {
                    // CanRemove(piece): 원래 스택에 있는 piece 를 넘겨서 bool 하나로 바뀜.
                    n++;
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ShipRemove), nameof(CanRemove))).MoveLabelsFrom(x);
                    continue;
                }
                yield return x;
            }
            if (n == 0)
                Plugin.Log.LogWarning("망치로 배 부수기: Player.RemovePiece 에서 부수기 가능 검사를 찾지 못했습니다 (게임 업데이트?)");
        }

        /// 부수기가 막힌 조각이라도 배라면 설정에 따라 부술 수 있게 한다.
        public static bool CanRemove(Piece piece)
        {
            // Pieces that vanilla already allows to be removed pass unchanged. Blocked pieces pass
            // only if they contain a Ship and both the build and ship-remove settings are on.
            if (piece.m_canBeRemoved) return true;
            // An exception here counts as not removable.
            try { return PlayerModule.BuildOn.Value && PlayerModule.ShipRemove.Value && piece.GetComponentInChildren<Ship>() != null; }
            catch { return false; }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class P_PieceClickGuard_Place
    {
        /// <summary>
        /// VeryHigh priority lets the filter change takeInput before prefixes with lower priority
        /// see it.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(Player __instance, ref bool takeInput)
        {
            PieceClickGuard.Filter(__instance, ref takeInput);
        }
    }
}
