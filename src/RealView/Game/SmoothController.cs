using System;
using System.Diagnostics;
using System.Runtime;
using MelonLoader;
using RealView.Core;
using RealView.Native;
using RealView.Settings;
using UnityEngine;
using Il2CppAppGC = Il2CppSystem.GC;
using UnityGC = UnityEngine.Scripting.GarbageCollector;

namespace RealView.Game
{
    /// <summary>
    /// Everything this mod does to change how smooth the game feels: process priority and
    /// timer resolution, the mods' and the game's garbage collection, and streaming budgets.
    /// </summary>
    internal sealed class SmoothController
    {
        /// <summary>
        /// Bytes per megabyte, used to convert heap sizes and the budgets below.
        /// </summary>
        const long MB = 1024 * 1024;

        // Captured once, so every level can return to them.
        uint _origPriority;
        ThreadPriority _origLoadPriority;
        int _origUploadSlice;
        int _origUploadBuffer;
        bool _origUploadPersistent;
        GCLatencyMode _origLatency;
        UnityGC.Mode _origGcMode = UnityGC.Mode.Enabled;
        ulong _origGcSlice;
        bool _gcCaptured;

        bool _captured;
        bool _cpuApplied;
        bool _timerApplied;
        bool _manualGc;
        bool _sliceApplied;
        bool _streamingApplied;
        bool _modGcApplied;
        bool _memoryPressure;
        float _cleanAt = -1f;
        /// <summary>True while a level is loading, flipped from the level-load callbacks below.</summary>
        public bool Loading { get; private set; } = true;
        /// <summary>When the last level finished loading.</summary>
        public float LevelLoadedAt { get; private set; } = -100f;
        /// <summary>What the game's garbage collector is currently doing, for the diagnostics reading.</summary>
        public string GcStatus { get; private set; } = "Game default";

        GcPlanner _planner;
        int _pollFrame;
        bool _cleanedThisLoad;

        /// <summary>Whether the engine's collector can run in the background.</summary>
        public bool Incremental { get; private set; }

        /// <summary>How long the most recent game GC took, for the diagnostics reading.</summary>
        public float LastGcMs { get; private set; }
        /// <summary>How many times this mod has collected by hand.</summary>
        public int ManualCollections { get; private set; }

        /// <summary>
        /// Whether the memory guard has asked for less memory use.
        /// While this is on, the CPU boost and the streaming buffers step back.
        /// </summary>
        public bool MemoryPressure => _memoryPressure;

        /// <summary>Record how the game started out. Idempotent, so multiple callers wanting the
        /// original settings restored always get the same original values back.</summary>
        public void Capture()
        {
            if (_captured) return;
            _origPriority = Win32.GetPriority();
            _origLoadPriority = Application.backgroundLoadingPriority;
            _origUploadSlice = QualitySettings.asyncUploadTimeSlice;
            _origUploadBuffer = QualitySettings.asyncUploadBufferSize;
            _origUploadPersistent = QualitySettings.asyncUploadPersistentBuffer;
            _origLatency = GCSettings.LatencyMode;

            try
            {
                _origGcMode = UnityGC.GCMode;
                Incremental = UnityGC.isIncremental;
                _origGcSlice = UnityGC.incrementalTimeSliceNanoseconds;
                // Set only when all three reads succeed. Without it, ApplyUnityGc never touches
                // the collector and reports "Unavailable".
                _gcCaptured = true;
            }
            catch (Exception ex)
            {
                // Reading these is safe, but if it is not, the GC feature must simply stay off.
                Log.Warn("Could not read the game's GC settings; Smart GC will stay off (" + ex.Message + ").");
            }

            // Marked captured even if the GC reads failed, so they are not retried and Smart GC
            // stays off for the session.
            _captured = true;
            Log.Msg(
                $"Engine defaults: loading priority {_origLoadPriority}, upload {_origUploadSlice} ms / {_origUploadBuffer} MB, " +
                $"max delta {Time.maximumDeltaTime:0.###} s, fixed step {Time.fixedDeltaTime * 1000f:0.##} ms, GC {_origGcMode} " +
                $"(incremental {Incremental}, slice {_origGcSlice / 1e6:0.##} ms), .NET latency {_origLatency}");
        }

