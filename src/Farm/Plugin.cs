/*
 * Entry point for the farming and terrain plugin. On Awake it sets the shared statics and lets the
 * plant, terrain and area-mining modules bind their settings into the shared config file and sync.
 * It then applies each Harmony patch class that Patcher.InNamespace accepts for Meldador.Farm.
 * Update ticks the shared helpers, the sync and each module, and OnDestroy removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using Meldador.Farm.Plant;
using Meldador.Farm.Terrain;
using Meldador.Farm.Mining;
using Meldador.Storage;
using Meldador.Portal;

namespace Meldador.Farm;

[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("MiteRia.Meldador", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "MiteRia.Meldador.Farm";
    public const string NAME = "Meldador 농사·지형";
    public const string VERSION = "0.6.3";

    public static Plugin Instance;
    public static ManualLogSource Log;
    internal static ServerSync Sync;
    private Harmony _harmony;

    private ConfigFile Config => Shared.File;

    private void Awake()
    {
        useGUILayout = false;
        // A failure anywhere in Init is logged, leaving the plugin without its features instead of
        // throwing out of Awake.
        try { Init(); }
        catch (Exception e) { Logger.LogError("초기화 실패 — 기능이 동작하지 않습니다: " + e); }
    }

    private void Init()
    {
        // Set before the modules initialise, since area mining starts its coroutines on Instance.
        Instance = this;
        Log = Logger;
        Sync = Shared.Sync;

        PlantModule.Init(Config, Sync);
        TerrainModule.Init(Config, Sync);
        AreaMining.Init(Config, Sync);

        _harmony = new Harmony(GUID);
        int patched = 0, failed = 0;
        foreach (Type t in typeof(Plugin).Assembly.GetTypes())
        {
            if (!Patcher.InNamespace(t, "Meldador.Farm")) { continue; }
            if (!t.GetCustomAttributes(typeof(HarmonyPatch), false).Length.Equals(0))
            {
                // Each class is patched separately. A failure is counted and logged with its
                // innermost exception while the other classes still apply.
                try { _harmony.CreateClassProcessor(t).Patch(); patched++; }
                catch (Exception e) { Exception ex = e; while (ex.InnerException != null) { ex = ex.InnerException; } Logger.LogError($"패치 실패: {t.FullName} — {ex.Message}"); failed++; }
            }
        }

        Shared.Loaded(GUID);
        Logger.LogInfo($"{NAME} {VERSION} 로드 완료 (패치 {patched}개{(failed > 0 ? ", 실패 " + failed + "개" : string.Empty)})");
    }

    private void Update()
    {
        Shared.Tick();
        if (Sync != null) { Sync.Tick(); }
        // Module updates are wrapped one by one, so an exception in one doesn't skip the other.
        try { PlantModule.Update(); } catch (Exception e) { Logger.LogWarning("Plant.Update: " + e.Message); }
        try { TerrainModule.Update(); } catch (Exception e) { Logger.LogWarning("Terrain.Update: " + e.Message); }
    }

    private void OnDestroy()
    {
        if (_harmony != null) { _harmony.UnpatchSelf(); }
    }
}
