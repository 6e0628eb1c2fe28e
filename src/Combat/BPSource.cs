/*
 * Tracks which player IDs granted each guardian-power status effect on the local player, and
 * stores that map per world in CharStore. Postfixes on SEMan add, remove and cooldown changes call
 * OnAdded or Save. The two RPC patches set RpcSender while a guardian power is being set, so
 * OnAdded can tell its own power from one sent by a peer. When a source grants a new power, that
 * source is removed from every other non-gifted power, and a power left with no source is taken
 * off the player. Load rebuilds the map from storage, and Save drops entries whose effect is no
 * longer present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;

namespace Meldador.Combat;

[HarmonyPatch(typeof(SEMan), "AddStatusEffect", new System.Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float) })]
internal static class BP_SrcAdd
{
    private static void Postfix(SEMan __instance, StatusEffect statusEffect)
    {
        try
        {
            Character character = ((__instance != null) ? __instance.m_character : null);
            // Only effects landing on the local player are handled; other characters' SEMan calls
            // fall through.
            if (character != null && !(character != Player.m_localPlayer) && statusEffect != null)
            {
                // A refreshed rested effect is reported to BP before source tracking runs.
                if (statusEffect.NameHash() == SEMan.s_statusEffectRested) BP.OnRestRefreshed(Player.m_localPlayer);
                BPSource.OnAdded(__instance, statusEffect.NameHash(), character);
            }
        }
        catch
        {
        }
    }
}

[HarmonyPatch(typeof(SEMan), "RemoveStatusEffect", new System.Type[] { typeof(int), typeof(bool) })]
internal static class BP_SrcRemove
{
    private static void Postfix(SEMan __instance, int nameHash, bool quiet)
    {
        try
        {
            // Any removal on the local player saves again, including the removals OnAdded makes,
            // so entries for missing effects are pruned from storage.
            if (__instance.m_character == Player.m_localPlayer)
            {
                BPSource.Save(__instance);
            }
        }
        catch
        {
        }
    }
}

[HarmonyPatch(typeof(SEMan), "ModifyGuardianPowerCooldown")]
internal static class BPS_ModCD
{
    private static void Postfix(SEMan __instance)
    {
        try
        {
            if (__instance.m_character == Player.m_localPlayer)
            {
                BPSource.Save(__instance);
            }
        }
        catch
        {
        }
    }
}

[HarmonyPatch(typeof(Player), "EmoteSetGuardianPower")]
internal static class BPS_EmoteRpcSender
{
    /// <summary>
    /// Priority 900 runs this prefix early, and the postfix at default priority clears it.
    /// </summary>
    [HarmonyPriority(900)]
    private static void Prefix()
    {
        // A nonzero value for the whole emote call makes OnAdded resolve the key through
        // IdOfSender instead of MyId.
        BPSource.RpcSender = -1L;
    }

    private static void Postfix()
    {
        BPSource.RpcSender = 0L;
    }
}

[HarmonyPatch(typeof(Player), "RPC_SetGuardianPower")]
internal static class BPS_RpcSender
{
    private static void Prefix(long sender)
    {
        // Holds the network sender while the original runs, so OnAdded, reached through
        // AddStatusEffect, can see who sent the power.
        BPSource.RpcSender = sender;
    }

    /// <summary>
    /// Low priority runs this postfix late, so other postfixes still see the sender before it is
    /// reset.
    /// </summary>
    [HarmonyPriority(100)]
    private static void Postfix()
    {
        BPSource.RpcSender = 0L;
    }
}

internal static class BPSource
{
    /// <summary>
    /// Maps a status-effect name hash to the IDs of the players who granted it.
    /// </summary>
    private static readonly Dictionary<int, HashSet<long>> _src = new Dictionary<int, HashSet<long>> ();
    /// <summary>
    /// Scratch list of hashes to drop, used by both OnAdded and Save, which is why OnAdded iterates
    /// a copy.
    /// </summary>
    private static readonly List<int> _off = new List<int>();

	/// <summary>
	/// 0 means no guardian-power RPC or emote is in progress.
	/// </summary>
	internal static long RpcSender;

	/// <summary>
	/// One storage key per world; the UID part is 0 when there is no ZNet instance.
	/// </summary>
	private static string Key => "guardianpower.src." + (!(ZNet.instance != null) ? 0 : ZNet.instance.GetWorldUID());

	/// <summary>
	/// Tries the player ID, then the ZDO user ID, and falls back to 1, so the key used for the
	/// local player is never 0.
	/// </summary>
	private static long MyId(Player me)
	{
		long id = 0L;
		try
		{
			id = me.GetPlayerID();
		}
		catch
		{
		}
		if (id == 0)
		{
			try
			{
				id = me.GetZDOID().UserID;
			}
			catch
			{
			}
		}
		if (id != 0)
		{
			return id;
		}
		return 1L;
	}

	/// <summary>
	/// Turns a network UserID into that player's player ID. It returns the raw sender when no
	/// player matches or the player ID is 0.
	/// </summary>
	private static long IdOfSender(long sender)
	{
		try
		{
			foreach (Player allPlayer in Player.GetAllPlayers())
			{
				if (!(allPlayer == null) && allPlayer.GetZDOID().UserID == sender)
				{
					long playerID = allPlayer.GetPlayerID();
					return playerID == 0L ? sender : playerID;
				}
			}
		}
		catch
		{
		}
		return sender;
	}

	internal static void OnAdded(SEMan sem, int hash, Character ch)
	{
		Player me = Player.m_localPlayer;
		if (me == null || ch != me || BP.KnownNotPower(hash) || !BP.RestMode)
		{
			return;
		}
		// When the resting power is re-added by an RPC from another peer, BP.RestingHash is
		// cleared.
		if (hash == BP.RestingHash && RpcSender != 0L && ZNet.instance != null && RpcSender != ZNet.GetUID())
		{
			BP.RestingHash = 0;
		}
		// Effects added during buff restoring or gifting, and effects BP does not treat as powers,
		// get no source.
		if (Meldador.Convenience.BuffKeep.Restoring || BP.Gifting || !BP.IsPowerSE(sem.GetStatusEffect(hash)))
		{
			return;
		}
		// Example: power A was granted by key 7, and power B now arrives from key 7. Key 7 is
		// removed from A's set; if A's set is then empty, A is queued in _off and removed from the
		// player.
		long key = ((RpcSender == 0L) ? MyId(me) : IdOfSender(RpcSender));
		_off.Clear();
		foreach (KeyValuePair<int, HashSet<long>> entry in _src)
		{
			if (entry.Key != hash && !BP.IsGifted(entry.Key) && entry.Value.Remove(key) && entry.Value.Count == 0)
			{
				_off.Add(entry.Key);
			}
		}
		// A copy, because each removal saves (BP_SrcRemove), and Save clears _off.
		foreach (int offHash in _off.ToArray())
		{
			// The entry is dropped before the removal, so the Save triggered by RemoveStatusEffect
			// writes the map without it.
			_src.Remove(offHash);
			try
			{
				sem.RemoveStatusEffect(offHash, false);
			}
			catch
			{
			}
		}
		_off.Clear();
		// The new power's own set is updated only after the removal pass, and that pass skips it.
		if (!_src.TryGetValue(hash, out var value))
		{
			value = new HashSet<long>();
			_src[hash] = value;
		}
		value.Add(key);
		Save(sem);
	}

	/// <summary>
	/// Writes nothing unless CharStore is readable. It first prunes entries whose effect is absent
	/// or whose set is empty, and prunes every entry when sem is null. Example: {123:{5,9},
	/// 456:{2}} serialises as "123:5,9;456:2". An empty map deletes the key instead.
	/// </summary>
	internal static void Save(SEMan sem)
	{
		try
		{
			if (!CharStore.Readable)
			{
				return;
			}
			_off.Clear();
			foreach (KeyValuePair<int, HashSet<long>> entry in _src)
			{
				if (sem == null || sem.GetStatusEffect(entry.Key) == null || entry.Value.Count == 0)
			{
				_off.Add(entry.Key);
			}
			}
			foreach (int offHash in _off)
			{
				_src.Remove(offHash);
			}
			_off.Clear();
			CultureInfo invariant = CultureInfo.InvariantCulture;
			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<int, HashSet<long>> entry in _src)
			{
				if (sb.Length > 0)
				{
					sb.Append(';');
				}
				sb.Append(entry.Key.ToString(invariant)).Append(':');
				bool first = true;
				foreach (long value in entry.Value)
				{
					if (!first)
					{
						sb.Append(',');
					}
					sb.Append(value.ToString(invariant));
					first = false;
				}
			}
			if (sb.Length > 0)
			{
				CharStore.Set(Key, sb.ToString());
			}
			else
			{
				CharStore.Remove(Key);
			}
		}
		catch
		{
		}
	}

    /// <summary>
    /// Entries without a parsable hash, or with no parsable IDs, are skipped. A part such as ":5",
    /// with the colon at index 0, is rejected.
    /// </summary>
    internal static void Load(Player p)
    {
        _src.Clear();
        try
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            string raw = CharStore.Get(Key);
            if (!string.IsNullOrEmpty(raw))
            {
                string[] parts = raw.Split(';');
                foreach (string part in parts)
                {
                    int colon = part.IndexOf(':');
                    if (colon <= 0 || !int.TryParse(part.Substring(0, colon), NumberStyles.Integer, invariant, out var hash))
                    {
                        continue;
                    }
                    HashSet<long> ids = new HashSet<long>();
                    string[] idTexts = part.Substring(colon + 1).Split(',');
                    foreach (string s in idTexts)
                    {
                        if (long.TryParse(s, NumberStyles.Integer, invariant, out var id))
                        {
                            ids.Add(id);
                        }
                    }
                    if (ids.Count > 0)
                    {
                        _src[hash] = ids;
                    }
                }
            }
        }
        catch
        {
        }
        // Saving again prunes the loaded map against the effects the player has now. A null player
        // passes null, which prunes every entry and removes the stored key.
        Save(p != null ? p.GetSEMan() : null);
    }

    /// <summary>
    /// Empties only the in-memory map; the stored value is left as it is.
    /// </summary>
    internal static void Clear()
    {
        _src.Clear();
    }
}
