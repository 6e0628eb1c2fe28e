/*
 * Applies Harmony patches to only those types of this assembly whose namespace equals the given
 * one or sits under it and that carry a HarmonyPatch attribute. A failure on one type is logged
 * and the loop moves on to the next. FrameEnd forwards LateUpdate to PerfLog.OnFrameEnd.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Harmony 패치를 가진 내 네임스페이스의 타입만 동적으로 찾아 PatchAll(dll 전체)을 피한다.
namespace Meldador
{
    // 다른 MonoBehaviour의 Update가 끝난 뒤 PerfLog 한 틱을 낸다.
    [DefaultExecutionOrder(32000)]
    internal sealed class FrameEnd : MonoBehaviour
    {
        /// <summary>
        /// The very late execution order puts this LateUpdate after the LateUpdate of scripts with
        /// lower order values.
        /// </summary>
        private void LateUpdate() { PerfLog.OnFrameEnd(); }
    }

    internal static class Patcher
    {
        public static void PatchNamespace(Harmony harmony, string ns)
        {
            Type[] types;

            try { types = typeof(Patcher).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, x => x != null); }

            foreach (var t in types)
            {
                if (t.Namespace == null) continue;
                // Appending "." keeps "Meldador.Sub" but rejects a sibling namespace such as
                // "MeldadorX".
                if (t.Namespace != ns && !t.Namespace.StartsWith(ns + ".")) continue;
                if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try
                {
                    harmony.CreateClassProcessor(t).Patch();
                }
                catch (Exception e)
                {
                    // Walks to the innermost exception so that the logged message names the
                    // underlying cause.
                    for (; e.InnerException != null; e = e.InnerException) { }
                    Debug.LogError("[" + ns + "] 패치 실패: " + t.FullName + " — " + e.Message);
                }
            }
        }

        public static bool InNamespace(Type t, string ns)
        {
            return t.Namespace != null && (t.Namespace == ns || t.Namespace.StartsWith(ns + "."));
        }
    }
}
