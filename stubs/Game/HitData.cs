// Stand-in for the game's hit data: the damage of one hit, who dealt it, and the damage modifiers.
using System;
using UnityEngine;

public partial class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Fall }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public partial struct DamageModPair
    {
        public DamageModifier m_modifier;
    }

    [Serializable]
    public partial struct DamageTypes
    {
        /// <summary>
        /// A single damage value; the game's DamageTypes holds one field per kind of damage, such
        /// as blunt, slash, pierce and fire, and GetTotalDamage sums them.
        /// </summary>
        public float m_damage;

        public float GetTotalDamage() => m_damage;
        public void Modify(float multiplier) => m_damage *= multiplier;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public Collider m_hitCollider;
    public Character m_attacker;

    public HitData Clone() => (HitData)MemberwiseClone();
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    /// <summary>Takes the block power off the damage.</summary>
    public void BlockDamage(float damage)
    {
        float total = GetTotalDamage();
        if (total <= 0f) return;
        ApplyModifier(Mathf.Max(0f, total - damage) / total);
    }
}
