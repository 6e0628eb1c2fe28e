/*
 * BepInEx entry point for the whole set of modules. Awake hands its config file and logger to
 * Shared and binds the performance settings. Update starts the performance probes once, a few
 * frames in, then ticks Shared every frame. Quit and destroy both call Shared.Shutdown.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace Meldador
{
    /// <summary>
    /// Loader. Hands its config file to the shared settings, starts the
    /// performance probes and lists the GUIDs of the modules in
    /// <see cref="ModuleGuids"/>.
    /// </summary>
    [BepInPlugin("MiteRia.Meldador", "Meldador", "1.20.512")]
    public class Root : BaseUnityPlugin
    {
        /// <summary>
        /// Shared.ModulesMissing checks each of these GUIDs; orphaned config entries are only
        /// dropped once every one has called Shared.Loaded.
        /// </summary>
        internal static readonly string[] ModuleGuids =
        {
            "MiteRia.Meldador.Storage",
            "MiteRia.Meldador.Portal",
            "MiteRia.Meldador.Skill",
            "MiteRia.Meldador.Combat",
            "MiteRia.Meldador.Farm",
            "MiteRia.Meldador.Convenience",
            "MiteRia.Meldador.Equip",
        };

        private bool _perfStarted;

        private void Awake()
        {
            Shared.UseFile(Config, Logger);
            PerfLog.Bind(Config);
            Logger.LogInfo("Meldador 1.20.512 — 설정 파일: " + Path.GetFileName(Config.ConfigFilePath));
        }

        private void Update()
        {
            // Waits until the frame count passes 2.
            if (!_perfStarted && Time.frameCount > 2)
            {
                // Set before Init, so a failing Init is logged once and not retried every frame.
                _perfStarted = true;
                try { PerfLog.Init(gameObject); }
                catch (Exception e) { Logger.LogWarning("성능 측정 시작 실패: " + e.Message); }
            }
            // Shared.Tick runs its work only once per frame, so this call and the module Update
            // calls do not repeat it.
            Shared.Tick();
        }

        private void OnApplicationQuit() => Shared.Shutdown();
        private void OnDestroy() => Shared.Shutdown();
    }
}
