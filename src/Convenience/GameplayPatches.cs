using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
// Crafting station range.
// m_rangeBuild takes the configured range. The range ring lives in m_areaMarker, so
// CircleProjector.m_radius and the marker's localScale (relative to 20) have to follow —
// otherwise placement accepts pieces 25 m out while the ring still shows 20.
[HarmonyPatch(typeof(CraftingStation), "Start")]
internal static class Patch_CraftingStation_Start
{
    private static readonly FieldInfo F_all =
        AccessTools.Field(typeof(CraftingStation), "m_allStations");

    // Per-instance original values, captured the first time this station runs Start.
    private sealed class Orig
    {
        public float Range;
        public float Radius;
        public Vector3 Scale;
        public bool HasMarker;
    }

    /// <summary>
    /// The weak table lets destroyed stations be collected without removing their entries.
    /// </summary>
    private static readonly ConditionalWeakTable<CraftingStation, Orig> _orig = new ConditionalWeakTable<CraftingStation, Orig>();

    private static void Prefix(CraftingStation __instance) { Apply(__instance); }

    public static void Apply(CraftingStation st)
    {
        if (st == null) return;
        try {
            var ga = st.m_areaMarker;
            var cp = ga != null ? ga.GetComponent<CircleProjector>() : null;

            // Capture the original values the first time this instance runs.
            if (!_orig.TryGetValue(st, out var o)) {
                o = new Orig { Range = st.m_rangeBuild, HasMarker = ga != null };
                if (ga != null) o.Scale = ga.transform.localScale;
                if (cp != null) o.Radius = cp.m_radius;
                _orig.Add(st, o);
            }

            // When the main switch is off, restore the captured original value and return.
            if (!PlayerModule.BenchOn.Value) {
                st.m_rangeBuild = o.Range;
                // The scale is restored only if a marker existed when the values were captured.
                if (o.HasMarker && ga != null) ga.transform.localScale = o.Scale;
                if (cp != null) cp.m_radius = o.Radius;
                return;
            }

            // Main switch on -> configured range.
            var range = st.m_rangeBuild = PlayerModule.StationRange;
            if (ga != null) {
                if (cp != null) cp.m_radius = range;
                // The marker scale is relative to 20. Range 25 gives 1.25 on x and z, and y stays
                // at 1.
                var f = range / 20f;
                ga.transform.localScale = new Vector3(f, 1f, f);
            }
        } catch (System.Exception e) {
            Plugin.Log.LogWarning("작업대 범위: " + e.Message);
        }
    }

    // Re-applies the range to every existing station.
    public static void ApplyAll()
    {
        try {
            // Without the static list, for example when the field is not found, no station is
            // touched.
            var all = F_all?.GetValue(null) as System.Collections.Generic.List<CraftingStation>;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++) if (all[i] != null) Apply(all[i]);
        } catch (System.Exception e) {
            Plugin.Log.LogWarning("작업대 범위: " + e.Message);
        }
    }
}

// Player carry weight, pickup range and placement distance. The vanilla values are
// remembered from the first player seen and restored when the options are off; the
// settings are read fresh per call.
internal static class PlayerStats
{
    /// <summary>
    /// These defaults apply only until a player has been remembered.
    /// </summary>
    private static float _vCarry = 300f;

    private static float _vPickup = 2f;

    private static float _vPlace = 8f;

    private static bool _have;

    public static void Remember(Player p)
    {
        // Only the first player seen is captured. Later players are restored to that player's
        // values.
        if (_have || p == null) return;
        _have = true;
        _vCarry = p.m_maxCarryWeight;
        _vPickup = p.m_autoPickupRange;
        _vPlace = p.m_maxPlaceDistance;
    }

    public static void Apply(Player p)
    {
        if (p == null) return;
        Remember(p);
        var on = PlayerModule.PlayerOn.Value;
        // The options are read on every call, so a changed setting takes effect at the next Apply.
        p.m_maxCarryWeight = !on ? _vCarry : PlayerModule.BaseCarryWeight.Value;
        p.m_autoPickupRange = !on ? _vPickup : PlayerModule.AutoPickupRange.Value;
        p.m_maxPlaceDistance = !PlayerModule.BuildOn.Value ? _vPlace : PlayerModule.MaxPlaceDistance.Value;
    }

    public static void ApplyToLocal()
    {
        if (Player.m_localPlayer != null) Apply(Player.m_localPlayer);
    }
}
}
