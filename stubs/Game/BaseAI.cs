// Stand-in for the game's creature AI: who is an enemy of whom, and a monster's target.
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    /// <summary>Players, their creatures and the tamed stand against everyone else; the others do not fight each other.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        return PlayerSide(a) != PlayerSide(b);
    }

    private static bool PlayerSide(Character c) =>
        c.IsPlayer() || c.IsTamed() || c.m_faction == Character.Faction.Players || c.m_faction == Character.Faction.PlayerSpawned;

    public static bool IsSameGroup(Character a, Character b) => a != null && b != null && a.m_faction == b.m_faction;

    public virtual void OnDamaged(float damage, Character attacker)
    {
    }
}

public partial class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    /// <summary>The items this creature eats.</summary>
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();

    /// <summary>An enemy that hurts it becomes its target when it has none; a targeted player is told.</summary>
    public override void OnDamaged(float damage, Character attacker)
    {
        if (attacker == null || m_targetCreature != null || !IsEnemy(GetComponent<Character>(), attacker)) return;
        m_targetCreature = attacker;
        if (attacker is Player p) p.RPC_OnTargeted(0L, true, true);
    }
}
