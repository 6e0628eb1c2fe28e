/*
 * Moves drops from monsters the local player killed straight into their inventory. While Killer is
 * nonzero, newly awakened items collect in Spawned; MarkSpawned then stamps the owned ones' ZDOs
 * with the killer's ID and queues them for pickup if that killer is this player. Items that awake
 * with no Killer set wait in _check, and CheckNew adopts any whose ZDO already carries this
 * player's ID. Update runs CheckNew each frame and PickupMine at most every 0.1 s.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat;

internal static class KillLoot
{
    public static ConfigEntry<bool> Enabled;

    /// <summary>
    /// ZDO key under which the killer's player ID is stored on each drop.
    /// </summary>
    internal static readonly int KeyKiller = StringExtensionMethods.GetStableHashCode("Meldador_killer");

    /// <summary>
    /// 64² = 4096, the squared distance PickupMine compares against.
    /// </summary>
    private const float MaxDist = 64f;

    /// <summary>
    /// Nonzero only while a kill's drops are being attributed; 0 sends awakened items to _check.
    /// </summary>
    internal static long Killer;

    /// <summary>
    /// Items that awoke while Killer was set; MarkSpawned empties it.
    /// </summary>
    internal static readonly List<ItemDrop> Spawned = new List<ItemDrop>();

    /// <summary>
    /// Drops waiting to be picked up by the local player; an entry leaves once it is picked up, out
    /// of range, does not fit, or fails.
    /// </summary>
    private static readonly List<ItemDrop> _mine = new List<ItemDrop>();

    /// <summary>
    /// Items awakened with no killer set, waiting for CheckNew.
    /// </summary>
    private static readonly List<ItemDrop> _check = new List<ItemDrop>();

    /// <summary>
    /// Time before which PickupMine will not run again.
    /// </summary>
    private static float _next;

    internal static readonly Func<ItemDrop, ZNetView> G_itemNview = Fast.Getter<ItemDrop, ZNetView>(AccessTools.Field(typeof(ItemDrop), "m_nview"));

    internal static readonly Func<Ragdoll, ZNetView> G_ragNview = Fast.Getter<Ragdoll, ZNetView>(AccessTools.Field(typeof(Ragdoll), "m_nview"));

    private static readonly Func<CharacterDrop, Character> G_char = Fast.Getter<CharacterDrop, Character>(AccessTools.Field(typeof(CharacterDrop), "m_character"));

    private static readonly Func<Character, HitData> G_lastHit = Fast.Getter<Character, HitData>(AccessTools.Field(typeof(Character), "m_lastHit"));

    /// <summary>
    /// Uses the compiled field getter, or GetComponent when that getter could not be built.
    /// </summary>
    internal static ZNetView NviewOf(ItemDrop d)
    {
        if (G_itemNview != null)
        {
            return G_itemNview(d);
        }
        return d.GetComponent<ZNetView>();
    }

    /// <summary>
    /// Returns the player ID of the last hit's attacker, or 0 when that attacker is not a player or
    /// any link is missing.
    /// </summary>
    internal static long KillerOf(CharacterDrop cd)
    {
        Character character = ((cd != null && G_char != null) ? G_char(cd) : null);
        HitData hitData = ((character != null && G_lastHit != null) ? G_lastHit(character) : null);
        Player player = ((hitData != null) ? (hitData.GetAttacker() as Player) : null);
        if (player != null)
        {
            return player.GetPlayerID();
        }
        return 0L;
    }

    public static void Init(ConfigFile config)
    {
        Enabled = config.Bind(Shared.P("Meldador.Combat", "11. 처치 드롭"), "처치 드롭 바로 받기", true, "내가 마지막으로 때려 죽인 몬스터의 드롭이 떨어지자마자 인벤토리로 들어옵니다(자동 줍기와 같은 방식, 자리가 없거나 64 m 넘으면 땅에 남음). 멀티에서는 몬스터를 맡은 컴퓨터도 이 모드 필요.");
    }

    internal static long MyId()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return 0L;
        }
        try
        {
            return player.GetPlayerID();
        }
        catch
        {
            return 0L;
        }
    }

    internal static void OnItemAwake(ItemDrop d)
    {
        if (d == null)
        {
            return;
        }
        // Spawned is filled whatever the settings say; MarkSpawned decides later whether to pick
        // the items up.
        if (Killer != 0)
        {
            Spawned.Add(d);
        }
        else if (Enabled != null && Enabled.Value && DropChance.On && !(Player.m_localPlayer == null))
        {
            _check.Add(d);
        }
    }

    /// <summary>
    /// Runs from Update rather than Awake. An item whose ZDO holds this player's ID under KeyKiller
    /// joins _mine once. The queue is cleared even when no local ID is available.
    /// </summary>
    private static void CheckNew()
    {
        long myId = MyId();
        if (myId != 0L)
        {
            foreach (ItemDrop item in _check)
            {
                if (item == null)
                {
                    continue;
                }
                try
                {
                    ZNetView zNetView = NviewOf(item);
                    ZDO zDO = ((zNetView != null && zNetView.IsValid()) ? zNetView.GetZDO() : null);
                    if (zDO != null && zDO.GetLong(KeyKiller) == myId && !_mine.Contains(item))
                    {
                        _mine.Add(item);
                    }
                }
                catch
                {
                }
            }
        }
        _check.Clear();
    }

    /// <summary>
    /// Killer is reset first, so items that awake from here on go to _check. Example: with killer
    /// 42 and local ID 42, owned items are stamped and queued; with killer 42 and local ID 7, they
    /// are only stamped.
    /// </summary>
    internal static void MarkSpawned()
    {
        long killer = Killer;
        Killer = 0L;
        if (killer == 0L)
        {
            Spawned.Clear();
            return;
        }
        long myId = MyId();
        bool item = myId != 0L && killer == myId && Enabled != null && Enabled.Value && DropChance.On;
        foreach (ItemDrop s in Spawned)
        {
            if (s == null)
            {
                continue;
            }
            try
            {
                ZNetView zNetView = NviewOf(s);
                // Only the owner of the ZDO writes the stamp.
                if (!(zNetView == null) && zNetView.IsValid() && zNetView.IsOwner())
                {
                    zNetView.GetZDO().Set(KeyKiller, killer);
                    if (item)
                    {
                        _mine.Add(s);
                    }
                }
            }
            catch
            {
            }
        }
        Spawned.Clear();
    }

    public static void Update()
    {
        if (_check.Count > 0)
        {
            CheckNew();
        }
        if (_mine.Count != 0 && !(Time.time < _next))
        {
            _next = Time.time + 0.1f;
            PickupMine();
        }
    }

    /// <summary>
    /// Walks backwards, so RemoveAt does not skip the next item. Turning the feature off or the
    /// player dying drops the whole queue.
    /// </summary>
    private static void PickupMine()
    {
        Player localPlayer = Player.m_localPlayer;
        if (localPlayer == null || localPlayer.IsDead() || Enabled == null || !Enabled.Value || !DropChance.On)
        {
            _mine.Clear();
            return;
        }
        Inventory inventory = localPlayer.GetInventory();
        Vector3 position = localPlayer.transform.position;
        for (int i = _mine.Count - 1; i >= 0; i--)
        {
            ItemDrop item = _mine[i];
            if (item == null || !item.gameObject.activeInHierarchy)
            {
                _mine.RemoveAt(i);
                continue;
            }
            try
            {
                if ((item.transform.position - position).sqrMagnitude > 4096f || inventory == null || !inventory.CanAddItem(item.m_itemData))
                {
                    _mine.RemoveAt(i);
                }
                else if (!item.CanPickup())
                {
                    // An item that cannot be picked up yet stays queued and asks for ownership; it
                    // is tried again on the next pass.
                    item.RequestOwn();
                }
                else if (localPlayer.Pickup(item.gameObject, true, false))
                {
                    _mine.RemoveAt(i);
                }
            }
            catch
            {
                // An item that throws is dropped from the queue rather than retried.
                _mine.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Resets all queues and the in-progress killer.
    /// </summary>
    public static void Clear()
    {
        _mine.Clear();
        _check.Clear();
        Spawned.Clear();
        Killer = 0L;
    }
}
