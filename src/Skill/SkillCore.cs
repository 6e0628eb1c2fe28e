/*
 * Skill plugin that scales experience gain. Awake binds four settings into the shared file, builds
 * XpRules from the global multiplier and base level, registers the settings with the sync, patches
 * its namespace and reports to Shared. Each Skill.Raise has its factor multiplied by Rules.Total
 * for the skill's level and by CatchUp.Mult. XpRules is rebuilt when either of its two inputs
 * changes; the enable switch and catch-up rate are read live on each raise.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Skill
{
    // The config holds a global multiplier and a base level; the per-level
    // multiplier is computed from them.
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("MiteRia.Meldador")]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "MiteRia.Meldador.Skill";
        public const string NAME = "Meldador 경험치";
        public const string VERSION = "1.3.2";

        public static Plugin Instance;

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> Global;
        public static ConfigEntry<float> BaseLevel;
        public static ConfigEntry<float> CatchUpPerLevel;

        public static XpRules Rules = new XpRules();

        internal static ServerSync Sync;
        private Harmony _harmony;

        /// <summary>
        /// Hides the plugin's own Config so every Bind here lands in the shared file.
        /// </summary>
        private ConfigFile Config => Shared.File;

        private void Awake()
        {
            Instance = this;

            // Shared.P turns the module and section into the sidebar section name.
            Enabled = Config.Bind(Shared.P("Meldador.Skill", "1. 기본"), "사용", true, "false면 경험치를 바닐라 그대로 얻습니다.");
            Global = Config.Bind(Shared.P("Meldador.Skill", "1. 기본"), "전체 배율", 1f, new ConfigDescription(
                "모든 스킬, 모든 레벨에 곱하는 배율입니다. 예: 2 = 경험치 2배",
                new AcceptableValueRange<float>(0f, 100f)));
            BaseLevel = Config.Bind(Shared.P("Meldador.Skill", "1. 기본"), "기준 레벨", 20f, new ConfigDescription(
                "이 레벨 이후의 모든 레벨이 이 레벨과 같은 노력(휘두르기·달리기 횟수)으로 오르게 배율을 자동 계산합니다"
                + "(기준 20: 레벨 50 약 3.8배, 90 약 9배). 0 = 바닐라.",
                new AcceptableValueRange<float>(0f, 99f)));
            CatchUpPerLevel = Config.Bind(Shared.P("Meldador.Skill", "1. 기본"), "낮은 기술 보너스(1레벨 차이당)", 0.1f, new ConfigDescription(
                "레벨이 가장 높은 기술 10개의 평균보다 낮은 기술은 1레벨 낮을 때마다 이만큼 경험치 배율이 더해집니다"
                + "(전체 배율·기준 레벨 배율에 함께 곱함, 최대 없음).\n"
                + "예) 0.1: 평균보다 10레벨 낮으면 2배, 20레벨 낮으면 3배. 0 = 끔.",
                new AcceptableValueRange<float>(0f, 2f)));

            // Only these two settings feed XpRules, so only they rebuild it.
            Global.SettingChanged += (a, b) => Reparse();
            BaseLevel.SettingChanged += (a, b) => Reparse();
            // Builds the rules once up front so Raise sees loaded values before any change event.
            Reparse();

            Sync = Shared.Sync;
            Sync.Add(Enabled, Global, BaseLevel, CatchUpPerLevel);

            _harmony = new Harmony(GUID);
            Patcher.PatchNamespace(_harmony, "Meldador.Skill");

            // Reported after binding, so orphan removal sees this module's entries as bound.
            Shared.Loaded(GUID);

            Logger.LogInfo("Meldador 경험치 1.3.2 로드 완료");
        }

        private void Reparse()
        {
            var rules = Rules = XpRules.Parse(Global.Value, BaseLevel.Value);
            Logger.LogInfo("경험치 규칙: " + rules.Describe());
        }

        private void Update()
        {
            // Shared.Tick runs once per frame across plugins; the sync is ticked here as well.
            Shared.Tick();
            if (Sync != null) Sync.Tick();
        }

        private void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }

    [HarmonyPatch(typeof(Skills.Skill), nameof(Skills.Skill.Raise))]
    internal static class Patch_Skill_Raise
    {
        private static void Prefix(Skills.Skill __instance, ref float factor)
        {
            // With the module off or no skill info, the factor is left untouched.
            if (!Plugin.Enabled.Value || __instance == null || __instance.m_info == null) return;

            // Example: Global 1 and BaseLevel 20 at level 50 give Total about 3.76; with no
            // catch-up the factor becomes 3.76 times larger.
            factor *= Plugin.Rules.Total(__instance.m_level) * CatchUp.Mult(__instance);
        }
    }

    /// <summary>
    /// A skill below the average of the local player's ten highest skills gains
    /// CatchUpPerLevel per level of gap on its multiplier. The average is
    /// recounted at most once a second.
    /// </summary>
    internal static class CatchUp
    {
        /// <summary>
        /// Compiled getter for the private skill table; null if the field is not found.
        /// </summary>
        private static readonly Func<Skills, Dictionary<Skills.SkillType, Skills.Skill>> GetData =
            Fast.Getter<Skills, Dictionary<Skills.SkillType, Skills.Skill>>(
                AccessTools.Field(typeof(Skills), "m_skillData"));

        private static Skills _for;
        /// <summary>
        /// Starts far in the past so the first Mult call always recounts.
        /// </summary>
        private static float _at = -10f;
        private static float _avg;
        private const int Top = 10;
        private static readonly List<float> _levels = new List<float>();
        private static readonly Dictionary<Skills.SkillType, Skills.Skill> _empty =
            new Dictionary<Skills.SkillType, Skills.Skill>();

        public static float Mult(Skills.Skill skill)
        {
            if (Plugin.CatchUpPerLevel.Value <= 0f || skill == null) return 1f;
            var player = Player.m_localPlayer;
            var skills = player != null ? player.GetSkills() : null;
            if (skills == null || skills.m_skills == null) return 1f;

            // Only the skill object registered in the local player's skill table counts.
            var table = GetData != null ? GetData(skills) : null;
            // When the table can be read, the skill must be the exact object registered for its
            // type; any other skill object gets 1. With no table this check is skipped.
            if (table != null && (!table.TryGetValue(skill.m_info != null ? skill.m_info.m_skill : Skills.SkillType.None, out var own) || own != skill))
                return 1f;

            // Recounts when the player's Skills object changed or at least a second has passed.
            if (skills != _for || Time.time - _at >= 1f) Recount(skills);

            float gap = _avg - skill.m_level;
            // Example: average 30, level 20, rate 0.1 gives 1 + 10 × 0.1 = 2. At or above the
            // average the multiplier is 1.
            return gap <= 0f ? 1f : 1f + gap * Plugin.CatchUpPerLevel.Value;
        }

        private static void Recount(Skills skills)
        {
            _for = skills;
            _at = Time.time;
            _avg = 0f;
            _levels.Clear();
            var data = GetData != null ? GetData(skills) : null;
            // Without a table every listed skill counts as level 0.
            if (data == null) data = _empty;

            // The None and All entries are not real skills.
            foreach (var s in skills.m_skills)
                if (s != null && s.m_skill != Skills.SkillType.None && s.m_skill != Skills.SkillType.All)
                    _levels.Add(data.TryGetValue(s.m_skill, out var sk) && sk != null ? sk.m_level : 0f);
            // With no skills the average stays 0, so every skill with a non-negative level gets 1.
            if (_levels.Count == 0) return;

            _levels.Sort();
            int n = Mathf.Min(Top, _levels.Count);
            float sum = 0f;
            // After the ascending sort the last n entries are the highest; with fewer than ten
            // skills all of them are averaged.
            for (int i = _levels.Count - n; i < _levels.Count; i++) sum += _levels[i];
            _avg = sum / n;
        }
    }

    public class XpRules
    {
        public float Global = 1f;
        public float BaseLevel;

        /// <summary>
        /// Negative global becomes 0; base level is floored and capped at 99, and zero or less
        /// turns it off. Example: 20.7 becomes 20, 150 becomes 99.
        /// </summary>
        public static XpRules Parse(float global, float baseLevel)
            => new XpRules { Global = global < 0 ? 0 : global, BaseLevel = baseLevel > 0 ? Math.Min((float)Math.Floor(baseLevel), 99f) : 0 };

        /// <summary>Multiplier at or above BaseLevel that makes every higher level cost the same effort as BaseLevel.</summary>
        public float LevelMultiplier(float level)
        {
            // Below the base level, or with it turned off, the multiplier is 1.
            if (BaseLevel <= 0 || level < BaseLevel) return 1f;
            // Example with base 20: Requirement(20) is about 48.6 and Requirement(50) about 182.6,
            // so level 50 gets about 3.76.
            return Requirement(level) / Requirement(BaseLevel);
        }

        public float Total(float level)
        {
            // Global scales every skill; BaseLevel normalizes the level curve.
            return Global * LevelMultiplier(level);
        }

        /// <summary>
        /// Half of the next whole level raised to 1.5, plus 0.5; level 20 gives 21^1.5 × 0.5 + 0.5
        /// ≈ 48.6.
        /// </summary>
        public static float Requirement(float level) =>
            (float)(Math.Pow(Math.Floor(level + 1), 1.5) * 0.5 + 0.5);

        public string Describe()
        {
            // Text for the log line written by Reparse.
            return "전체 ×" + Global + (BaseLevel > 0 ? " / 기준 레벨 " + BaseLevel + " (그 이후 모든 레벨이 Lv" + BaseLevel + "과 같은 노력)" : " / 기준 레벨 없음(바닐라)");
        }
    }
}
