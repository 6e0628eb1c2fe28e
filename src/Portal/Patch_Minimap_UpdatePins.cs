/*
 * While a warp selection is active, the prefix cuts the minimap's pin list down to warp pins for
 * the length of UpdatePins and destroys the markers of the pins it removes. The finalizer then
 * rebuilds the list. The prefix copies the full list into a shared static buffer and passes that
 * buffer through Harmony's __state. The finalizer uses it to restore the original order. It keeps
 * only the warp pins that are still present and appends any pins created during the call. The
 * buffers are static, so one restore must finish before the next prefix fills them again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Portal
{
    // 워프 선택 중에는 UpdatePins 실행 동안만 워프포인트만 남겼다가,
    // 끝나면 원래 핀 목록을 원래 순서대로 되돌린다.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
    internal static class Patch_Minimap_UpdatePins
    {
        private static readonly FieldInfo F_pins = AccessTools.Field(typeof(Minimap), "m_pins");
        /// <summary>
        /// When this getter is null, PinsRef falls back to reflection on the same field.
        /// </summary>
        private static readonly System.Func<Minimap, List<Minimap.PinData>> G_pins = Fast.Getter<Minimap, List<Minimap.PinData>>(F_pins);

        private static List<Minimap.PinData> PinsRef(Minimap m)
        {
            if (G_pins != null) return G_pins(m);
            return (List<Minimap.PinData>)F_pins.GetValue(m);
        }

        private static readonly MethodInfo M_destroyMarker = AccessTools.Method(typeof(Minimap), "DestroyPinMarker");
        /// <summary>
        /// These are reused scratch buffers. The finalizer clears all four after each restore.
        /// </summary>
        private static readonly List<Minimap.PinData> _saved = new List<Minimap.PinData>();
        private static readonly List<Minimap.PinData> _added = new List<Minimap.PinData>();
        private static readonly HashSet<Minimap.PinData> _current = new HashSet<Minimap.PinData>();
        private static readonly HashSet<Minimap.PinData> _savedSet = new HashSet<Minimap.PinData>();

        private static void Prefix(Minimap __instance, out List<Minimap.PinData> __state)
        {
            // A null state tells the finalizer that there is nothing to restore.
            __state = null;
            if (!WarpMap.Selecting) return;
            List<Minimap.PinData> pins = PinsRef(__instance);
            if (pins == null) return;
            _saved.Clear();
            _saved.AddRange(pins);
            __state = _saved;                                          // 되돌릴 실제 목록 + 원본 순서
            // Walking backwards means RemoveAt never shifts an index that has not been visited
            // yet.
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                Minimap.PinData p = pins[i];
                if (!WarpMap.IsWarpPin(p))
                {
                    if (p != null && p.m_uiElement != null)
                    {
                        // Any exception is swallowed, so the pin is still removed even if
                        // destroying its marker fails.
                        try { M_destroyMarker.Invoke(__instance, new object[] { p }); } catch { }
                    }
                    pins.RemoveAt(i);
                }
            }
        }

        // 원래 핀을 원래 순서대로 되돌리고, UpdatePins 중 새로 만들어진 핀은 목록 끝에
        static System.Exception Finalizer(Minimap __instance, List<Minimap.PinData> __state, System.Exception __exception)
        {
            if (__state != null)
            {
                List<Minimap.PinData> pins = PinsRef(__instance);
                if (pins != null)
                {
                    _current.Clear();
                    _current.UnionWith(pins);
                    _savedSet.Clear();
                    _savedSet.UnionWith(__state);
                    _added.Clear();
                    // Pins that were not in the snapshot were created while UpdatePins ran.
                    foreach (Minimap.PinData p in pins) if (!_savedSet.Contains(p)) _added.Add(p);
                    pins.Clear();
                    // Non-warp pins always come back, but a warp pin returns only if UpdatePins
                    // kept it. For example, saved [A, W1, B, W2] and current [W1, N] give [A, W1,
                    // B, N].
                    foreach (Minimap.PinData p in __state) if (!WarpMap.IsWarpPin(p) || _current.Contains(p)) pins.Add(p);   // 남아 있는 워프포인트는 원본 순서대로
                    pins.AddRange(_added);                                                                                  // 그 후 만들어진 핀
                    _saved.Clear(); _added.Clear(); _current.Clear(); _savedSet.Clear();
                }
            }
            // Returning the exception rethrows it, so the list is restored even when UpdatePins
            // throws.
            return __exception;
        }
    }
}
