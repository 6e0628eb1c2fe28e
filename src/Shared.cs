/*
 * Keeps the one config file every module binds into, a lazily created ServerSync, a file watcher
 * that reloads the file after outside edits, and the mapping from module sections to sidebar
 * names. The file is set up by UseFile from the loader or by the first File access. Modules then
 * bind entries and report through Loaded. The first Tick drops orphans if every module reported,
 * saves once and only then turns on SaveOnConfigSet. Later Ticks poll the watcher flag and reload
 * after a short delay. Saves, setting changes and reloads open a 1.5 second window in which
 * watcher events are ignored, so the mod's own writes do not trigger a reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Meldador
{
    /// <summary>
    /// Class cooperation for the split mod: one config file, one manager sync, and a small store for
    /// character-bound data (a split must not keep its own copy of run data).
    /// </summary>
    internal static class Shared
    {
        public const string GUID = "MiteRia.Meldador";
        public const string NAME = "Meldador";
        public const string VERSION = "1.20.512";

        /// <summary>
        /// Fallback label used by P when a section has neither a table entry nor a numbered name; a
        /// module missing here uses its own name as the label.
        /// </summary>
        private static readonly Dictionary<string, string> Prefix = new Dictionary<string, string>
        {
            ["Meldador.Storage"] = "상자",
            ["Meldador.Portal"] = "포탈",
            ["Meldador.Skill"] = "경험치",
            ["Meldador.Combat"] = "전투",
            ["Meldador.Farm"] = "농사·지형",
            ["Meldador.Convenience"] = "편의",
        };

        private static ConfigFile _file;
        private static ServerSync _sync;
        private static FileSystemWatcher _watcher;
        /// <summary>
        /// Volatile because watcher events set it off the main thread while WatchTick reads it on
        /// the main thread.
        /// </summary>
        private static volatile bool _fileEvent;
        /// <summary>
        /// Zero means no reload is pending; otherwise the unscaled time at which to reload.
        /// </summary>
        private static float _reloadAt;
        /// <summary>
        /// Watcher events before this unscaled time are ignored.
        /// </summary>
        private static float _ignoreUntil;
        /// <summary>
        /// Guards the one-time orphan removal and first save in Tick.
        /// </summary>
        private static bool _savedOnce;
        private static ManualLogSource _log;

        // Section names mapped to the canonical sidebar numbering, keyed
        // "module|section".
        private static readonly Dictionary<string, string> Sections = new Dictionary<string, string>
        {
            ["Meldador.Storage|2. 범위"] = "01-1 상자 · 통합 창",
            ["Meldador.Storage|3. 상자"] = "01-1 상자 · 통합 창",
            ["Meldador.Storage|4. 빠른 넣기"] = "01-1 상자 · 통합 창",
            ["Meldador.Storage|6. 제작"] = "01-1 상자 · 통합 창",
            ["Meldador.Portal|1. 워프"] = "02-1 포탈 · 워프",
            ["Meldador.Portal|2. 빠른 이동"] = "02-1 포탈 · 워프",
            ["Meldador.Skill|1. 기본"] = "03-1 경험치 · 기본",
            ["Meldador.Combat|1. 몬스터 아군 피해"] = "04-01 전투 · 몬스터 아군 피해",
            ["Meldador.Combat|1-2. 원한 (아군에게 맞은 몬스터의 반격)"] = "04-02 전투 · 몬스터 아군 피해 - 팀킬(반격)",
            ["Meldador.Combat|2. 비전투 스태미나"] = "04-03 전투 · 비전투 스태미나",
            ["Meldador.Combat|3. 몬스터 낙하 피해"] = "04-04 전투 · 낙하 피해",
            ["Meldador.Combat|3-2. 낙하 피해 예외"] = "04-05 전투 · 낙하 피해 - 예외",
            ["Meldador.Combat|7. 보스의 힘"] = "04-07 전투 · 보스의 힘",
            ["Meldador.Combat|패링"] = "04-09 전투 · 패링",
            ["Meldador.Combat|9. 근접 공격"] = "04-10 전투 · 근접 공격",
            ["Meldador.Combat|10. 몬스터 드롭 확률"] = "11-1 드롭",
            ["Meldador.Combat|11. 처치 드롭"] = "11-1 드롭",
            ["Meldador.Farm|1. 일반"] = "05-1 농사 · 일반",
            ["Meldador.Farm|2. 조작키"] = "05-1 농사 · 일반",
            ["Meldador.Farm|4. 난이도"] = "05-1 농사 · 일반",
            ["Meldador.Farm|5. 수확"] = "05-2 농사 · 수확",
            ["Meldador.Farm|6. 채집물"] = "05-3 농사 · 채집물 간격",
            ["Meldador.Farm|8. UI"] = "05-4 농사 · 화면 표시",
            ["Meldador.Farm|3. 격자"] = "08-07 편의 · 그리드 정렬",
            ["Meldador.Farm|10. 지형 일반"] = "06-1 지형 · 괭이",
            ["Meldador.Farm|11. 괭이 브러시"] = "06-1 지형 · 괭이",
            ["Meldador.Farm|11-2. 괭이 재료"] = "06-1 지형 · 괭이",
            ["Meldador.Farm|12. 목표 높이"] = "06-1 지형 · 괭이",
            ["Meldador.Farm|14. 높이 제한"] = "06-2 지형 · 높이 제한",
            ["Meldador.Farm|15. 지형 보호"] = "06-3 지형 · 지형 보호",
            ["Meldador.Farm|17. 범위 채광"] = "07-1 채광 · 범위 채광",
        };

        public static ConfigFile File
        {
            get
            {
                // If accessed before UseFile, a default file is created here and UseFile then
                // keeps it instead of the loader's file.
                if (_file == null) Setup(new ConfigFile(Path.Combine(Paths.ConfigPath, "MiteRia.Meldador.cfg"), false));
                return _file;
            }
        }

        /// <summary>
        /// When false, SaveNow hands the save to the sync's SaveLater instead of writing.
        /// </summary>
        public static bool CanSave => _sync == null || !_sync.Overridden;

        public static bool WorldReady
        {
            get
            {
                // No sync, or an exception, counts as ready.
                try { return _sync == null || _sync.WorldReady; }
                catch { return true; }
            }
        }

        public static ServerSync Sync
        {
            get
            {
                // Created on first access; falls back to a new log source if UseFile has not
                // supplied one.
                if (_sync == null) _sync = new ServerSync(File, GUID, NAME, VERSION, _log ?? BepInEx.Logging.Logger.CreateLogSource(NAME));
                return _sync;
            }
        }

        public static void Log(string msg)
        {
            try { if (_log != null) _log.LogInfo(msg); else Debug.Log(msg); }
            catch { }
        }

        // The loader hands over its already-bound, opened config file; it is
        // used unless a file was set up before.
        public static void UseFile(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            if (_file == null) Setup(cfg);
        }

        private static void Setup(ConfigFile cfg)
        {
            _file = cfg;
            // Saving on each set stays off until the first Tick has saved, so bindings made in
            // module Awake calls do not each write the file.
            _file.SaveOnConfigSet = false;
            // Any setting change opens the ignore window, covering the write it may cause.
            _file.SettingChanged += (a, b) => _ignoreUntil = Time.unscaledTime + 1.5f;
            try
            {
                // Watches only this one file; if setup fails, the mod just runs without live
                // reload.
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(cfg.ConfigFilePath), Path.GetFileName(cfg.ConfigFilePath));
                _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size;
                _watcher.Changed += (a, b) => _fileEvent = true;
                _watcher.Created += (a, b) => _fileEvent = true;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Meldador] 설정 파일 감시를 켜지 못했습니다(재시작하면 적용): " + e.Message);
            }
        }

        private static void WatchTick()
        {
            if (_fileEvent)
            {
                _fileEvent = false;
                // Events inside the ignore window are dropped; otherwise the reload is pushed 0.5
                // s ahead, so bursts collapse into one. Events at 10.0 and 10.3 give a reload at
                // 10.8.
                if (Time.unscaledTime >= _ignoreUntil) _reloadAt = Time.unscaledTime + 0.5f;
            }

            if (_reloadAt <= 0f || Time.unscaledTime < _reloadAt) return;
            _reloadAt = 0f;
            bool saveOnConfigSet = _file.SaveOnConfigSet;
            // Saving is held off during Reload so loading values does not write them back; the old
            // setting is restored in finally.
            _file.SaveOnConfigSet = false;
            try
            {
                _file.Reload();
                if (_log != null) _log.LogInfo("설정 파일을 다시 읽었습니다.");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Meldador] 설정 다시 읽기 실패: " + e.Message);
            }
            finally
            {
                _file.SaveOnConfigSet = saveOnConfigSet;
                // Reopens the ignore window after the reload, whether it failed or not.
                _ignoreUntil = Time.unscaledTime + 1.5f;
            }
        }

        public static void SaveNow()
        {
            if (_file == null) return;
            // CanSave is only false when _sync exists, so _sync is non-null here.
            if (!CanSave) { _sync.SaveLater(); return; }
            try
            {
                _file.Save();
                _ignoreUntil = Time.unscaledTime + 1.5f;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Meldador] 설정 파일 저장 실패: " + e.Message);
            }
        }

        public static void Shutdown()
        {
            if (_sync != null) _sync.Shutdown();
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                // Nulled so a second Shutdown call skips the watcher.
                _watcher = null;
            }
        }

        // Module prefix with the canonical sidebar number zero-padded back in
        // ("1-1" becomes "01-1").
        private static string Pad(string s)
            => s.Length > 2 && char.IsDigit(s[0]) && s[1] == '-' ? "0" + s : s;

        /// <summary>
        /// Tries the explicit table, then a section already carrying a number and " · " (padded by
        /// Pad, so "1-1 a · b" becomes "01-1 a · b"), then the module label plus " · " plus the
        /// section.
        /// </summary>
        public static string P(string mod, string section)
        {
            if (Sections.TryGetValue(mod + "|" + section, out var full)) return full;
            if (section.Length > 2 && char.IsDigit(section[0]) && section.Contains(" · ")) return Pad(section);
            return (Prefix.TryGetValue(mod, out var p) ? p : mod) + " · " + section;
        }

        // Entries in the file that no loaded module binds. They are dropped
        // only once every module has reported in, so a missing module's
        // sections survive.
        private static bool RemoveOrphans()
        {
            try
            {
                var prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                // Reads the config file's orphaned entries by reflection; a missing property,
                // other type or empty set returns false.
                if (!(prop?.GetValue(_file, null) is Dictionary<ConfigDefinition, string> orphaned) || orphaned.Count == 0) return false;
                // Orphans are kept while any module has not reported.
                if (ModulesMissing) return false;
                var dropped = new List<ConfigDefinition>(orphaned.Keys);
                // Removes them from the config file's own dictionary, so the next Save leaves them
                // out; the keys are copied first so the loop does not modify what it iterates.
                foreach (var d in dropped) orphaned.Remove(d);
                return dropped.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        // Module plugins report in from their Awake; all seven must be present.
        private static readonly HashSet<string> _loaded = new HashSet<string>();

        /// <summary>
        /// A set, so repeated reports from one module count once.
        /// </summary>
        public static void Loaded(string guid) => _loaded.Add(guid);

        // True while any module listed in Root.ModuleGuids has not reported in.
        private static bool ModulesMissing
        {
            get
            {
                foreach (var guid in Root.ModuleGuids) if (!_loaded.Contains(guid)) return true;
                return false;
            }
        }

        // Called from every split's Update. Guarded by frame so the shared file
        // is processed once per frame no matter how many splits are present.
        private static int _lastTickFrame = -1;

        public static void Tick()
        {
            // Runs only once per frame, whichever plugin's Update calls first.
            if (_file != null && Time.frameCount != _lastTickFrame)
            {
                _lastTickFrame = Time.frameCount;
                if (!_savedOnce)
                {
                    _savedOnce = true;
                    // Runs only on the first Tick, so a module that reports after that still
                    // counts as missing for orphan removal.
                    RemoveOrphans();
                    SaveNow();
                    // Enabled only after the first save, so later setting changes write the file
                    // directly.
                    _file.SaveOnConfigSet = true;
                }
                WatchTick();
            }
        }
    }
}
