/*
 * BepInEx entry point for the convenience features. Awake takes the logger and the shared sync
 * object, initialises the player and production modules, and then patches this namespace. Update
 * ticks the shared state, the sync and both modules every frame. Each module update sits in its
 * own try, so one module's failure does not stop the other. OnDestroy removes this plugin's
 * patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Meldador.Storage;

namespace Meldador.Convenience
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("MiteRia.Meldador", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "MiteRia.Meldador.Convenience";
        public const string NAME = "Meldador 편의";
        public const string VERSION = "1.0.0";

        public static ManualLogSource Log;
        internal static ServerSync Sync;
        private Harmony _harmony;

        private ConfigFile Config { get { return Shared.File; } }   /* 통합 설정 파일 */

        private void Awake()
        {
            try
            {
                Log = Logger;
                Sync = Shared.Sync;                                /* 통합 동기화 공유 */

                // The modules are initialised before patching because the patches read their
                // config entries through .Value directly.
                PlayerModule.Init(Config, Sync);
                ProductionModule.Init(Config, Sync);

                _harmony = new Harmony(GUID);
                Patcher.PatchNamespace(_harmony, "Meldador.Convenience");
                Shared.Loaded(GUID);
                Logger.LogInfo(NAME + " " + VERSION + " 로드 완료");
            }
            catch (System.Exception e)
            {
                // Any failure lands here, and whatever step it happened at leaves the later steps
                // undone.
                Logger.LogError("초기화 실패 — 기능이 동작하지 않습니다: " + e);
            }
        }

        private void Update()
        {
            Shared.Tick();
            if (Sync != null) Sync.Tick();
            try { PlayerModule.Update(); }
            catch (System.Exception e) { Logger.LogWarning("편의 갱신 오류: " + e.Message); }
            try { ProductionModule.Update(); }
            catch (System.Exception e) { Logger.LogWarning("생산 갱신 오류: " + e.Message); }
        }

        private void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
