using Meldador.Skill;
using Xunit;
using SkillPlugin = Meldador.Skill.Plugin;

namespace Meldador.Tests
{
    [Collection("Host")]
    public class SkillTests
    {
        private static Skills Table => Player.m_localPlayer.GetSkills();

        // Effort one raise of factor 1 adds to a fresh skill at the given level.
        private static float Gain(Skills.SkillType type, float level)
        {
            var skill = Table.GetSkill(type);
            skill.m_level = level;
            skill.m_accumulator = 0f;
            skill.Raise(1f);
            return skill.m_accumulator;
        }

        private static void Rules(float global, float baseLevel, float catchUp)
        {
            SkillPlugin.Enabled.Value = true;
            SkillPlugin.Global.Value = global;
            SkillPlugin.BaseLevel.Value = baseLevel;
            SkillPlugin.CatchUpPerLevel.Value = catchUp;
        }

        [Fact]
        public void GlobalMultiplier_ScalesEveryRaise()
        {
            Rules(2.5f, 0f, 0f);
            Assert.Equal(2.5f, Gain(Skills.SkillType.Swords, 10f), 3);
            SkillPlugin.Enabled.Value = false;
            Assert.Equal(1f, Gain(Skills.SkillType.Swords, 10f), 3);
            Rules(1f, 20f, 0.1f);
        }

        [Fact]
        public void BaseLevel_EveryHigherLevelCostsTheBaseLevelsEffort()
        {
            Rules(1f, 20f, 0f);
            Assert.Equal(1f, Gain(Skills.SkillType.Axes, 5f), 3);
            float expected = XpRules.Requirement(50f) / XpRules.Requirement(20f);
            Assert.Equal(expected, Gain(Skills.SkillType.Axes, 50f), 3);
            Assert.InRange(expected, 3.7f, 3.8f);
            Rules(1f, 20f, 0.1f);
        }

        [Fact]
        public void CatchUp_SkillsBelowTheTopTenAverageGainMore()
        {
            Rules(1f, 0f, 0.1f);
            foreach (var def in Table.m_skills) Table.GetSkill(def.m_skill).m_level = 40f;
            Host.Host.Wait(1.1f);
            // The top ten average 40: ten levels below gives 1 + 10 x 0.1.
            Assert.Equal(2f, Gain(Skills.SkillType.Bows, 30f), 3);
            Assert.Equal(1f, Gain(Skills.SkillType.Bows, 45f), 3);
            foreach (var def in Table.m_skills) Table.GetSkill(def.m_skill).m_level = 0f;
            Rules(1f, 20f, 0.1f);
        }

        [Fact]
        public void XpRules_ClampsGlobalAndFloorsBaseLevel()
        {
            var rules = XpRules.Parse(-1f, 20.7f);
            Assert.Equal(0f, rules.Global);
            Assert.Equal(20f, rules.BaseLevel);
            Assert.Equal(0f, XpRules.Parse(1f, -3f).BaseLevel);
            Assert.Equal(1f, rules.LevelMultiplier(19.9f));
        }
    }
}
