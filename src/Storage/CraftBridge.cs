/*
 * Reflection helpers for crafting stations. AllStations reads the static station list, or searches
 * the scene for active stations when that field is missing. IsValid requires an active, enabled
 * station with a valid net view. WhyUnusable returns a short reason text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage;

internal static class CraftBridge
{
    private static readonly FieldInfo F_allStations = AccessTools.Field(typeof(CraftingStation), "m_allStations");

    private static readonly FieldInfo F_stationNview = AccessTools.Field(typeof(CraftingStation), "m_nview");

    private static readonly Func<CraftingStation, ZNetView> G_stationNview = Fast.Getter<CraftingStation, ZNetView>(F_stationNview);

    private static readonly FieldInfo F_haveFire = AccessTools.Field(typeof(CraftingStation), "m_haveFire");

	public static IEnumerable<CraftingStation> AllStations()
	{
		IEnumerable stations = ((F_allStations != null) ? (F_allStations.GetValue(null) as IEnumerable) : null);
		if (stations == null)
		{
			stations = UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
		}
		foreach (object entry in stations)
		{
			// Entries that are not stations, or whose Unity object is destroyed, are skipped.
			if (entry is CraftingStation s && s != null)
			{
				yield return s;
			}
		}
	}

	public static bool IsValid(CraftingStation s)
	{
		if (s == null || !s.isActiveAndEnabled)
		{
			return false;
		}
		if (F_stationNview == null)
		{
			// When the net-view field cannot be found, any active and enabled station counts as
			// valid.
			return true;
		}
		ZNetView nview = ((G_stationNview != null) ? G_stationNview(s) : (F_stationNview.GetValue(s) as ZNetView));
		return nview != null && nview.IsValid();
	}

	/// <summary>
	/// Returns the first reason that applies. A roof requirement is reported whenever the station
	/// needs a roof; this method does not check whether a roof is present.
	/// </summary>
	public static string WhyUnusable(CraftingStation s)
	{
		bool haveFire = false;
		try
		{
			haveFire = F_haveFire != null && (bool)F_haveFire.GetValue(s);
		}
		catch
		{
		}
		if (s.m_craftRequireFire && !haveFire)
		{
			return "불 필요";
		}
		if (s.m_craftRequireRoof)
		{
			return "지붕 필요";
		}
		return "사용 불가";
	}
}
