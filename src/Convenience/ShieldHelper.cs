/*
 * Reads a humanoid's private right-hand and left-hand items through cached getters, falling back
 * to FieldInfo.GetValue when a getter could not be built. Busy and EquipDepth are static fields
 * shared with other code, and nothing here sets them.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using Config = Meldador.Convenience.PlayerModule;

namespace Meldador.Convenience {
    internal static class ShieldHelper {
        internal static readonly FieldInfo F_right = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        internal static readonly FieldInfo F_left = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        private static readonly Func<Humanoid, ItemDrop.ItemData> G_right = Fast.Getter<Humanoid, ItemDrop.ItemData>(F_right);
        private static readonly Func<Humanoid, ItemDrop.ItemData> G_left = Fast.Getter<Humanoid, ItemDrop.ItemData>(F_left);
        internal static ItemDrop.ItemData Right(Humanoid h) { return G_right != null ? G_right(h) : (ItemDrop.ItemData)F_right.GetValue(h); }
        internal static ItemDrop.ItemData Left(Humanoid h) { return G_left != null ? G_left(h) : (ItemDrop.ItemData)F_left.GetValue(h); }
        internal static bool Busy;
        internal static int EquipDepth;
    }
}
