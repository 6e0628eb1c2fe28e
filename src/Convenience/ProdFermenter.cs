/*
 * Fermenter automation. A hover postfix appends the remaining time while a fermenter is
 * fermenting, and ProdFermenter holds the reflection handles and helpers behind it. The helpers
 * set the fermentation duration from config, pull ingredients from nearby chests, and route tapped
 * output into chests. Private Fermenter members are reached through cached FieldInfo and
 * MethodInfo; a delegate from Fast, or a DynamicMethod, is used when it could be built, with plain
 * reflection as the fallback when it is null. AutoFuel feeds one matching item per call through
 * the RPC_AddItem RPC. DelayedTap deposits output into chests, hands leftovers to ProdDefer when
 * Deposit reports blocked, and drops what remains at the output point.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience;

[HarmonyPatch(typeof(Fermenter), "GetHoverText")]
static class ProdPatch_Fermenter_GetHoverText
{
    static void Postfix(Fermenter __instance, ref string __result)
    {
        try
        {
            // Extra text is added only when the fermenter feature and its show option are on and
            // vanilla produced a non-empty hover text.
            if (!ProdCfg.Fermenter.On || !ProdCfg.FermenterShow.Value || string.IsNullOrEmpty(__result)) return;

            var nv = ProdFermenter.NView(__instance);
            if (nv == null || !nv.IsValid()) return;

            var extra = ProdFermenter.HoverExtra(__instance);
            if (extra != null) __result = __result + extra;
        }
        catch (Exception e)
        {
            ProdSmelter.LogOnce("Fermenter.GetHoverText", e);
        }
    }
}

static class ProdFermenter
{
    /// <summary>
    /// Status codes compared against the result of GetStatus; HoverExtra only checks Fermenting.
    /// </summary>
    public const int Empty = 0;
    public const int Fermenting = 1;
    public const int Exposed = 2;
    public const int Ready = 3;

    public static readonly FieldInfo F_nview = AccessTools.Field(typeof(Fermenter), "m_nview");
    static readonly MethodInfo M_status = AccessTools.Method(typeof(Fermenter), "GetStatus");
    static readonly MethodInfo M_find = AccessTools.Method(typeof(Fermenter), "FindCookableItem", new[] { typeof(Inventory) });
    static readonly MethodInfo M_conv = AccessTools.Method(typeof(Fermenter), "GetItemConversion", new[] { typeof(int) });
    static readonly MethodInfo M_time = AccessTools.Method(typeof(Fermenter), "GetFermentationTime");
    static readonly FieldInfo F_tapItem = AccessTools.Field(typeof(Fermenter), "m_delayedTapItem");
    static readonly FieldInfo F_tapCheated = AccessTools.Field(typeof(Fermenter), "m_delayedTapItemCheated");
    static readonly FieldInfo F_exposed = AccessTools.Field(typeof(Fermenter), "m_exposed");
    static readonly Func<Fermenter, ZNetView> G_nview = Fast.Getter<Fermenter, ZNetView>(F_nview);
    static readonly Func<Fermenter, int> D_status = MakeStatus();
    static readonly Func<Fermenter, double> D_time = Fast.Method<Func<Fermenter, double>>(M_time);
    static readonly Func<Fermenter, bool> G_exposed = Fast.Getter<Fermenter, bool>(F_exposed);
    static readonly Dictionary<string, List<string>> _fromNames = new Dictionary<string, List<string>>();

    public static ZNetView NView(Fermenter f)
    {
        if (G_nview != null) return G_nview(f);
        return F_nview.GetValue(f) as ZNetView;
    }

    /// <summary>
    /// Emits IL that loads the fermenter and calls the private GetStatus, with skipVisibility set
    /// so the call is allowed. Any failure returns null, so Status falls back to Invoke plus
    /// Convert.ToInt32.
    /// </summary>
    static Func<Fermenter, int> MakeStatus()
    {
        try
        {
            var dm = new DynamicMethod("HK_FermenterStatus", typeof(int), new[] { typeof(Fermenter) }, typeof(ProdFermenter), true);
            var il = dm.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, M_status);
            il.Emit(OpCodes.Ret);
            return (Func<Fermenter, int>)dm.CreateDelegate(typeof(Func<Fermenter, int>));
        }
        catch
        {
            return null;
        }
    }

    public static int Status(Fermenter f)
    {
        if (D_status != null) return D_status(f);
        return Convert.ToInt32(M_status.Invoke(f, null));
    }

    public static void Apply(Fermenter f)
    {
        var st = ProdCfg.Fermenter;

        // When on, the duration comes from Speed with a floor of 1, so a Speed of 0 becomes 1.
        if (st.On)
        {
            f.m_fermentationDuration = Mathf.Max(1f, st.Speed.Value);
            return;
        }

        // When off, the duration is restored from ProdOrig if it has a record; otherwise it is
        // left unchanged.
        var orig = ProdOrig.Of(f);
        if (orig != null) f.m_fermentationDuration = orig.m_fermentationDuration;
    }

    static List<string> FromNames(Fermenter f)
    {
        // The cache key joins the name and the conversion count, so fermenters with the same name
        // but a different number of conversions get separate lists. Each list is built once per
        // key and then reused.
        string key = f.m_name + "|" + (f.m_conversion != null ? f.m_conversion.Count : 0).ToString();

        if (_fromNames.TryGetValue(key, out var names)) return names;

        names = new List<string>();

        if (f.m_conversion != null)
        {
            foreach (var conv in f.m_conversion)
            {
                if (conv != null && conv.m_from != null && conv.m_from.m_itemData != null && conv.m_from.m_itemData.m_shared != null)
                    names.Add(conv.m_from.m_itemData.m_shared.m_name);
            }
        }

        _fromNames[key] = names;
        return names;
    }

    public static void AutoFuel(Fermenter f, ZNetView nv)
    {
        var st = ProdCfg.Fermenter;

        foreach (var c in ProdChests.Find(f.transform.position, st.R, st.CheckWard))
        {
            if (c == null) continue;

            var inv = c.GetInventory();

            // The ChestIndex name check is a cheap filter run before the reflective
            // FindCookableItem call.
            if (inv == null || !ChestIndex.HasAny(inv, FromNames(f))) continue;
            if (!(M_find.Invoke(f, new object[] { inv }) is ItemDrop.ItemData)) continue;
            // Chests that ProdChests.TryUse rejects are skipped. After it succeeds, the inventory
            // is fetched and searched again before anything is removed.
            if (!ProdChests.TryUse(c)) continue;

            inv = c.GetInventory();

            var item = M_find.Invoke(f, new object[] { inv }) as ItemDrop.ItemData;
            if (item == null || item.m_dropPrefab == null) continue;

            bool cheated = item.m_cheated;
            string prefabName = item.m_dropPrefab.name;

            if (inv.RemoveItem(item, 1))
            {
                // The fermenter is sent the stable hash of the prefab name and the cheated flag,
                // and the method returns after the first successful removal, so at most one item
                // moves per call.
                nv.InvokeRPC("RPC_AddItem", prefabName.GetStableHashCode(), cheated);
                return;
            }
        }
    }

    public static void DelayedTap(Fermenter f, ZNetView nv)
    {
        f.m_spawnEffects.Create(f.m_outputPoint.transform.position, Quaternion.identity);

        int tapItem = (int)F_tapItem.GetValue(f);

        var conv = M_conv.Invoke(f, new object[] { tapItem }) as Fermenter.ItemConversion;
        if (conv == null || conv.m_to == null) return;

        // The output is cheated if either the tap flag or the queued ZDO flag says so, unless
        // cheat checks are bypassed.
        bool cheated = ((bool)F_tapCheated.GetValue(f) || ProdChests.QueuedCheated(nv.GetZDO())) && !PlayerProfile.s_bypassCheatChecks;
        int produced = conv.m_producedItems;

        var st = ProdCfg.Fermenter;

        int stored = ProdChests.Deposit(ProdChests.Find(f.transform.position, st.R, st.CheckWard), conv.m_to.gameObject, produced, cheated, out bool blocked);

        // A leftover that ProdDefer accepts counts as stored. With 6 produced, 4 stored and
        // blocked set, Add takes 2, stored becomes 6, and nothing drops.
        if (produced - stored > 0 & blocked && ProdDefer.Add(nv.GetZDO(), conv.m_to.gameObject, produced - stored, cheated))
            stored = produced;

        float up = 0.3f;

        // Each item not stored is spawned separately 0.3 units above the output point. With 6
        // produced, 4 stored and nothing deferred, 2 items drop.
        for (int i = stored; i < produced; i++)
        {
            var pos = f.m_outputPoint.position + Vector3.up * up;
            ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(conv.m_to, pos, Quaternion.identity), cheated);
        }
    }

    public static string HoverExtra(Fermenter f)
    {
        if (Status(f) != Fermenting) return null;

        // No hint is shown while exposed, even though the status is Fermenting.
        bool exposed = G_exposed != null ? G_exposed(f) : (bool)F_exposed.GetValue(f);
        if (exposed) return null;

        // Remaining time is the duration minus the elapsed fermentation time. A duration of 2400
        // with 600 elapsed gives 1800.
        double left = f.m_fermentationDuration - (D_time != null ? D_time(f) : (double)M_time.Invoke(f, null));

        return "\n(남은 시간: " + ProdCfg.FormatTime(left) + ")";
    }
}