        /// <summary>Bring everything in line with the current settings. Safe to call repeatedly.</summary>
        public void Apply()
        {
            // The originals must be read before anything changes, or a restore would bring back
            // this mod's own values.
            if (!_captured) Capture();

            var level = Prefs.Smoothing.Value;
            var on = level != SmoothLevel.Off;
            var max = level == SmoothLevel.Max;

            Log.Soft("CPU boost", () => { ApplyCpu(on && Prefs.CpuBoost.Value, max); });
            Log.Soft("Mod GC", () => { ApplyModGc(on && Prefs.ModGc.Value); });
            Log.Soft("Smart GC", () => { ApplyUnityGc(on && Prefs.SmartGc.Value, max); });
            Log.Soft("Smooth streaming", () => { ApplyStreaming(on && Prefs.SmoothStreaming.Value, max); });
        }

        /// <summary>From the health loop: being told to use less memory overrides everything else.</summary>
        public void SetMemoryPressure(bool on)
        {
            // An unchanged report returns early, so repeated readings from the health loop do not
            // reapply everything.
            if (_memoryPressure == on) return;
            _memoryPressure = on;
            // Apply reads the new flag: the CPU boost falls back to the original priority and the
            // streaming buffers are restored. Update also skips loading-screen cleanups while the
            // flag is on.
            Apply();
        }

        public void RestoreAll()
        {
            // Each block is independent of the others, so isolate their faults: a failure
            // applying one must not prevent the others from being put back.
            Log.Soft("Restore CPU", () => ApplyCpu(false, false));
            Log.Soft("Restore mod GC", () => ApplyModGc(false));
            Log.Soft("Restore GC", () => ApplyUnityGc(false, false));
            Log.Soft("Restore streaming", () => ApplyStreaming(false, false));
        }

        // --- level awareness -----------------------------------------------------

        /// <summary>
        /// A level has started loading: streaming gets the loading budget, and a cleanup is
        /// scheduled for the loading screen.
        /// </summary>
        public void OnLevelLoading()
        {
            // Loading also starts true, so everything before the first OnLevelLoaded counts as
            // loading.
            Loading = true;

            // A new load, so a new cleanup.
            _cleanedThisLoad = false;

            // Only when this mod has taken over streaming; otherwise the game's own loading
            // settings stay untouched.
            if (_streamingApplied)
                // Streaming gets the loading budget while the level loads.
                Log.Soft("Streaming", () => ApplyLoadingSpeed(true));

            // The cleanup waits a moment into the loading screen.
            if (Enabled(Prefs.CleanOnLoad))
                _cleanAt = Clock.Now + 1.5f;
        }

        public void OnLevelLoaded()
        {
            Loading = false;
            // Clearing the timer here means a level that loads within 1.5 s never gets the cleanup
            // pause during play.
            _cleanAt = -1f;
            LevelLoadedAt = Clock.Now;
            // Back to the gameplay budget now that the level is up.
            if (_streamingApplied)
                Log.Soft("Streaming", () => ApplyLoadingSpeed(false));
        }

        // --- per frame -----------------------------------------------------------

        public void Update(bool quietMoment)
        {
            // The deferred cleanup from the loading screen.
            if (_cleanAt > 0f && Clock.Now >= _cleanAt)
            {
                // The timer is cleared before the checks, so each scheduled cleanup fires at most
                // once, even when it is skipped.
                _cleanAt = -1f;
                if (Loading && !_cleanedThisLoad && !_memoryPressure)
                {
                    _cleanedThisLoad = true;
                    CleanMemory("loading screen");
                }
            }

            // Reading the heap size is cheap, but there is no reason to do it every frame.
            if (!_manualGc) return;
            // Polls every 15th frame, which is about six times a second at 90 fps.
            if (++_pollFrame < 15) return;
            _pollFrame = 0;

            try { PollManualGc(quietMoment); }
            catch (Exception ex)
            {
                // A planner fault must not strand the game waiting for its own collector.
                Log.Warn("Smart GC scheduling failed, handing the collector back to the game: " + ex.Message);
                // The mode restore may itself fail, so the flags are cleared regardless and
                // polling stops. A later Apply with Smart GC on sets manual mode up again.
                try { UnityGC.GCMode = _origGcMode; } catch { }
                _manualGc = false;
                _planner = null;
                GcStatus = "Game default (after an error)";
            }
        }

