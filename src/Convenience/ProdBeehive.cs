/*
 * Reads a Beehive's private network view and honey level through cached delegates, falling back to
 * reflection when a delegate could not be built. Apply sets the configured seconds per honey unit,
 * and when the setting is off it puts back the recorded original. Deposit hands honey to
 * ProdHive.DepositLevels for nearby chests and plays the spawn effect when anything was taken.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Meldador.Convenience {
    internal static class ProdBeehive {
        internal static readonly FieldInfo F_nview = AccessTools.Field(typeof(Beehive), "m_nview");
        private static readonly MethodInfo M_level = AccessTools.Method(typeof(Beehive), "GetHoneyLevel");
        private static readonly MethodInfo M_inc = AccessTools.Method(typeof(Beehive), "IncreseLevel", new Type[] { typeof(int) });
        private static readonly Func<Beehive, ZNetView> G_nview = Fast.Getter<Beehive, ZNetView>(F_nview);
        private static readonly Func<Beehive, int> D_level = Fast.Method<Func<Beehive, int>>(M_level);

        internal static ZNetView NView(Beehive b) { return G_nview != null ? G_nview(b) : F_nview.GetValue(b) as ZNetView; }
        internal static int Level(Beehive b) { return D_level != null ? D_level(b) : (int)M_level.Invoke(b, null); }

        internal static void Apply(Beehive b) {
            ProdStation c = ProdCfg.Beehive;
            if (c.On)
                b.m_secPerUnit = Mathf.Max(1f, c.Speed.Value);
            else {
                Beehive o = ProdOrig.Of<Beehive>(b);
                // With no recorded original, the current value is left unchanged.
                if (o != null)
                    b.m_secPerUnit = o.m_secPerUnit;
            }
        }

        internal static int Deposit(Beehive b, int level) {
            if (b.m_honeyItem == null)
                return 0;
            // The callback passes each decrease count to IncreseLevel through reflection. Items
            // are placed at the spawn point.
            int taken = ProdHive.DepositLevels(b, level, b.m_honeyItem.gameObject, b.m_honeyItem.m_itemData, ProdCfg.Beehive.R, delegate (int dec) { M_inc.Invoke(b, new object[] { dec }); }, b.m_spawnPoint.position);
            if (taken > 0)
                b.m_spawnEffect.Create(b.m_spawnPoint.position, Quaternion.identity);
            return taken;
        }
    }
}
