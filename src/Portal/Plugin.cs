/*
 * This is the BepInEx entry point for the portal features. It binds their toggles into the shared
 * config file, registers four of them with server sync, applies the Harmony patches for this
 * namespace, and runs per-frame ticks. On() treats a feature as active only when its own toggle
 * and the master Enabled switch are both true. Each frame it ticks the shared services, sync, the
 * portal directory and the warp map. When there is no local player, it leaves warp mode.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Meldador.Portal
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("MiteRia.Meldador", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "MiteRia.Meldador.Portal";
        public const string NAME = "Meldador 포탈";
        public const string VERSION = "2.6.5";

        /// <summary>
        /// This property hides the base Config, so every Bind below writes to the shared file.
        /// </summary>
        private ConfigFile Config { get { return Shared.File; } }

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> MapOnPortal;
        public static ConfigEntry<bool> WarpAnywhere;
        public static ConfigEntry<bool> ShowOnMap;
        public static ConfigEntry<bool> AutoName;
        public static ConfigEntry<bool> FastTeleport;
        internal static ServerSync Sync;

        private Harmony _harmony;

        /// <summary>
        /// A null entry counts as off, but a null master switch counts as on.
        /// </summary>
        internal static bool On(ConfigEntry<bool> e) { return e != null && e.Value && (Enabled == null || Enabled.Value); }

        private void Awake()
        {
            Enabled = Config.Bind(Shared.P("Meldador.Portal", "1. 워프"), "사용", true, "끄면 이 구역 전부 바닐라입니다.");
            MapOnPortal = Config.Bind(Shared.P("Meldador.Portal", "1. 워프"), "포탈에 들어가면 워프 지도 열기", true,
                "포탈에 들어가면 큰 지도가 열리고, 다른 포탈(워프포인트)을 눌러 그곳으로 이동합니다. false = 바닐라(같은 이름끼리만). 포탈 금지·광석 운반 제한은 월드 설정대로.");
            WarpAnywhere = Config.Bind(Shared.P("Meldador.Portal", "1. 워프"), "포탈 밖에서도 워프", false,
                "포탈에 들어가지 않아도 지도(M)에서 워프포인트를 눌러 이동합니다(원신처럼). 광석 운반 제한은 나무 포탈 기준.");
            ShowOnMap = Config.Bind(Shared.P("Meldador.Portal", "1. 워프"), "지도에 포탈 표시", true,
                "지도(M)에 설치된 포탈을 워프포인트로 보여 줍니다(보기만, 이동은 포탈에서. '포탈 밖에서도 워프'가 켜져 있으면 눌러서 이동).");
            AutoName = Config.Bind(Shared.P("Meldador.Portal", "1. 워프"), "포탈 이름 자동으로 짓기", true,
                "내가 설치한 포탈에 \"바이옴-숫자\" 이름(초원-1, 검은 숲-1 …)을 겹치지 않게 붙입니다. 나중에 바닐라처럼 바꿀 수 있음.");
            FastTeleport = Config.Bind(Shared.P("Meldador.Portal", "2. 빠른 이동"), "로딩 대기 없애기", true,
                "포탈·워프·던전 입구로 이동할 때 바닐라 고정 대기(2초, 먼 곳 8초)를 없애고 도착지 땅이 불러와지는 대로 도착합니다. 남의 서버에서는 최소 1.5초 기다림.");
            Sync = Shared.Sync;
            // AutoName and FastTeleport are not passed here, so this call leaves them as local
            // settings.
            Sync.Add(Enabled, MapOnPortal, WarpAnywhere, ShowOnMap);

            _harmony = new Harmony(GUID);
            // The patches are registered under this plugin's Harmony id, which UnpatchSelf uses on
            // shutdown.
            Patcher.PatchNamespace(_harmony, "Meldador.Portal");

            Shared.Loaded(GUID);
            Logger.LogInfo(NAME + " " + VERSION + " 로드 완료");
        }

        private void OnDestroy()
        {
            // Warp mode is exited before the patches are removed.
            WarpMap.Exit();
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        private void Update()
        {
            Shared.Tick();
            if (Sync != null) Sync.Tick();
            PortalDirectory.Tick();
            // Without a local player, warp mode is exited and WarpMap.Tick is skipped for this
            // frame.
            if (Player.m_localPlayer == null) { WarpMap.Exit(); return; }
            WarpMap.Tick();
        }
    }
}