        public void CleanMemory(string reason)
        {
            Log.Soft("Clean memory", () =>
            {
                var t0 = Stopwatch.StartNew();
                var before = Il2CppAppGC.GetTotalMemory(false);
                Il2CppAppGC.Collect();

                // The mods' .NET heap too, compacting its large-object heap this once.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);

                var after = Il2CppAppGC.GetTotalMemory(false);
                // The planner is null unless the collector is in manual mode. When present, it
                // counts its growth budget from the heap left after this collection.
                _planner?.NotifyCollected(after, Clock.Now);
                // The time covers both the game's collection and the mods' collection.
                LastGcMs = (float)t0.Elapsed.TotalMilliseconds;
                Log.Msg($"Cleaned memory ({reason}): game heap {before / MB} MB -> {after / MB} MB in {LastGcMs:0} ms");
            });
        }

        /// <summary>Almost out of memory: give the .NET heap the mods use back, deliberately.</summary>
        public void TrimModHeap()
        {
            Log.Soft("Trim mod heap", () =>
            {
                var t0 = Stopwatch.StartNew();
                long before = GC.GetGCMemoryInfo().TotalCommittedBytes;

                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);

                long after = GC.GetGCMemoryInfo().TotalCommittedBytes;
                Log.Msg($"Memory almost gone: compacted the mods' .NET heap, {before / MB} MB -> {after / MB} MB committed in {t0.Elapsed.TotalMilliseconds:0} ms");
            });
        }

        public void ReleaseUnusedAssets(string reason)
        {
            Log.Soft("Release unused assets", () =>
            {
                // The unload completes over later frames; this call does not wait for it.
                Resources.UnloadUnusedAssets();
                Log.Msg("Asked Unity to release unused assets (" + reason + ").");
            });
        }

        // --- the setting features -------------------------------------------

        static bool Enabled(MelonPreferences_Entry<bool> feature) =>
            Prefs.Smoothing.Value != SmoothLevel.Off && feature.Value;

        void ApplyCpu(bool on, bool max)
        {
            if (on)
            {
                // A priority of 0 is treated as unread and replaced with the normal class.
                // Restoring does the same.
                var normal = _origPriority == 0 ? Win32.NormalPriority : _origPriority;
                // Under memory pressure: on, but at the priority the game started with. While
                // memory is almost gone, the game's own threads need every cycle they can get
                // for garbage collection to keep up.
                Win32.SetPriority(_memoryPressure ? normal :
                    max ? Win32.HighPriority : Win32.AboveNormalPriority);
                Win32.SetPowerThrottling(false);
                // Begin runs only while no period is held, and End runs only after a successful
                // Begin. Reapplying, for example when memory pressure flips, therefore never
                // stacks timer periods.
                if (!_timerApplied) _timerApplied = Win32.BeginTimerPeriod();
                _cpuApplied = true;
            }
            else if (_cpuApplied)
            {
                Win32.SetPriority(_origPriority == 0 ? Win32.NormalPriority : _origPriority);
                Win32.SetPowerThrottling(true);
                if (_timerApplied) Win32.EndTimerPeriod();
                _timerApplied = false;
                _cpuApplied = false;
            }
        }

        void ApplyModGc(bool on)
        {
            // Only the .NET runtime the mods run on: nothing the game itself runs changes.
            if (on)
            {
                GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
                _modGcApplied = true;
            }
            else if (_modGcApplied)
            {
                GCSettings.LatencyMode = _origLatency;
                _modGcApplied = false;
            }
        }

