using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Meldador.Convenience
{
// Requirement rows: the counts come from CraftChests, and the amount text is written once per row.
[HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
internal static class Patch_InventoryGui_SetupRequirement
{
    private static readonly MethodInfo M_setText =
        AccessTools.PropertySetter(typeof(TMP_Text), "text");
    private static readonly MethodInfo M_intToString =
        AccessTools.Method(typeof(int), "ToString", Type.EmptyTypes);
    private static readonly MethodInfo M_defer =
        AccessTools.Method(typeof(Patch_InventoryGui_SetupRequirement), nameof(DeferAmount));

    // The row count text is set twice — by vanilla and by our postfix. Vanilla's
    // assignment is held back here and written only once, at the end of the postfix.
    private static TMP_Text _defT;
    private static string _defS;

    public static void DeferAmount(TMP_Text t, string s) { _defT = t; _defS = s; }

    // Vanilla sets the row count text right after composing "have/need" with
    // int.ToString. Route that assignment through DeferAmount and disarm after
    // SetupRequirement returns, so the other text setters in the method keep
    // writing normally. If the marker pair is not found exactly once, nothing is
    // rerouted and a warning is logged.
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> i)
    {
        var list = new List<CodeInstruction>(CraftChests.Replace(
            i, "InventoryGui.SetupRequirement", true, false, false, false));
        var sites = 0;
        var site = -1;
        if (M_setText != null && M_intToString != null && M_defer != null) {
            for (var a = 1; a < list.Count; a++) {
                // The marker pair is an int.ToString call directly followed by the text setter.
                if (list[a].Calls(M_setText) && list[a - 1].Calls(M_intToString)) {
                    site = a; sites++;
                }
            }
        }
        if (sites == 1) {
            // The instance and string already on the stack become the two arguments of the static
            // DeferAmount(t, s), so only the opcode and target change.
            list[site].opcode = OpCodes.Call;
            list[site].operand = M_defer;
        } else
            Plugin.Log.LogWarning("재료 칸 개수 글자: 바닐라 모양이 달라 글자 중복 쓰기 방지를 적용하지 않습니다 (" + sites + ").");
        return list;
    }

    /// <summary>
    /// Clears state left by an earlier call whose postfix did not run, so a stale label is never
    /// written.
    /// </summary>
    private static void Prefix() { _defT = null; _defS = null; }

    // Multiplier for the shown requirement amounts: the build drag count or, while
    // drag planting overrides, the ghost grid's cell count.
    public static int BulkCount()
    {
        var n = 1;
        // Each source is guarded on its own, so an exception in one still leaves the other's count
        // or the floor of 1.
        try { n = Math.Max(n, BuildDrag.DragCount); } catch { }
        try
        {
            if (Farm.Plant.DragPlant.Override)
                n = Math.Max(n, Farm.Plant.GhostGrid.TotalCells);
        } catch { }
        return n;
    }

    // Rewrites the row's have/need text with the bulk multiplier applied (red when short)
    // and shrinks the font for long texts. With the HUD or the required-items option off,
    // the row's original size is restored.
    private static void Postfix(bool __result, Transform elementRoot,
        Piece.Requirement req, Player player,
        bool craft, int quality, int craftMultiplier)
    {
        // The deferred state is taken and cleared first, so nothing leaks into the next row's
        // call.
        var defT = _defT; var defS = _defS;
        _defT = null; _defS = null;
        try {
            // A false result means vanilla did not set up this row, so it is left alone.
            if (!__result || req == null || req.m_resItem == null || !player) return;
            // Master and sub-module gates revert to the exact vanilla rows.
            if (!PlayerModule.HudOn.Value || !PlayerModule.ShowRequiredItems.Value) {
                Tmp.RestoreSize(elementRoot);
                return;
            }

            var per = req.GetAmount(quality) * craftMultiplier;
            // Crafting rows show a single amount. Build rows multiply by the bulk count, e.g. 2
            // per piece with 5 dragged gives a need of 10.
            var n = craft ? 1 : BulkCount();
            var need = per * n;
            if (need <= 0) return;
            var have = CraftChests.CountItems(player.GetInventory(),
                req.m_resItem.m_itemData.m_shared.m_name, -1, true);
            // Without a deferred assignment, find the row's amount label.
            var t = defT;
            if (t == null) {
                var row = elementRoot.Find("res_amount");
                t = row != null ? row.GetComponent<TMP_Text>() : null;
            }
            if (t == null) return;

            string txt;
            // The key holds have in the high 32 bits and need in the low 32, e.g. have 3, need 5
            // gives 0x0000000300000005.
            long key = ((long)have << 32) ^ (uint)need;
            // Bulk texts are built fresh every call and never cached.
            if (n > 1)
                txt = have >= need ? (have + "/" + need)
                                   : "<color=#ff6060>" + have + "/" + need + "</color>";
            else if (!_haveNeed.TryGetValue(key, out txt)) {
                // Past 4096 entries the whole cache is dropped, so it cannot grow without bound.
                if (_haveNeed.Count > 4096) _haveNeed.Clear();
                txt = have + "/" + need;
                _haveNeed[key] = txt;
            }
            // On the deferred label only the pending string changes, and the finally block does
            // the single write.
            if (t == defT) defS = txt; else Tmp.SetText(t, txt);
            var size = Tmp.OriginalSize(t);
            // The length counts only digits and the slash, never color tags. For example, "12/100"
            // has 6 characters, so the font shrinks by 1.
            var len = n > 1 ? (have + "/" + need).Length : txt.Length;
            if (len > 5) size -= len - 5;
            Tmp.SetSize(t, size);
        } catch (Exception e) {
            Plugin.Log.LogDebug("필요 재료 표시: " + e.Message);
        } finally {
            // Write the deferred text once, at the end.
            if (defT != null && defS != null && defT.text != defS) defT.text = defS;
        }
    }

    // Row labels repeat the same two ints every frame.
    private static readonly Dictionary<long, string> _haveNeed = new Dictionary<long, string>();
}

// Ragdoll lifetime.
[HarmonyPatch(typeof(Ragdoll), "Awake")]
internal static class Patch_Ragdoll_Awake_Ttl
{
    private static void Prefix(Ragdoll __instance)
    {
        if (PlayerModule.RagdollTimeMult == null || !PlayerModule.PerfSec) return;
        if (__instance == null) return;
        var m = Mathf.Clamp(PlayerModule.RagdollTimeMult.Value, 0.1f, 1f);
        if (m < 1f) __instance.m_ttl = Mathf.Max(0.5f, __instance.m_ttl * m);
    }
}

// Enemy drop chance: chances between 0 and 1 are scaled by the gather multiplier
// for the call and restored afterwards.
[HarmonyPatch]
internal static class Patch_DropTable_GatherChance
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        var a = AccessTools.Method(typeof(DropTable), "GetDropList", Type.EmptyTypes);
        if (a != null) yield return a;
        // Also the lower-level GetDropListItems where present; only methods that
        // were found are yielded.
        var b = AccessTools.Method(typeof(DropTable), "GetDropListItems");
        if (b != null) yield return b;
    }

    private static void Prefix(DropTable __instance, out float __state)
    {
        __state = -1f;
        if (__instance == null) return;
        var m = GatherDrops.Mult();
        if (m <= 1f) return;
        if (__instance.m_dropChance >= 1f || __instance.m_dropChance <= 0f) return;
        __state = __instance.m_dropChance;
        // Remember the original chance; the scaled one is capped at 1.
        __instance.m_dropChance = Mathf.Clamp01(__instance.m_dropChance * m);
    }

    private static Exception Finalizer(DropTable __instance, float __state,
        Exception __exception)
    {
        if (__state >= 0f && __instance != null) __instance.m_dropChance = __state;
        return __exception;
    }
}
}
