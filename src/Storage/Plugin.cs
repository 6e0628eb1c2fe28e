/*
 * BepInEx entry point that needs the main Meldador plugin. Awake binds the storage settings into
 * the shared config file and registers them with server sync. It then creates the StorageWindow,
 * initialises SpawnPicker and applies the Harmony patches of the Meldador.Storage namespace.
 * Update ticks shared state and sync, and closes the window when there is no local player or the
 * inventory is hidden. LateUpdate and OnGUI forward to the window, RecipeCull and CraftSearch,
 * catching exceptions so one failing part doesn't stop the rest.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Storage
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("MiteRia.Meldador", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "MiteRia.Meldador.Storage";
        public const string NAME = "Meldador 상자";
        public const string VERSION = "1.7.4";

        /// <summary>
        /// This is set in Awake. Until then, LogInfo and Warn fall back to Unity's Debug log with a
        /// prefix.
        /// </summary>
        public static Plugin Instance;

        // ---- 설정 ----
        public static ConfigEntry<int> MaxContainers;
        public static ConfigEntry<bool> ExcludeHotbar, IncludeVehicles;
        public static ConfigEntry<bool> CraftEnabled;
        public static ConfigEntry<bool> WindowOn;
        public static StorageWindow Window;

        private Harmony _harmony;

        // 주 플러그인의 .config 파일과 서버 동기화를 같이 씁니다.
        private BepInEx.Configuration.ConfigFile Config { get { return Shared.File; } }
        internal static ServerSync Sync;

        public static bool CraftFromChests
        {
            // When the CfcOn entry doesn't exist, crafting from chests counts as on.
            get { return Meldador.Convenience.PlayerModule.CfcOn == null || Meldador.Convenience.PlayerModule.CfcOn.Value; }
        }
        /// <summary>
        /// Logging swallows its own exceptions, so a failed log never breaks the caller.
        /// </summary>
        internal static void LogInfo(string msg) { try { if (Instance != null) Instance.Logger.LogInfo(msg); else Debug.Log("[Meldador 상자] " + msg); } catch { } }
        internal static void Warn(string msg) { try { if (Instance != null) Instance.Logger.LogWarning(msg); else Debug.LogWarning("[Meldador 상자] " + msg); } catch { } }


        void Awake()
        {
            Instance = this;

            WindowOn = Config.Bind(Shared.P("Meldador.Storage", "3. 상자"), "사용", true, "기지 안에서 Tab으로 인벤토리를 열면 통합 창(주변 상자 칸)이 같이 열립니다(제작대·상자를 직접 열 때는 안 열림). 끄면 이 구역 전부 바닐라입니다(다음에 인벤토리를 열 때부터).");
            MaxContainers = Config.Bind(Shared.P("Meldador.Storage", "3. 상자"), "최대 상자 수", 0, new ConfigDescription("한 번에 여는 상자의 최대 개수입니다. 가까운 상자부터 엽니다. 0이면 무제한(기지 안의 상자 전부).", new AcceptableValueRange<int>(0, 300)));
            IncludeVehicles = Config.Bind(Shared.P("Meldador.Storage", "3. 상자"), "배와 수레 포함", false, "통합 창에 배·수레의 보관함도 넣습니다. (상자에서 제작은 '08-06 편의 · 상자에서 제작'의 '배·수레 포함'을 따름)");
            ExcludeHotbar = Config.Bind(Shared.P("Meldador.Storage", "4. 빠른 넣기"), "단축바 제외", true, "통합 창이 열려 있을 때 [전부 넣기]와 [같은 종류 넣기] 버튼이 인벤토리 첫 줄(단축바 1~8번)의 아이템은 건드리지 않습니다. (상자를 직접 열었을 때의 바닐라 버튼은 그대로)");
            CraftEnabled = Config.Bind(Shared.P("Meldador.Storage", "6. 제작"), "제작 탭 사용", true, "통합 창이 열린 인벤토리의 제작 창이 기지 안 제작대(레시피마다 가장 높은 레벨)와 연결되어 만들기·강화·수리를 합니다. 재료는 가방 + 기지 안 상자. 끄면 통합 창 자동 수리도 꺼짐.");

            // This drops the Layout event from this component's OnGUI; the GUI calls shown here
            // need no layout pass.
            useGUILayout = false;
            Window = new StorageWindow();

            Sync = Shared.Sync;
            Sync.Add(WindowOn, MaxContainers, IncludeVehicles, ExcludeHotbar);
            Sync.Add(CraftEnabled);

            SpawnPicker.Init(Config, Sync);
            _harmony = new Harmony(GUID);
            // Patches are applied only after the config entries, the Window and the sync are set
            // up, so patched methods can read them from the start.
            Patcher.PatchNamespace(_harmony, "Meldador.Storage");
            Shared.Loaded(GUID);
            Logger.LogInfo("Meldador 상자 " + VERSION + " 로드 완료");
        }

        void OnDestroy()
        {
            // An open window is closed before unpatching, while the patches it relies on are still
            // in place.
            if (Window != null && Window.IsOpen) Window.Close(false);
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        void Update()
        {
            Shared.Tick();
            if (Sync != null) Sync.Tick();
            // Without a local player, the window is closed, pending container access is cleared,
            // and the other ticks are skipped.
            if (Player.m_localPlayer == null)
            {
                if (Window.IsOpen) Window.Close(false);
                ContainerAccess.ClearPending();
                return;
            }

            ContainerAccess.Tick();
            try { SpawnPicker.Tick(); } catch { }
            if (Window.IsOpen)
            {
                // The window closes in the same frame the inventory stops being visible.
                if (!InventoryGui.IsVisible()) { Window.Close(false); return; }
                Window.Tick();
            }
        }

        void LateUpdate()
        {
            try { if (Window != null) Window.LateTick(); }
            catch (Exception e) { Plugin.Warn("상자 패널 움직임: " + e.Message); }
            try { RecipeCull.Tick(); } catch { }
        }

        // PrewarmGui: 검색칸 꾸미기 준비.
        internal static bool PrewarmGui;
        void OnGUI()
        {
            if (PrewarmGui)
            {
                // The flag is cleared before the work, so a throw doesn't retry it every frame.
                PrewarmGui = false;
                try
                {
                    UiSkin.Ensure();
                    // Drawn far off screen with sample text, the field and label use the skin
                    // styles without being seen.
                    var r = new Rect(-4000f, -4000f, 300f, 30f);
                    GUI.TextField(r, "레시피 검색…아이템 검색…", 40, UiSkin.FieldStyle);
                    GUI.Label(r, "레시피 검색…아이템 검색…", UiSkin.Placeholder);
                }
                catch { }
            }
            if (Window != null && Window.IsOpen) Window.OnGUI();
            // This runs even while the window is closed, so CraftSearch can drop focus and reset
            // its query.
            try { CraftSearch.OnGUI(); } catch { }
        }
    }

}
