/*
 * For inventory grids that SpawnPicker owns, replaces the game's item tooltip with a title and
 * text from SpawnPicker. UITooltip is resolved by name from assembly_guiutils, and its Set method
 * is called through a compiled delegate, or through reflection if the delegate cannot be built.
 * When SpawnPicker supplies no text or anything throws, the game builds its usual tooltip.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage
{
    [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
    internal static class SP_TooltipTopic
    {
        static readonly Type T_tip = Type.GetType("UITooltip, assembly_guiutils");
        static readonly MethodInfo M_set = T_tip == null ? null
            : AccessTools.Method(T_tip, "Set", new[] { typeof(string), typeof(string), typeof(RectTransform), typeof(Vector2) });
        static readonly Func<InventoryGrid, RectTransform> G_anchor =
            Fast.Getter<InventoryGrid, RectTransform>(AccessTools.Field(typeof(InventoryGrid), "m_tooltipAnchor"));
        /// <summary>
        /// A single argument array is reused for the reflection path to avoid allocating on each
        /// tooltip.
        /// </summary>
        static readonly object[] _args = new object[4];

        // Compiled setter; falls back to MethodInfo.Invoke when it cannot be built.
        static Action<object, string, string, RectTransform, Vector2> MakeSet()
        {
            // Without a resolved Set method, there is nothing to compile.
            if (M_set == null) return null;
            try
            {
                var dm = new DynamicMethod("LanremexTipSet", null,
                    new[] { typeof(object), typeof(string), typeof(string), typeof(RectTransform), typeof(Vector2) },
                    typeof(SP_TooltipTopic).Module, true);
                var il = dm.GetILGenerator();
                // The tooltip arrives as object, so it is cast to UITooltip before Set is called
                // on it.
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Castclass, T_tip);
                il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldarg_2);
                il.Emit(OpCodes.Ldarg_3); il.Emit(OpCodes.Ldarg_S, (byte)4);
                il.Emit(OpCodes.Callvirt, M_set);
                il.Emit(OpCodes.Ret);
                return (Action<object, string, string, RectTransform, Vector2>)
                    dm.CreateDelegate(typeof(Action<object, string, string, RectTransform, Vector2>));
            }
            catch { return null; }
        }
        /// <summary>
        /// Static initializers run in textual order, so M_set and T_tip are already assigned when
        /// MakeSet runs here.
        /// </summary>
        static readonly Action<object, string, string, RectTransform, Vector2> D_set = MakeSet();

        static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, object tooltip)
        {
            if (!SpawnPicker.Active || M_set == null || tooltip == null || !SpawnPicker.IsMine(__instance)) return true;
            try
            {
                string title = SpawnPicker.Topic(item);
                string text = SpawnPicker.Tooltip(item);
                // A null title or text leaves the game to build its own tooltip.
                if (title == null || text == null) return true;
                // A missing anchor field gives a null anchor, which is passed to Set unchanged.
                RectTransform anchor = G_anchor == null ? null : G_anchor(__instance);
                if (D_set != null) D_set(tooltip, title, text, anchor, Vector2.zero);
                else
                {
                    _args[0] = title; _args[1] = text; _args[2] = anchor; _args[3] = Vector2.zero;
                    M_set.Invoke(tooltip, _args);
                }
                // Skips the game's tooltip creation once this one has been set.
                return false;
            }
            catch { return true; }
        }
    }
}
