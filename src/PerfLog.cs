/*
 * Times script and physics work with one Stopwatch. OnFrameStart and OnFixedStart record a tick
 * count, and the matching end call turns the ticks since then into milliseconds, adding them to
 * running sums and maximums. Each start is consumed by its end, and an end with no pending start,
 * or while Enabled is off, adds nothing. Once per second of unscaled time the frame end logs
 * averages and maximums and resets the sums.
 */
using System.Diagnostics;
using BepInEx.Configuration;
using UnityEngine;

namespace Meldador
{
    /// <summary>
    /// Performance probes. FrameStart/FrameEnd bracket the scripts of one frame and
    /// FixedStart/FixedEnd one physics step; while Enabled is on, the measured times are
    /// summed and logged once a second.
    /// </summary>
    internal static class PerfLog
    {
        public static ConfigEntry<bool> Enabled;

        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// -1 means no start is pending.
        /// </summary>
        private static long _frameStart = -1, _fixedStart = -1;
        private static int _frames, _steps;
        private static double _frameMs, _frameMax, _fixedMs, _fixedMax;
        /// <summary>
        /// Starts at 0, so the first measured frame logs at once.
        /// </summary>
        private static float _nextLog;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind(Shared.P("Meldador", "성능 측정"), "기록", false,
                "true면 프레임마다 스크립트 시간과 물리 스텝 시간을 재서 1초마다 로그에 남깁니다(진단용).");
        }

        public static void Init(GameObject host)
        {
            host.AddComponent<FrameStart>();
            host.AddComponent<FrameEnd>();
            host.AddComponent<FixedStart>();
            host.AddComponent<FixedEnd>();
        }

        private static bool On => Enabled != null && Enabled.Value;

        public static void OnFrameStart() => _frameStart = _clock.ElapsedTicks;

        public static void OnFixedStart() => _fixedStart = _clock.ElapsedTicks;

        public static void OnFixedEnd()
        {
            if (_fixedStart < 0 || !On) return;
            double ms = Ms(_fixedStart);
            _fixedStart = -1;
            _steps++;
            _fixedMs += ms;
            if (ms > _fixedMax) _fixedMax = ms;
        }

        public static void OnFrameEnd()
        {
            if (_frameStart < 0 || !On) return;
            double ms = Ms(_frameStart);
            _frameStart = -1;
            _frames++;
            _frameMs += ms;
            if (ms > _frameMax) _frameMax = ms;
            if (Time.unscaledTime < _nextLog) return;
            _nextLog = Time.unscaledTime + 1f;
            // A second may hold no physics steps, so their average falls back to 0 rather than
            // dividing by zero.
            Shared.Log("성능: 프레임 " + _frames + "개 평균 " + (_frameMs / _frames).ToString("0.00") + " ms, 최대 " + _frameMax.ToString("0.00")
                + " ms / 물리 스텝 " + _steps + "개 평균 " + (_steps > 0 ? _fixedMs / _steps : 0).ToString("0.00") + " ms, 최대 " + _fixedMax.ToString("0.00") + " ms");
            _frames = _steps = 0;
            _frameMs = _frameMax = _fixedMs = _fixedMax = 0;
        }

        /// <summary>
        /// Ticks to milliseconds: with a Frequency of 10,000,000 per second, 25,000 ticks give 2.5
        /// ms.
        /// </summary>
        private static double Ms(long since) => (_clock.ElapsedTicks - since) * 1000.0 / Stopwatch.Frequency;
    }
}
