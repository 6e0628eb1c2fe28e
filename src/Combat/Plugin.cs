/*
 * BepInEx entry point for the combat features. Init binds config entries for monster friendly
 * fire, non-combat stamina, monster fall damage with its exceptions, and keeping inventory on
 * death. It then lets the other combat subsystems bind their own entries and registers everything
 * with the shared sync. Each Harmony-annotated type in the namespace is patched on its own, and
 * failures are collected. Update drives the shared and per-subsystem ticks each frame and shows a
 * single on-screen warning about failed patches once the player and HUD exist. Comma-separated
 * settings are parsed into caches that are rebuilt whenever the setting changes.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Meldador.Combat
{
    /// <summary>
    /// Meldador Combat(의존:Meldador): '전투' 도메인으로 묶은 플러그인들
    ///   1. 몬스터 아군 피해
    ///   2. 비전투 스태미나
    ///   3. 몬스터 낙하 피해
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("MiteRia.Meldador", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx id and the Harmony id, so UnpatchSelf removes only the
        /// patches made under this id.
        /// </summary>
        public const string GUID = "MiteRia.Meldador.Combat";
        public const string NAME = "Meldador 전투";
        public const string VERSION = "1.20.512";

        public static Plugin Instance;
        public static ManualLogSource Log;
        internal static ServerSync Sync;
        /// <summary>
        /// Hides the inherited Config so that every Bind goes into Shared.File, not into a
        /// per-plugin file.
        /// </summary>
        private ConfigFile Config { get { return Shared.File; } }

        // --- 1 ---
        public static ConfigEntry<bool> TK_Enabled;
        public static ConfigEntry<bool> TK_Projectiles;
        public static ConfigEntry<bool> TK_ExemptBosses;
        public static ConfigEntry<float> TK_DamageMultiplier;
        public static ConfigEntry<float> TK_HitChance;
        public static ConfigEntry<float> TK_GrudgeChance;
        public static ConfigEntry<float> TK_GrudgeSeconds;
        public static ConfigEntry<string> TK_Excluded;
        /// <summary>
        /// ParseExcluded replaces this set instead of editing it, so a reader never sees a
        /// half-built set.
        /// </summary>
        public static HashSet<string> TK_ExcludedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // --- 2 ---
        public static ConfigEntry<bool> ST_Enabled;
        public static ConfigEntry<bool> ST_RequireSensed;
        public static ConfigEntry<float> ST_Grace;

        // --- 3 ---
        public static ConfigEntry<bool> HD_Enabled;
        public static ConfigEntry<bool> HD_ApplyToPlayer;
        /// <summary>
        /// HD_Except treats a null entry (not yet bound) as switched on.
        /// </summary>
        public static ConfigEntry<bool> HD_ExceptOn;             // 낙하 피해 예외 구역 사용
        public static ConfigEntry<bool> HD_IgnoreJumpAscent;
        public static ConfigEntry<bool> HD_IgnoreFlyingLandings;
        public static ConfigEntry<bool> TK_GrudgeOn;             // 팀킬당한 몬스터의 반격
        public static ConfigEntry<float> HD_MinHeight;
        public static ConfigEntry<float> HD_Interval;
        public static ConfigEntry<float> HD_PerInterval;
        public static ConfigEntry<float> HD_MaxDamage;
        /// <summary>착지 직후 낙하 피해를 면제하는 시간(초).</summary>
        public const float HD_FlyingGrace = 3f;
        public static ConfigEntry<string> HD_ExemptPrefixes;
        /// <summary>
        /// HD.IsExempt compares this array by reference to know when to recompute, so every parse
        /// must assign a new array.
        /// </summary>
        public static string[] HD_ExemptList = new string[0];

        // --- 8-1 ---
        public static ConfigEntry<bool> DK_Enabled;

        HarmonyLib.Harmony _harmony;
        readonly List<string> _patchErrors = new List<string>();
        bool _patchWarned;
        /// <summary>
        /// Static, so the BaseNoSpawn failure is logged only once per process, not once per frame.
        /// </summary>
        static bool _bnsWarned;

        /// <summary>
        /// An exception option counts only when both it and the 3-2 master switch are on. For
        /// example, with HD_IgnoreFlyingLandings on but HD_ExceptOn off, the result is false.
        /// </summary>
        internal static bool HD_Except(ConfigEntry<bool> e) { return e.Value && (HD_ExceptOn == null || HD_ExceptOn.Value); }

        /// <summary>
        /// An error in Init is logged instead of escaping Awake; features bound before the failure
        /// keep their state.
        /// </summary>
        void Awake()
        {
            try { Init(); }
            catch (Exception e) { Logger.LogError("초기화 실패 — 기능이 동작하지 않습니다: " + e); }
        }

        void Init()
        {
            Instance = this;
            Log = Logger;

            // ---------------------------- 1 ----------------------------
            TK_Enabled = Config.Bind(Shared.P("Meldador.Combat", "1. 몬스터 아군 피해"), "사용", true,
                "야생 몬스터의 공격이 같은 편 몬스터에게도 피해를 줍니다. 길들인 동물·소환수·플레이어는 영향 없음. (맞은 몬스터의 반격은 '04-02 전투 · 몬스터 아군 피해 - 팀킬(반격)')");
            TK_DamageMultiplier = Config.Bind(Shared.P("Meldador.Combat", "1. 몬스터 아군 피해"), "피해 배율", 1f,
                new ConfigDescription("같은 편에게 들어가는 피해 배율입니다. 1 = 원래 피해 그대로, 0.5 = 절반, 2 = 두 배", new AcceptableValueRange<float>(0f, 2f)));
            TK_HitChance = Config.Bind(Shared.P("Meldador.Combat", "1. 몬스터 아군 피해"), "피해 확률(%)", 100f,
                new ConfigDescription("같은 편을 맞힌 공격이 실제로 피해를 줄 확률(%)입니다. 100 = 항상, 50 = 두 번에 한 번", new AcceptableValueRange<float>(0f, 100f)));
            TK_Projectiles = Config.Bind(Shared.P("Meldador.Combat", "1. 몬스터 아군 피해"), "투사체·폭발·장판 포함", true,
                "몬스터의 화살·돌 같은 투사체, 폭발과 독·불 장판 같은 범위 공격도 같은 편(같은 종류 포함)에게 맞습니다.");
            TK_ExemptBosses = Config.Bind(Shared.P("Meldador.Combat", "1. 몬스터 아군 피해"), "보스 제외", false,
                "보스는 같은 편에게 피해를 주지도, 받지도 않습니다.");
            TK_Excluded = Config.Bind(Shared.P("Meldador.Combat", "1. 몬스터 아군 피해"), "제외할 몬스터", string.Empty,
                "아군 피해에서 뺄 몬스터의 프리팹 이름을 쉼표로 구분해 적습니다. 예) Greydwarf_Shaman, Troll\n제외된 몬스터는 같은 편에게 피해를 주지도, 받지도 않습니다.");
            TK_GrudgeOn = Config.Bind(Shared.P("Meldador.Combat", "1-2. 원한 (아군에게 맞은 몬스터의 반격)"), "사용", true,
                "끄면 이 구역 전부 바닐라입니다(맞은 몬스터가 같은 편에게 반격하지 않음).");
            TK_GrudgeChance = Config.Bind(Shared.P("Meldador.Combat", "1-2. 원한 (아군에게 맞은 몬스터의 반격)"), "확률(%)", 20f,
                new ConfigDescription("같은 편에게 맞은 몬스터가 때린 몬스터에게 달려들 확률(%)입니다. 0 = 없음, 100 = 항상\n팀킬로 달려든 몬스터에게 맞은 몬스터는 이 확률과 상관없이 항상 맞받아칩니다(서로 싸움).", new AcceptableValueRange<float>(0f, 100f)));
            TK_GrudgeSeconds = Config.Bind(Shared.P("Meldador.Combat", "1-2. 원한 (아군에게 맞은 몬스터의 반격)"), "지속 시간(초)", 10f,
                new ConfigDescription("팀킬로 달려든 몬스터가 때린 몬스터를 적으로 여기는 시간입니다.", new AcceptableValueRange<float>(1f, 60f)));
            // Subscribes before the first parse, so later edits rebuild the set as well.
            TK_Excluded.SettingChanged += (a, b) => ParseExcluded();
            ParseExcluded();

            // ---------------------------- 2 ----------------------------
            ST_Enabled = Config.Bind(Shared.P("Meldador.Combat", "2. 비전투 스태미나"), "사용", true,
                "나를 노리는 몬스터가 없을 때(비전투) 스태미나가 줄지 않습니다. 달리기·점프·수영·도구 사용 등 모두 해당.");
            ST_Grace = Config.Bind(Shared.P("Meldador.Combat", "2. 비전투 스태미나"), "전투 후 대기 시간(초)", 10f,
                new ConfigDescription("몬스터의 어그로가 끊긴 뒤(게임 기준 약 1초) 이 시간이 더 지나야 스태미나 무소모가 다시 켜집니다.\n0 = 어그로가 끊기면 바로 무소모.", new AcceptableValueRange<float>(0f, 30f)));
            ST_RequireSensed = Config.Bind(Shared.P("Meldador.Combat", "2. 비전투 스태미나"), "보이거나 들릴 때만 전투", true,
                "나를 노리는 몬스터가 나를 보거나 들을 수 있을 때만 전투로 봅니다. false = 멀리 떨어지거나 가려져도 노리는 동안은 전투(스태미나가 닳을 수 있음).");

            // ---------------------------- 3 ----------------------------
            HD_Enabled = Config.Bind(Shared.P("Meldador.Combat", "3. 몬스터 낙하 피해"), "사용", true,
                "몬스터도 높은 곳에서 떨어지면 낙하 피해를 받습니다.");
            HD_ApplyToPlayer = Config.Bind(Shared.P("Meldador.Combat", "3. 몬스터 낙하 피해"), "플레이어에게도 적용", true,
                "플레이어도 바닐라 대신 아래 낙하 피해 공식을 씁니다.");
            HD_MinHeight = Config.Bind(Shared.P("Meldador.Combat", "3. 몬스터 낙하 피해"), "최소 높이(m)", 6f,
                new ConfigDescription("이 높이보다 낮게 떨어지면 피해가 없습니다. (플레이어 바닐라: 4)", new AcceptableValueRange<float>(0f, 20f)));
            HD_Interval = Config.Bind(Shared.P("Meldador.Combat", "3. 몬스터 낙하 피해"), "피해 간격(m)", 16f,
                new ConfigDescription("최소 높이를 넘은 뒤 떨어진 거리에 비례해 피해가 늘어나며, 이 거리만큼 떨어지면 '간격당 피해'만큼이 됩니다. (플레이어 바닐라: 16)", new AcceptableValueRange<float>(0.5f, 100f)));
            HD_PerInterval = Config.Bind(Shared.P("Meldador.Combat", "3. 몬스터 낙하 피해"), "간격당 피해", 100f,
                new ConfigDescription("간격마다 주는 피해입니다. (플레이어 바닐라: 100)", new AcceptableValueRange<float>(0f, 100f)));
            HD_MaxDamage = Config.Bind(Shared.P("Meldador.Combat", "3. 몬스터 낙하 피해"), "최대 피해", 100f,
                new ConfigDescription("낙하 피해의 최댓값입니다. 0이면 제한 없음. (플레이어 바닐라: 100)", new AcceptableValueRange<float>(0f, 99999f)));
            HD_ExceptOn = Config.Bind(Shared.P("Meldador.Combat", "3-2. 낙하 피해 예외"), "사용", true,
                "끄면 이 구역 전부 바닐라입니다(예외 없이 낙하 피해 공식대로).");
            // Turning the master switch off or on reparses the prefixes, so the exempt list
            // empties or refills at once.
            HD_ExceptOn.SettingChanged += (a, b) => ParseExemptPrefixes();
            HD_IgnoreJumpAscent = Config.Bind(Shared.P("Meldador.Combat", "3-2. 낙하 피해 예외"), "점프로 올라간 높이 무시", true,
                "스스로 점프해서 올라간 높이는 세지 않습니다(평지 점프는 피해 없음, 절벽에서 뛰면 뛴 곳보다 아래로 떨어진 만큼만).");
            HD_IgnoreFlyingLandings = Config.Bind(Shared.P("Meldador.Combat", "3-2. 낙하 피해 예외"), "비행 착지 무시", true,
                "날아다니는 동안에는 높이 기준을 계속 새로 잡고, 착지한 직후 잠깐은 낙하 피해를 받지 않습니다.");
            HD_ExemptPrefixes = Config.Bind(Shared.P("Meldador.Combat", "3-2. 낙하 피해 예외"), "낙하 피해 면제 몬스터", "Blob",
                "프리팹 이름이 이 글자로 시작하는 몬스터는 낙하 피해를 받지 않습니다(쉼표로 구분, 대소문자 무시). 기본 Blob = 모든 블롭 계열.");
            HD_ExemptPrefixes.SettingChanged += (a, b) => ParseExemptPrefixes();
            ParseExemptPrefixes();

            // ---------------------------- 08-01 ----------------------------
            DK_Enabled = Config.Bind("08-01 편의 · 플레이어", "인벤 세이브", true,
                "죽어도 묘비가 생기지 않고 인벤토리·장비가 그대로 남습니다. (이 구역 '사용'과 따로, 스킬 감소는 '사망 시 스킬 손실 배율')");

            // The subsystems bind into the same file and sync object before this plugin's own
            // entries are registered with the sync.
            Sync = Shared.Sync;
            BP.Init(Config, Sync);
            BaseNoSpawn.Init(Config, Sync);
            ParryDifficulty.Init(Config, Sync);
            MeleeAim.Init(Config, Sync);
            DropChance.Init(Config, Sync);
            KillLoot.Init(Config);
            Sync.Add(ST_Enabled, ST_Grace, ST_RequireSensed, DK_Enabled);
            Sync.AddWorld(TK_Enabled, TK_DamageMultiplier, TK_HitChance, TK_Projectiles, TK_ExemptBosses, TK_Excluded, TK_GrudgeOn, TK_GrudgeChance, TK_GrudgeSeconds,
                HD_Enabled, HD_ApplyToPlayer, HD_MinHeight, HD_Interval, HD_PerInterval, HD_MaxDamage, HD_ExceptOn, HD_IgnoreJumpAscent, HD_IgnoreFlyingLandings, HD_ExemptPrefixes);

            _harmony = new Harmony(GUID);
            int ok = 0;
            // Patching each class separately means one broken patch is logged and skipped while
            // the rest still apply.
            foreach (Type t in typeof(Plugin).Assembly.GetTypes())
            {
                // Only types in this namespace that carry HarmonyPatch directly (inherit is false)
                // are processed.
                if (!Patcher.InNamespace(t, "Meldador.Combat")) continue;
                if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try { _harmony.CreateClassProcessor(t).Patch(); ok++; }
                catch (Exception e)
                {
                    while (e.InnerException != null) e = e.InnerException;
                    string m = "패치 실패: " + t.Name + " — " + e.Message;
                    Logger.LogError(m);
                    _patchErrors.Add(t.Name);
                }
            }
            // For example: "패치 적용 12개, 실패 1개: BP_PlayerSave_Clean".
            Logger.LogInfo("패치 적용 " + ok + "개"
                + (_patchErrors.Count > 0 ? ", 실패 " + _patchErrors.Count + "개: " + string.Join(", ", _patchErrors.ToArray()) : ""));
            Shared.Loaded(GUID);
            Logger.LogInfo(NAME + " " + VERSION + " 로드 완료 — 아군 피해=" + TK_Enabled.Value
                + ", 비전투 스태미나=" + ST_Enabled.Value + ", 몬스터 낙하 피해=" + HD_Enabled.Value
                + ", 인벤 세이브=" + DK_Enabled.Value + ", 보스의 힘=" + BP.Enabled.Value);
        }

        void Update()
        {
            Shared.Tick();
            if (Sync != null) Sync.Tick();
            BP.Update();
            // A KillLoot failure clears its pending state on every frame it happens, while a
            // BaseNoSpawn failure is only logged, once.
            try { KillLoot.Update(); } catch { KillLoot.Clear(); }
            try { BaseNoSpawn.Update(); }
            catch (Exception e) { if (!_bnsWarned) { _bnsWarned = true; Log.LogWarning("스폰 방지 갱신 실패: " + e); } }

            // Waits until a local player and the HUD exist so the message can be seen;
            // _patchWarned limits it to one showing.
            if (!_patchWarned && _patchErrors.Count > 0 && Player.m_localPlayer != null && MessageHud.instance != null)
            {
                _patchWarned = true;
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    "Meldador 전투: 일부 기능 패치 실패 (" + string.Join(", ", _patchErrors.ToArray()) + ") — 로그 확인");
            }
        }

        void OnDestroy() { if (_harmony != null) _harmony.UnpatchSelf(); }

        // ================================ 설정 파싱 ================================
        static void ParseExcluded()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each entry is trimmed and blanks are dropped into a case-insensitive set, so "
            // Troll, troll ,," gives one entry and an empty setting gives an empty set.
            foreach (string s in (TK_Excluded.Value ?? string.Empty).Split(',')) { string v = s.Trim(); if (v.Length > 0) set.Add(v); }
            TK_ExcludedNames = set;
        }

        static void ParseExemptPrefixes()
        {
            List<string> list = new List<string>();
            // With the master switch off the list stays empty, so no prefix grants an exemption.
            if (HD_ExceptOn == null || HD_ExceptOn.Value)
                foreach (string s in (HD_ExemptPrefixes.Value ?? string.Empty).Split(',')) { string v = s.Trim(); if (v.Length > 0) list.Add(v); }
            // ToArray always returns a new array, which HD's reference check relies on to notice
            // the change.
            HD_ExemptList = list.ToArray();
        }
    }
}
