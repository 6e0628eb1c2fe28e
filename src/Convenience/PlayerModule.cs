/*
 * Declares the configuration entries for the player, item, food, building, workbench,
 * craft-from-chests, grid, display, fog and performance options, and binds them section by section
 * in Init. Init also registers most entries with the sync object in one of two ways, Add or
 * AddWorld, and attaches SettingChanged handlers that re-run the matching ApplyAll routines.
 * Update drives several per-frame ticks and refreshes local player stats once per unscaled second.
 * ApplyMaxCatchUp caps Unity's Time.maximumDeltaTime from the performance switch. UnitWeight
 * scales a single item's weight.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace Meldador.Convenience
{
    /// <summary>
    /// Static holder whose ConfigEntry fields stay null until Init runs. That is why StationRange
    /// and PerfSec test for null before reading .Value.
    /// </summary>
    internal static class PlayerModule
    {
        public static ConfigEntry<bool> PlayerOn;
        /// <summary>
        /// Several entries share one declaration; each is bound separately in Init.
        /// </summary>
        public static ConfigEntry<float> BaseCarryWeight, MegingjordBonus, AutoPickupRange, DeathPenaltyPct;
        public static ConfigEntry<float> RestedPerComfort; // 바닐라 60
        public static ConfigEntry<float> SwimSpeed; // 헤엄 속도·가속 배율
        public static ConfigEntry<bool> KeepBuffs; // 게임 재접속해도 버프 유지
        public static ConfigEntry<bool> AutoRepair; // 제작대를 열면 자동 수리
        public static ConfigEntry<bool> AutoShield; // 한손 무기 들면 방패 왼손에 장착, 내려놓으면 방패도 내려놓기
        public static ConfigEntry<bool> KeepItemsSwimming; // 헤엄치는 중 손 아이템 유지 + 헤엄치는 중 장비 제어
        public static ConfigEntry<bool> SkipIntro; // 새 캐릭터 인트로 건너뛰기
        public static ConfigEntry<bool> InstantEquip; // 장비·방패 착용 딜레이(~1초) 없앰, 착용 즉시
        public static ConfigEntry<bool> ItemsOn;
        public static ConfigEntry<float> DroppedItemSeconds; public static ConfigEntry<bool> ItemsFloat;
        public static ConfigEntry<float> ItemWeightPct; public static ConfigEntry<bool> WeightTruncate;
        public static ConfigEntry<float> GatherDropMult; // 채집 드롭 확률 배율
        public static ConfigEntry<bool> KeepAnimalFood; // 동물 근처에 떨어뜨린 먹이 유지
        public static ConfigEntry<bool> FoodOn; // 음식·내성 물약 전체 스위치
        public static ConfigEntry<bool> NoFoodDegrade; // 음식 효과 감소 없음
        public static ConfigEntry<float> FoodDurationPct; // 음식 지속 시간 배율
        public static ConfigEntry<float> ResistMeadMinutes; // 내성 물약 지속 시간(분)
        public static ConfigEntry<float> HealMeadSeconds; // 회복 물약 지속(초)
        public static ConfigEntry<float> ShipSpeed; // 배 속도 배율
        // 건축 설정
        public static ConfigEntry<bool> BuildOn;
        public static ConfigEntry<float> MaxPlaceDistance, ComfortRadius, AreaRepairRadius;
        public static ConfigEntry<bool> AlwaysDropResources, AlwaysDropExcluded;
        public static ConfigEntry<bool> RemoveToInventory, ShipRemove, BuildInteract;
        public static ConfigEntry<bool> BuildDrag; // 망치로 구조물을 꾹 누른 채 끌어 한 번에 짓기
        // 작업대 설정: 사용·범위·지붕 검사 끄기
        public static ConfigEntry<bool> BenchOn;
        public static ConfigEntry<bool> NoRoofCheck;
        public static ConfigEntry<float> BenchRange;
        /// <summary>
        /// Falls back to 20 while the bench section is off or its entries are not yet bound.
        /// Otherwise it clamps the configured range to 5..100, so 150 gives 100 and 3 gives 5.
        /// </summary>
        public static float StationRange => BenchOn == null || BenchRange == null || !BenchOn.Value ? 20f
            : Mathf.Clamp(BenchRange.Value, 5f, 100f);
        // 상자에서 제작 설정
        public static ConfigEntry<bool> CfcOn;
        public static ConfigEntry<bool> CfcVehicles;
        public static ConfigEntry<bool> CfcWardCheck;
        public static ConfigEntry<bool> CfcFromBench;
        // 그리드 정렬 설정
        public static ConfigEntry<bool> GridOn;
        public static ConfigEntry<KeyCode> GridHoldKey, GridToggleKey, GridCycleKey;
        public static ConfigEntry<float> GridDefault;
        // 화면 표시 설정 — '사용'은 건축 메뉴와 제작 창의 재료 '가진 수/필요한 수' 표시만 담당(나머지는 각자 따로 켜고 끔)
        public static ConfigEntry<bool> HudOn, ShowRequiredItems, TabClosesMap, PinZoomSize;
        public static ConfigEntry<float> DungeonPinRange;
        public static ConfigEntry<bool> PerfOn;
        internal static bool PerfSec => PerfOn == null || PerfOn.Value; // '사용'이 꺼져 있으면 성능 조정 전부 안 씀 (아직 안 만들어졌으면 켜진 것으로)
        public const int MaxSmoke = 30;
        public const int CreateBurstMax = 25;
        public const int NetQueueKB = 32;
        public const int SteamMaxRateKB = 1024;
        /// <summary>
        /// Also serves as the lower bound of RagdollTimeMult's acceptable range in Init.
        /// </summary>
        public const float MaxCatchUp = 0.1f; // 렉 뒤 한 번에 따라잡는 양 제한 (Time.maximumDeltaTime)
        public static ConfigEntry<float> RagdollTimeMult;
        /// <summary>
        /// Runs from Init once PerfOn is bound, and again whenever PerfOn changes. Trace with an
        /// original value of 0.3333: on a client with performance on, cap = 0.1, which passes the
        /// checks and is written. On a server, or with performance off, cap = 0.3333 and the
        /// original is restored.
        /// </summary>
        public static void ApplyMaxCatchUp()
        {
            // 서버 쪽은 항상 원래 값. 그 밖에는 옵션대로
            try
            {
                if (_origMaxDelta < 0f) _origMaxDelta = Time.maximumDeltaTime; // 처음 한 번만, 실제 값을 잡아 둠
                float cap = PerfSec ? MaxCatchUp : _origMaxDelta;
                if (IsServerNow()) cap = _origMaxDelta;
                // Only lowering is allowed. A zero or negative cap, or one not below the captured
                // original, reverts to the original. With an original of 0.05, a cap of 0.1
                // becomes 0.05.
                if (cap <= 0f || cap >= _origMaxDelta) cap = _origMaxDelta;
                // The cap is never allowed below one fixed physics step. Example: with
                // fixedDeltaTime at 0.02 and cap at 0.1, cap stays 0.1. With fixedDeltaTime at 0.2,
                // cap becomes 0.2.
                cap = Mathf.Max(cap, Time.fixedDeltaTime);
                // Writes only when the value actually differs, so repeated calls with the same
                // result leave the property untouched.
                if (!Mathf.Approximately(Time.maximumDeltaTime, cap)) Time.maximumDeltaTime = cap;
            }
            catch (Exception e)
            {
                // On failure the current maximumDeltaTime is left as it was, and only a warning is
                // logged.
                Plugin.Log.LogWarning("물리 따라잡기 최대 시간 적용 실패: " + e.Message);
            }
        }
        /// <summary>
        /// A Null graphics device counts as a server without consulting ZNet. Otherwise the answer
        /// comes from ZNet, and any exception there is read as not a server.
        /// </summary>
        static bool IsServerNow()
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return true; // dedicated(-batchmode)
            try { return ZNet.instance != null && ZNet.instance.IsServer(); } catch { return false; }
        }
        /// <summary>
        /// A value of -1 means the engine's own maximumDeltaTime has not been captured yet. Because
        /// ApplyMaxCatchUp records it before writing, later calls can always restore it.
        /// </summary>
        static float _origMaxDelta = -1f;
        /// <summary>
        /// Compared with Time.unscaledTime, so the one-second throttle keeps running even when the
        /// game's time scale changes.
        /// </summary>
        static float _nextApply = 0f; // 최대 무게 갱신 주기
        public static ConfigEntry<bool> InvOn;
        public static ConfigEntry<bool> SlopeAssist;
        public static ConfigEntry<KeyCode> InvDropKey;
        public static ConfigEntry<bool> FireNoShadows;
        public static ConfigEntry<bool> NoLightFlicker;
        public static ConfigEntry<bool> DemistOn;
        public static ConfigEntry<float> DemistItemMult, DemistPieceMult;
        public static ConfigEntry<float> ExploreMult; // 지도 밝히기 범위 배율

        /// <summary>
        /// Passes the given section name together with the namespace string to Shared.P, and uses
        /// the result as the actual config section name.
        /// </summary>
        private static string S(string s) { return Shared.P("Meldador.Convenience", s); }
        /// <summary>
        /// Each entry is bound before it is passed to sync or receives a handler. Entries passed to
        /// sync.Add follow the server's shared set. Those passed to AddWorld always take the server
        /// value. Entries handed to neither, such as SkipIntro, the grid keys, the display toggles,
        /// InvOn, InvDropKey and the light options, stay as this machine's own values.
        /// </summary>
        public static void Init(ConfigFile config, ServerSync sync)
        {
            // ── 캐릭터 설정 ──
            string sec = S("8-01 편의 · 플레이어");
            PlayerOn = config.Bind(sec, "사용", true, "끄면 이 구역 전부 바닐라입니다. ('인벤 세이브'·'배 속도 배율'은 따로)");
            BaseCarryWeight = config.Bind(sec, "기본 최대 무게", 300f, "캐릭터가 들 수 있는 기본 무게입니다. (바닐라 300)");
            MegingjordBonus = config.Bind(sec, "메긴기요르드 추가 무게", 150f, "메긴기요르드(힘의 허리띠)를 찼을 때 늘어나는 무게입니다. (바닐라 150)");
            AutoPickupRange = config.Bind(sec, "자동 줍기 범위(m)", 3f, "땅에 떨어진 아이템을 자동으로 줍는 거리입니다. (바닐라 2)");
            // The default of 0 means no skill is lost on death unless this value is raised.
            DeathPenaltyPct = config.Bind(sec, "사망 시 스킬 손실 배율", 0f, new ConfigDescription("죽었을 때 깎이는 스킬 양의 배율입니다. 1 = 바닐라, 0.5 = 절반, 1.5 = 1.5배, 0 = 스킬이 전혀 깎이지 않음.", new AcceptableValueRange<float>(0f, 10f)));
            RestedPerComfort = config.Bind(sec, "휴식 버프 시간(편안함 1당 초)", 60f, "편안함 1단계마다 늘어나는 휴식 버프 시간(초)입니다. (바닐라 60)");
            KeepBuffs = config.Bind(sec, "버프 유지", true, "게임을 나갔다 들어와도 남은 버프(휴식·물약·각종 강화 효과)가 남은 시간 그대로 다시 걸립니다(죽으면 사라짐). 나쁜 효과·주변 효과·장비 효과는 빼고, 보스의 힘은 '무제한'이 꺼져 있을 때만.");
            AutoRepair = config.Bind(sec, "자동 수리", true, "제작대를 열면 그 제작대로 고칠 수 있는 장비를 모두 고칩니다. 통합 창이 열릴 때도('제작 탭 사용'이 켜져 있으면) 기지 안 제작대로 고칩니다.");
            sync.Add(PlayerOn, BaseCarryWeight, MegingjordBonus, AutoPickupRange, DeathPenaltyPct, RestedPerComfort, KeepBuffs, AutoRepair); // 서버 기준 한 벌 공유
            AutoShield = config.Bind(sec, "방패 자동 장착·해제", true, "한손 무기를 들면 가방에서 막기가 가장 높은 방패를 왼손에 들고(왼손이 비어 있을 때), 무기를 내려놓으면 방패도 같이 내려놓습니다.");
            KeepItemsSwimming = config.Bind(sec, "수영 중 장비 유지", true, "헤엄칠 때 손에 든 무기·도구를 집어넣지 않고, 헤엄치는 중에도 무기·도구를 들거나(장착·R키로 다시 꺼내기) 바꿀 수 있습니다.");
            SwimSpeed = config.Bind(sec, "수영 속도 배율", 2f, new ConfigDescription("헤엄치는 속도(와 가속) 배율입니다. 1 = 바닐라.", new AcceptableValueRange<float>(0.5f, 5f)));
            InstantEquip = config.Bind(sec, "장비 즉시 착용", true, "손에 드는 무기·도구·방패와 입는 장비(갑옷·투구·망토 등)를 바꿀 때 기다리는 시간(바닐라 약 1초) 없이 바로 착용·해제합니다. false = 바닐라.");
            // Registered in a second Add call; the keys join the same synced set as the entries
            // above.
            sync.Add(SwimSpeed, InstantEquip);
            SkipIntro = config.Bind(sec, "인트로 건너뛰기", true, "새 캐릭터로 처음 들어갈 때 나오는 발키리 인트로를 건너뜁니다.");

            // ── 아이템 설정 ──
            sec = S("8-02 편의 · 아이템");
            // The section switch is synced with Add, while the three independent item toggles
            // below use AddWorld.
            ItemsOn = config.Bind(sec, "사용", true, "끄면 이 구역 전부 바닐라입니다. (바닥 아이템 유지 시간·물에 뜨기·동물 먹이 유지는 이 값과 상관없이 각자 켜고 끄며, 접속 중에는 항상 서버 값)");
            ItemWeightPct = config.Bind(sec, "아이템 무게 배율", 0.5f, new ConfigDescription("모든 아이템의 무게 배율입니다. 0.25면 무게가 1/4, 1.5면 1.5배, 1 = 바닐라.", new AcceptableValueRange<float>(0f, 10f)));
            WeightTruncate = config.Bind(sec, "무게 소수 둘째 자리 버림", true, "바뀐 한 개 무게의 소수 둘째 자리부터 버립니다. 예: 0.25 → 0.2, 0.75 → 0.7, 0.025 → 0 (무게 없음).");
            DroppedItemSeconds = config.Bind(sec, "바닥 아이템 유지 시간(초)", 300f, "땅에 떨어진 아이템이 사라지기까지의 시간(초)입니다. 바닐라 3600(최대). 기지 안·플레이어 근처 아이템은 바닐라처럼 안 사라짐.");
            ItemsFloat = config.Bind(sec, "물에 뜨기", true, "떨어뜨린 아이템이 가라앉지 않고 물에 뜹니다.");
            KeepAnimalFood = config.Bind(sec, "동물 먹이 유지", true, "길들인 동물 근처(30 m)에 떨어뜨린, 그 동물이 먹는 먹이는 시간이 지나도 사라지지 않습니다. (동물이 먹으면 바닐라처럼 줄어듦)");
            sync.Add(ItemsOn, ItemWeightPct, WeightTruncate); // 서버 한 벌 공유
            sync.AddWorld(DroppedItemSeconds, ItemsFloat, KeepAnimalFood); // 각자 본 값과 관계없이 서버 값

            // Bound under its own fixed section name instead of going through S, and limited to
            // 1..100.
            GatherDropMult = config.Bind("11-1 드롭", "채집 드롭 확률 배율", 5f, new ConfigDescription("광석·바위·나무·덤불·수확물처럼 확률로 나오는 추가 드롭의 확률 배율입니다(최대 100%). 100 = 모두 항상 나옴, 1 = 바닐라. 개수 범위·몬스터 드롭·상자·낚시는 그대로. (항상 서버 값)", new AcceptableValueRange<float>(1f, 100f)));
            sync.AddWorld(GatherDropMult);

            // ── 음식 ──
            sec = S("8-03 편의 · 음식");
            FoodOn = config.Bind(sec, "사용", true, "끄면 이 구역 전부 바닐라입니다.");
            NoFoodDegrade = config.Bind(sec, "음식 효과 감소 없음", true, "먹은 음식의 체력·기력·에이트르 효과가 시간이 지나도 줄지 않고, 끝날 때까지 최대치로 유지됩니다.");
            FoodDurationPct = config.Bind(sec, "음식 지속 시간 배율", 1f, new ConfigDescription("음식 지속 시간 배율입니다. 2면 2배 오래, 0.5면 절반, 1 = 바닐라.", new AcceptableValueRange<float>(0.01f, 20f)));
            ResistMeadMinutes = config.Bind(sec, "내성 물약 지속 시간(분)", 25f, new ConfigDescription("냉기·화염·독 같은 내성 물약의 지속 시간(분)입니다. 남은 시간이 절반 아래면 다시 마실 수 있음(음식처럼). 0 = 바닐라.", new AcceptableValueRange<float>(0f, 180f)));
            HealMeadSeconds = config.Bind(sec, "회복 물약 지속 시간(초)", 10f, new ConfigDescription("체력·기력·에이트르 회복 물약의 효과 시간(= 다시 마실 수 있을 때까지)입니다. 회복량은 이 시간 안에 모두 들어옴. 즉발·지속 회복 물약은 함께 마실 수 있음. 0 = 바닐라(보통 120).", new AcceptableValueRange<float>(0f, 600f)));
            // Healing duration, resist duration and the food switch each re-run
            // ResistMead.ApplyAll when changed. FoodDurationPct and NoFoodDegrade have no handler
            // here.
            HealMeadSeconds.SettingChanged += (a, b) => { ResistMead.ApplyAll(); };
            ResistMeadMinutes.SettingChanged += (a, b) => { ResistMead.ApplyAll(); };
            FoodOn.SettingChanged += (a, b) => { ResistMead.ApplyAll(); };
            sync.Add(FoodOn, NoFoodDegrade, FoodDurationPct, ResistMeadMinutes, HealMeadSeconds);

            // ── 건축 설정 ──
            sec = S("8-04 편의 · 건축");
            BuildOn = config.Bind(sec, "사용", true, "끄면 이 구역 전부 바닐라입니다. ('항상 재료 전부 돌려받기'·'반환 안 되는 재료도 돌려받기'는 이 값과 상관없이 각자 켜고 끄며, 접속 중에는 항상 서버 값)");
            MaxPlaceDistance = config.Bind(sec, "최대 설치 거리(m)", 10f, "망치로 건물을 놓을 수 있는 최대 거리입니다. (바닐라 8)");
            ComfortRadius = config.Bind(sec, "편안함 범위(m)", 50f, "편안함(휴식 버프)에 포함되는 건물의 범위입니다. (바닐라 10)");
            AlwaysDropResources = config.Bind(sec, "항상 재료 전부 돌려받기", true, "부순 건물의 재료를 항상 전부 돌려받습니다(바닐라는 남이 지은 건물 1/3). 이 구역 '사용'과 따로, 항상 서버 값.");
            AlwaysDropExcluded = config.Bind(sec, "반환 안 되는 재료도 돌려받기", true, "원래 돌려주지 않는 재료(일부 장식 등)도 돌려받습니다. 이 구역 '사용'과 따로, 항상 서버 값.");
            AreaRepairRadius = config.Bind(sec, "범위 수리 반경(m)", 3f, new ConfigDescription("망치로 수리할 때 겨눈 건물을 중심으로 이 반경 안의 손상된 건물을 모두 고칩니다(건물마다 기력·내구도는 바닐라처럼). 0 = 끔(겨눈 건물 하나만).", new AcceptableValueRange<float>(0f, 20f)));
            RemoveToInventory = config.Bind(sec, "부순 건물 재료 바로 받기", true, "망치로 건물을 부수면 떨어진 재료를 바로 인벤토리에 넣습니다. (인벤토리가 가득 차면 넣지 못한 것은 바닥에 남음)");
            ShipRemove = config.Bind(sec, "망치로 배 부수기", true, "망치로 배를 부술 수 있습니다(배를 만든 작업대 근처, 짐칸이 비어 있고 다른 사람이 타 있지 않을 때). 재료는 건물처럼 돌려받음.");
            BuildInteract = config.Bind(sec, "건축 중 상호작용", true, "망치·괭이·쇠스랑을 들고 건축(배치) 모드일 때도 문 열기, 작업대·상자 사용 등 상호작용(E)을 할 수 있습니다. (바닐라는 건축 모드에서 상호작용 불가)");
            SlopeAssist = config.Bind(sec, "지붕·계단 이어 짓기 도우미", true, "그리드 정렬이 켜져 있을 때 구조물을 들고 이미 지은 건물을 바라보면, 바라본 쪽 바로 옆 칸에 미리보기를 맞춥니다.\n재료·크기·기울기가 달라도(지붕·벽·들보·용마루 26°·45°·67°) 맞붙음.");
            BuildDrag = config.Bind(sec, "드래그로 한 번에 건축", true, "망치로 구조물을 0.25초 넘게 꾹 누른 채 끌면 건물 크기 간격으로 미리보기를 깔고, 떼면 한 번에 짓습니다(최대 100칸, 재료·기력은 바닐라처럼).\n막힌 칸·땅속 칸은 건너뛰고, 근처 지붕·벽·들보의 기울기에 맞는 건물로 칸마다 바꿔 지음.");
            // MaxPlaceDistance through ShipRemove follow the shared set, but BuildInteract,
            // SlopeAssist and BuildDrag are not passed to sync.
            sync.Add(BuildOn, MaxPlaceDistance, ComfortRadius, AreaRepairRadius, RemoveToInventory, ShipRemove); // 서버 기준
            sync.AddWorld(AlwaysDropResources, AlwaysDropExcluded); // 각자 본 값과 관계없이 서버 값

            // ── 작업대 설정 ──
            sec = S("8-05 편의 · 작업대");
            BenchOn = config.Bind(sec, "사용", true, "끄면 이 구역 전부 바닐라입니다.");
            BenchRange = config.Bind(sec, "작업대 범위(m)", 50f, new ConfigDescription("제작대 주변에서 건축할 수 있는 반경입니다(바닐라 20, 확장 설비만큼 더). 이 구역의 '사용'을 끄면 20.\n범위가 겹쳐 이어진 제작대들이 한 '기지'이고, 통합 창·상자에서 제작·생산 시설·기지 스폰 금지가 기지 안에서만 동작.", new AcceptableValueRange<float>(5f, 100f)));
            NoRoofCheck = config.Bind(sec, "지붕 검사 끄기", true, "작업대를 쓸 때 지붕·바깥 노출 검사를 하지 않습니다.");
            // Both bench entries take the server value. Their change handlers re-run
            // Patch_CraftingStation_Start.ApplyAll, so stations pick up the new StationRange.
            sync.AddWorld(BenchOn, BenchRange);
            BenchOn.SettingChanged += (a, b) => { Patch_CraftingStation_Start.ApplyAll(); };
            BenchRange.SettingChanged += (a, b) => { Patch_CraftingStation_Start.ApplyAll(); };
            // NoRoofCheck uses Add, unlike the bench switch and range, which use AddWorld.
            sync.Add(NoRoofCheck);

            // ── 상자에서 제작 설정 ──
            sec = S("8-06 편의 · 상자에서 제작");
            CfcOn = config.Bind(sec, "사용", true, "기지 안 상자의 재료로 제작·건축·업그레이드를 합니다. 가방의 재료를 먼저 쓰고, 모자라면 가까운 상자부터(다른 플레이어가 연 상자는 제외).");
            CfcFromBench = config.Bind(sec, "작업대 기준", true, "작업대 등을 열고 제작할 때는 플레이어 대신 그 시설의 위치를 기준으로 상자를 찾습니다.");
            CfcWardCheck = config.Bind(sec, "워드 권한 확인", true, "권한이 없는 와드(보호 구역) 안의 상자에서는 재료를 꺼내지 않습니다.");
            CfcVehicles = config.Bind(sec, "배·수레 포함", true, "배·수레 안의 재료도 씁니다. (다른 플레이어가 타고 있는 배, 끌고 있는 수레는 제외)");
            sync.Add(CfcOn, CfcFromBench, CfcWardCheck, CfcVehicles);

            // ── 그리드 정렬 설정 ──
            sec = S("8-07 편의 · 그리드 정렬");
            GridOn = config.Bind(sec, "사용", true, "건축할 때 고스트(미리보기)를 일정한 격자에 맞추는 기능을 켭니다. 처음에는 정렬이 꺼져 있고 '정렬 전환 키'(기본 왼쪽 Alt)로 켜고 끕니다. 회전은 그대로 둡니다.");
            GridHoldKey = config.Bind(sec, "정렬 키(누르는 동안)", KeyCode.None, "누르고 있는 동안 격자 정렬을 켭니다(정렬 전환 상태를 뒤집습니다). None 이면 쓰지 않습니다.");
            GridToggleKey = config.Bind(sec, "정렬 전환 키", KeyCode.LeftAlt, "누를 때마다 격자 정렬을 켜고 끕니다.");
            GridCycleKey = config.Bind(sec, "기본 간격 변경 키", KeyCode.None, "누를 때마다 기본 격자 간격을 0.5 → 1 → 2 → 4 m 로 바꿉니다. None 이면 쓰지 않습니다.");
            // AcceptableValueList restricts the default spacing to exactly 0.5, 1, 2 or 4.
            GridDefault = config.Bind(sec, "기본 간격(m)", 1f, new ConfigDescription("스냅 지점이 없거나 크기가 0 인 축에 쓰는 기본 격자 간격(m)입니다. 0.5, 1, 2, 4 중 하나.", new AcceptableValueList<float>(0.5f, 1f, 2f, 4f)));

            // ── 화면 표시 설정 ──
            sec = S("8-08 편의 · 화면 표시");
            HudOn = config.Bind(sec, "사용", true, "이 구역의 '필요 재료 보유 수 표시'를 적용합니다. (나머지 항목은 각자 따로 켜고 끔)");
            ShowRequiredItems = config.Bind(sec, "필요 재료 보유 수 표시", true, "건축 메뉴와 제작 창의 재료 칸에 '가진 수/필요한 수' 를 표시합니다. 상자에서 제작을 켜면 기지(작업대 범위) 안 상자의 수도 더해서 보여 줍니다.");
            TabClosesMap = config.Bind(sec, "Tab으로 지도 닫기", true, "큰 지도가 열려 있을 때 Tab(인벤토리 키)을 누르면 지도가 닫힙니다. (이때 인벤토리는 열리지 않음)");
            PinZoomSize = config.Bind(sec, "지도 핀 크기 확대 따라 바꾸기", true, "큰 지도의 핀이 확대·축소를 따라 커지고 작아집니다(0.4~3배). false = 바닐라처럼 늘 같은 크기. (이 컴퓨터에만 적용)");
            DungeonPinRange = config.Bind(sec, "던전 자동 핀 거리(m)", 50f, new ConfigDescription("던전 입구에 이 거리 안으로 다가가면 지도에 던전 이름으로 핀을 찍습니다(한 번 찍은 던전은 다시 안 찍음). 0 = 끔. (이 컴퓨터에만 적용)", new AcceptableValueRange<float>(0f, 150f)));

            // ── 지도 밝히기 ──
            ExploreMult = config.Bind(sec, "지도 밝히기 범위 배율", 3f, new ConfigDescription("돌아다닐 때 지도(안개 덮인 부분)가 밝혀지는 반경 배율입니다. 1 = 바닐라(반경 100 m), 3 = 300 m.", new AcceptableValueRange<float>(0.5f, 5f)));
            // ExploreMult is still bound in the display section because sec was not reassigned.
            // Unlike the other display entries, it is synced.
            sync.Add(ExploreMult);

            // ── 안개 걷기 설정 ──
            sec = S("8-09 편의 · 안개 걷기");
            DemistOn = config.Bind(sec, "사용", true, "끄면 이 구역 전부 바닐라입니다.");
            // The switch and both range multipliers all call DemistRange.ApplyAll on change. The
            // piece multiplier's handler is attached further down, after ApplyMaxCatchUp.
            DemistOn.SettingChanged += (a, b) => { DemistRange.ApplyAll(); };
            DemistItemMult = config.Bind(sec, "아이템 범위 배율", 1.5f, new ConfigDescription("위습등처럼 몸에 지니는 아이템이 안개(안개 지대)를 걷어내는 범위 배율입니다. 1 = 바닐라, 1.5 = 반경 1.5배.", new AcceptableValueRange<float>(0.5f, 5f)));
            DemistPieceMult = config.Bind(sec, "건물 범위 배율", 1.5f, new ConfigDescription("위습 분수(안개 걷개) 같은 건물이 안개를 걷어내는 범위 배율입니다. 1 = 바닐라.", new AcceptableValueRange<float>(0.5f, 5f)));
            sync.Add(DemistOn, DemistItemMult, DemistPieceMult);
            DemistItemMult.SettingChanged += (a, b) => { DemistRange.ApplyAll(); };

            // ── 인벤토리 조작 설정 ──
            sec = S("8-11 편의 · 인벤토리 조작");
            // Bound without any sync call, so the inventory handling follows only this machine's
            // config.
            InvOn = config.Bind(sec, "사용", true, "마인크래프트식 인벤토리 조작(내 화면에서만): Shift+우클릭 절반, 우클릭 1개 놓기, 좌·우 드래그 나눠 놓기, 더블클릭 모으기, 1~8 핫바 교환, Ctrl+우클릭 절반 옮기기. 상자를 안 연 상태의 Ctrl+클릭 버리기는 막음.");
            InvDropKey = config.Bind(sec, "버리기 키", KeyCode.Q, "아이템 위에 마우스를 올리고 누르면 버립니다. None = 키로 버리기 끔.");

            // ── 성능 옵션 ──
            sec = S("8-10 편의 · 성능");
            PerfOn = config.Bind(sec, "사용", true, "끄면 이 구역과 이 모드의 성능 조정(연기 수·물체 불러오기·네트워크·물리 따라잡기)이 전부 바닐라입니다. (불빛·Steam 전송 속도는 다음에 불러올 때·게임을 다시 켤 때)");
            // Toggling the performance switch re-applies the catch-up cap immediately, in either
            // direction.
            PerfOn.SettingChanged += (a, b) => { ApplyMaxCatchUp(); };
            // The lower limit reuses MaxCatchUp, so the multiplier can range from 0.1 to 1.
            RagdollTimeMult = config.Bind(sec, "시체 유지 시간 배율", 0.5f, new ConfigDescription("쓰러진 몬스터 시체가 남는 시간 배율입니다. 시체가 사라질 때 전리품이 나오므로 전리품도 그만큼 빨리 나옴. 많이 잡을 때 렉이 줄어듦. 1 = 바닐라. (그 시체를 맡은 컴퓨터의 값)", new AcceptableValueRange<float>(MaxCatchUp, 1f)));
            FireNoShadows = config.Bind(sec, "불빛 그림자 끄기", false, "횃불·화로·모닥불 등 불이 비추는 빛이 그림자를 만들지 않습니다. 불이 많은 기지에서 그래픽 부담(렉)이 크게 줄지만, 불빛 그림자가 사라집니다. (불이 새로 불러와질 때 적용)");
            NoLightFlicker = config.Bind(sec, "불빛 깜빡임 끄기", true, "계속 켜져 있는 횃불·화로·모닥불 불빛이 일렁이지 않고 고정됩니다. 불이 많은 기지에서 가벼워짐. 잠깐 생기는 빛(폭발·마법)은 그대로. (이 컴퓨터에만 적용)");
            // Placed after PerfOn is bound, so PerfSec reads the real setting on this first call
            // rather than the "not created yet" default.
            ApplyMaxCatchUp();
            // The piece multiplier gets its handler after the first catch-up application; the
            // order does not affect either value.
            DemistPieceMult.SettingChanged += (a, b) => { DemistRange.ApplyAll(); };

            // ── 배 설정 ──
            sec = S("8-01 편의 · 플레이어");
            // sec was reset to the player section, so ShipSpeed appears there even though PlayerOn
            // does not govern it.
            ShipSpeed = config.Bind(sec, "배 속도 배율", 4f, new ConfigDescription(
                "모든 배(뗏목·카르베·롱십·드라카르 등)가 나아가는 힘의 배율입니다. 2면 돛·노 젓기 모두 약 2배 빠르게, 1 = 바닐라.\n방향 전환 속도는 바닐라 그대로입니다.",
                new AcceptableValueRange<float>(0.5f, 10f)));
            sync.AddWorld(ShipSpeed); // 서버 값을 따름
        }

        /// <summary>
        /// CraftChests, RemovedLoot and DungeonPinner each sit in their own try/catch, so an
        /// exception in one only logs a warning and the rest still run.
        /// </summary>
        public static void Update()
        {
            try { CraftChests.Tick(); } catch (Exception e) { Plugin.Log.LogWarning("상자에서 제작 갱신 오류: " + e.Message); }
            try { RemovedLoot.Tick(); } catch (Exception e) { Plugin.Log.LogWarning("부순 건물 재료 받기 오류: " + e.Message); }
            Grid.UpdateKeys();
            try { DungeonPinner.Tick(); } catch (Exception e) { Plugin.Log.LogWarning("던전 자동 핀 오류: " + e.Message); }
            // Throttles the stat refresh to once per second. A call at unscaled time 10.2 sets the
            // next refresh for 11.2, and calls before then skip it.
            if (Time.unscaledTime >= _nextApply)
            {
                _nextApply = Time.unscaledTime + 1f;
                PlayerStats.ApplyToLocal();
            }
        }

        /// <summary>
        /// Returns the per-unit weight after the global multiplier and optional truncation to one
        /// decimal place.
        /// </summary>
        public static float UnitWeight(float w)
        {
            // A negative multiplier is treated as 0, which makes every item weightless.
            float x = w * Mathf.Max(0f, ItemWeightPct.Value);
            // Keeps one decimal by flooring, with 0.0001 absorbing float error. For example, 1.5 ×
            // 0.5 = 0.75 gives floor(7.5001)/10 = 0.7. A product stored as 2.9999998/10 becomes
            // 3.0000998, which floors to 3 and gives 0.3 instead of 0.2.
            if (WeightTruncate.Value) x = Mathf.Floor(x * 10f + 0.0001f) / 10f;
            return x;
        }
    }
}
