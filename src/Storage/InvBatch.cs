/*
 * Holds back inventory Changed notifications while a batch is open and sends them when it closes.
 * Depth and Pending are shared static state; disposing a Scope lowers Depth and, once no scope
 * remains, calls Changed(false, false) on each pending inventory.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage
{
    /// <summary>
    /// 인벤토리 변경 알림(Changed) 묶음 처리. 묶음 안에서는 알림을
    /// 모아두었다가 묶음이 끝나는 시점에 한 번만 보낸다.
    /// </summary>
    internal static class InvBatch
    {
        public static int Depth;
        public static readonly List<Inventory> Pending = new List<Inventory>();

        public static readonly MethodInfo M_changed =
            AccessTools.Method(typeof(Inventory), "Changed");

        // Inventory.Changed(bool, bool)
        private static readonly Action<Inventory, bool, bool> D_changed = MakeChanged();

        private static Action<Inventory, bool, bool> MakeChanged()
        {
            try
            {
                // A delegate is used when binding works; any failure returns null so CallChanged
                // uses reflection instead.
                return M_changed == null
                    ? null
                    : AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                        M_changed, null, true);
            }
            catch
            {
                return null;
            }
        }

        public static void CallChanged(Inventory inv)
        {
            // Reflection wraps thrown exceptions, which Dispose unwraps through InnerException.
            if (D_changed != null) D_changed(inv, false, false);
            else M_changed.Invoke(inv, new object[] { false, false });
        }

        /// <summary>묶음이 끝날 때 모아둔 알림을 보낸다.</summary>
        public sealed class Scope : IDisposable
        {
            private bool _done;

            public void Dispose()
            {
                // A second Dispose does nothing, so Depth drops only once per scope.
                if (_done) return;
                _done = true;
                // Only the outermost scope sends; Depth 2 becomes 1 and returns.
                if (--Depth > 0) return;
                Depth = 0;
                // Copying then clearing means inventories added during a Changed call go to a
                // fresh list, not the one being looped.
                var pending = Pending.ToArray();
                Pending.Clear();
                foreach (var inv in pending)
                {
                    try
                    {
                        CallChanged(inv);
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and the remaining inventories are still notified.
                        Debug.LogWarning(
                            "[Meldador 상자] 인벤토리 갱신 실패: " + (ex.InnerException ?? ex).Message);
                    }
                }
            }
        }
    }
}