        void ApplyUnityGc(bool on, bool max)
        {
            if (!on || !_gcCaptured)
            {
                // Put the game back to doing its own garbage collection.
                if (_manualGc) UnityGC.GCMode = _origGcMode;
                if (_sliceApplied) UnityGC.incrementalTimeSliceNanoseconds = _origGcSlice;
                _manualGc = _sliceApplied = false;
                _planner = null;
                GcStatus = _gcCaptured ? "Game default" : "Unavailable";
                return;
            }

            if (Incremental)
            {
                // Collection already runs in the background, so the remaining knob is how much
                // of the frame the collector may take at once: Max caps it at 2 ms.
                if (max && _origGcSlice > 2_000_000UL)
                {
                    UnityGC.incrementalTimeSliceNanoseconds = 2_000_000UL;
                    _sliceApplied = true;
                }
                else if (_sliceApplied)
                {
                    UnityGC.incrementalTimeSliceNanoseconds = _origGcSlice;
                    _sliceApplied = false;
                }
                GcStatus = $"Incremental {UnityGC.incrementalTimeSliceNanoseconds / 1e6:0.#} ms slices, cleaned on loading screens";
                return;
            }

            // Not incremental: the engine's own collector is held off and the planner collects
            // at good moments, with a growth budget and a ceiling that scales with the machine.
            var ram = Math.Max(4096, SystemInfo.systemMemorySize);
            var budget = (max ? 768L : 384) * MB;
            // The ceiling is an eighth of system memory, capped at 1536 MB. Because of the 4096 MB
            // floor above, it is never under 512 MB. For example, 16384 MB gives 2048, which is
            // capped to 1536, and 8192 MB gives 1024.
            var ceiling = Math.Min(1536L, ram / 8L) * MB;
            // The ceiling is raised to at least the budget, so Max on a 4096 MB machine gets 768
            // MB rather than 512. Every Apply replaces the planner, so its history starts over.
            _planner = new GcPlanner(budget, Math.Max(ceiling, budget), 20f);

            // Manual mode is set once, and the flag is what lets the off path restore the original
            // mode.
            if (!_manualGc)
            {
                UnityGC.GCMode = UnityGC.Mode.Manual;
                _manualGc = true;
            }

            GcStatus = $"Scheduled ({budget / MB} MB budget)";
        }

        void PollManualGc(bool quiet)
        {
            var total = Il2CppAppGC.GetTotalMemory(false);
            var action = _planner.Decide(total, quiet, Loading, Clock.Now);
            if (action == GcPlan.None) return;

            var t0 = Stopwatch.StartNew();
            // Every action other than None gets the same full collection here.
            Il2CppAppGC.Collect();
            LastGcMs = (float)t0.Elapsed.TotalMilliseconds;
            _planner.NotifyCollected(Il2CppAppGC.GetTotalMemory(false), Clock.Now);
            ManualCollections++;
        }

        void ApplyStreaming(bool on, bool max)
        {
            // Memory pressure overrides this too: bigger upload buffers mean more memory.
            if (on && !_memoryPressure)
            {
                // A bigger upload buffer (128 MB Smooth, 256 MB Max), so uploads during play
                // do not stall.
                QualitySettings.asyncUploadBufferSize = Math.Max(_origUploadBuffer, max ? 256 : 128);
                QualitySettings.asyncUploadPersistentBuffer = true;
                _streamingApplied = true;

                // Uses the budget for the current phase, so turning the feature on mid-load gets
                // the loading budget.
                ApplyLoadingSpeed(Loading);
            }
            else if (_streamingApplied)
            {
                Application.backgroundLoadingPriority = _origLoadPriority;
                QualitySettings.asyncUploadTimeSlice = _origUploadSlice;
                QualitySettings.asyncUploadBufferSize = _origUploadBuffer;
                QualitySettings.asyncUploadPersistentBuffer = _origUploadPersistent;
                _streamingApplied = false;
            }
        }

        /// <summary>
        /// The loading speed half of the same feature: while a level loads, background loading
        /// and uploads get more time; once it is up they step back so gameplay frames keep
        /// theirs, Max furthest of all.
        /// </summary>
        void ApplyLoadingSpeed(bool loading)
        {
            // Read from the preferences rather than passed in, because OnLevelLoading and
            // OnLevelLoaded pass only the phase.
            var max = Prefs.Smoothing.Value == SmoothLevel.Max;
            if (loading)
            {
                // While loading, background loading gets the highest priority.
                Application.backgroundLoadingPriority = ThreadPriority.High;
                // Raised to at least 8 ms, and never below the game's own slice.
                QualitySettings.asyncUploadTimeSlice = Math.Max(_origUploadSlice, 8);
            }
            else
            {
                // Lower compares the enum's numeric values, where Low is below BelowNormal. A game
                // default of Normal becomes BelowNormal, and a default of Low stays Low. Max
                // always uses Low.
                Application.backgroundLoadingPriority = max ? ThreadPriority.Low : Lower(_origLoadPriority, ThreadPriority.BelowNormal);
                // A slice of 0 or less counts as unset and becomes 2 ms, and Max then caps it at 1
                // ms. An original of 4 ms stays 4 on Smooth and drops to 1 on Max.
                var slice = _origUploadSlice > 0 ? _origUploadSlice : 2;
                QualitySettings.asyncUploadTimeSlice = max ? Math.Min(slice, 1) : slice;
            }
        }

        static ThreadPriority Lower(ThreadPriority a, ThreadPriority b) => a < b ? a : b;
    }
}
