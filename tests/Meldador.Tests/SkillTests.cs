/*
 * Drives the skill plugin's settings on the live local player and reads back how much effort a
 * single raise adds. Each case sets the enabled flag, global multiplier, base level and catch-up
 * rate through Rules and measures with Gain. Each case then puts back global 1, base level 20 and
 * catch-up 0.1. The last case checks XpRules parsing on its own, without the player.
 */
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
            // The level is set and the accumulator zeroed first, so the accumulator after
            // Raise(1f) is exactly the effort of this one raise.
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
            // With the plugin disabled, the same raise falls back to the plain 1.
            Assert.Equal(1f, Gain(Skills.SkillType.Swords, 10f), 3);
            Rules(1f, 20f, 0.1f);
        }

        [Fact]
        public void BaseLevel_EveryHigherLevelCostsTheBaseLevelsEffort()
        {
            Rules(1f, 20f, 0f);
            Assert.Equal(1f, Gain(Skills.SkillType.Axes, 5f), 3);
            // As the setting says, level 50 costs the effort of level 20: the game's need for the next
            // level (n^1.5 / 2 + 1/2 for level n - 1) at 51 over that at 21, about 3.8.
            float expected = (float)((System.Math.Pow(51, 1.5) / 2 + 0.5) / (System.Math.Pow(21, 1.5) / 2 + 0.5));
            Assert.Equal(expected, Gain(Skills.SkillType.Axes, 50f), 3);
            Rules(1f, 20f, 0.1f);
        }

        [Fact]
        public void CatchUp_SkillsBelowTheTopTenAverageGainMore()
        {
            Rules(1f, 0f, 0.1f);
            foreach (var def in Table.m_skills) Table.GetSkill(def.m_skill).m_level = 40f;
            // Over a second of game time passes before measuring, so the raised levels are in
            // place before Bows is raised.
            Host.Host.Wait(1.1f);
            // The top ten average 40: ten levels below gives 1 + 10 x 0.1.
            Assert.Equal(2f, Gain(Skills.SkillType.Bows, 30f), 3);
            // At 45 the skill is above the average of 40, so it gets no extra.
            Assert.Equal(1f, Gain(Skills.SkillType.Bows, 45f), 3);
            foreach (var def in Table.m_skills) Table.GetSkill(def.m_skill).m_level = 0f;
            Rules(1f, 20f, 0.1f);
        }

        [Fact]
        public void XpRules_ClampsGlobalAndFloorsBaseLevel()
        {
            // A global of −1 is clamped to 0, and a base level of 20.7 is floored to 20.
            var rules = XpRules.Parse(-1f, 20.7f);
            Assert.Equal(0f, rules.Global);
            Assert.Equal(20f, rules.BaseLevel);
            Assert.Equal(0f, XpRules.Parse(1f, -3f).BaseLevel);
            // Below the base level of 20, the multiplier stays 1.
            Assert.Equal(1f, rules.LevelMultiplier(19.9f));
        }
    }
}
