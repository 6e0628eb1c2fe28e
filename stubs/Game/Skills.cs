// Stand-in for the game's skills: the skill table of a player and the raise of one skill.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows, Fishing, Crafting, All = 999,
    }

    [Serializable]
    public partial class SkillDef
    {
        public SkillType m_skill;
        public float m_increseStep = 1f;
    }

    public partial class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        /// <summary>Adds one step of effort times <paramref name="factor"/>; true when a level is gained.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float need = (float)(Math.Pow(Math.Floor(m_level + 1), 1.5) * 0.5 + 0.5);
            if (m_accumulator < need) return false;
            m_level += 1f;
            m_accumulator = 0f;
            return true;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    /// <summary>The player's skill of that type, created on first use.</summary>
    public Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out var skill)) return skill;
        var def = m_skills.Find(d => d.m_skill == type);
        if (def == null) return null;
        return m_skillData[type] = new Skill(def);
    }

    /// <summary>Every skill loses that share of its level (on death).</summary>
    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }
}
