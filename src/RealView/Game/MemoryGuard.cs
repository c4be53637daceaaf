using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using RealView.Core;
using RealView.Native;

namespace RealView.Game
{
    /// <summary>
    /// Memory Guard. Watches the machine's RAM while the game runs and reports
    /// pressure before it turns into a hitch, a stutter, or a crash, and names the
    /// programs that are actually making the pressure so they can be closed.
    /// </summary>
    internal sealed class MemoryGuard
    {
        /// <summary>One reading per this many seconds.</summary>
        const float SampleSeconds = 2f;
        /// <summary>The list of other programs is refreshed at most this often.</summary>
        const float TopAppsRefreshSeconds = 30f;
        /// <summary>How long to let other programs keep running before the alert names them.</summary>
        const float TopAppsWaitSeconds = 1.5f;
        /// <summary>
        /// Minimum gap between warnings of the same level. The gap doubles every time
        /// one fires and resets once things have been calm for a while, so a machine
        /// sitting near the edge gets nagged less and less.
        /// </summary>
        const float LowAlertGapSeconds = 180f;
        const float CriticalAlertGapSeconds = 60f;
        const float MaxLowAlertGapSeconds = 1800f;
        const float MaxCriticalAlertGapSeconds = 600f;
        const float CalmSeconds = 600f;
        /// <summary>
        /// Flush standby pages at Critical, but at most this often, so a machine that
        /// genuinely has no RAM left does not spend its last seconds purging in a loop.
        /// </summary>
        const float EmergencyCleanGapSeconds = 120f;
        /// <summary>BONELAB's own footprint is read this often.</summary>
        const float TrendSampleSeconds = 30f;
        /// <summary>A summary of BONELAB's own footprint is logged this often.</summary>
        const float TrendLogSeconds = 600f;

        readonly object _lock = new object();

        MemoryPolicy _policy = new MemoryPolicy();

        float _nextSample;
        float _nextTrend;
        /// <summary>
        /// -1000 makes every "at least N seconds since" check pass from the start.
        /// </summary>
        float _topAppsAt = -1000f;
        int _topBusy;
        volatile string _topApps = "";

        bool _pressure;
        /// <summary>
        /// Negative means nothing pending; Update tests the sign.
        /// </summary>
        float _alertDue = -1f;
        MemoryLevel _alertLevel;
        float _lastLowAlert = -1000f;
        float _lastCriticalAlert = -1000f;
        float _lastEmergencyClean = -1000f;
        /// <summary>For the escalation. Raised to whatever was missed while the warning was delayed.</summary>
        MemoryLevel _owed;
        float _lowGap = LowAlertGapSeconds;
        float _criticalGap = CriticalAlertGapSeconds;
        /// <summary>NaN while the level is not OK.</summary>
        float _okSince = float.NaN;

        /// <summary>BONELAB's own footprint, for the overlay and for the leak trend.</summary>
        public MemoryTrend Game { get; } = new MemoryTrend(1800f);
        float _nextTrendLog = TrendLogSeconds;

        /// <summary>(message, critical)</summary>
        public event Action<string, bool> Alert;
        public event Action<bool> PressureChanged;
        public event Action EmergencyClean;

        public MemoryLevel Level => _policy.Level;
        public bool HasSample => _policy.HasSample;
        public MemorySample Last => _policy.Last;
        public bool CommitBound => _policy.CommitBound;
        /// <summary>Last checked, e.g. "Discord.exe 1.2 GB, Steam.exe 0.8 GB". Refreshed on a schedule.</summary>
        public string TopApps => _topApps;

        public string Status => HasSample
            ? "Memory " + Level + ": " + Last.Short()
            : "Memory: not read yet";

        /// <summary>Second line for the debug overlay: BONELAB's own use.</summary>
        public string GameStatus
        {
            get
            {
                if (Game.StartMb < 0) return "BONELAB memory: not read yet";
                var rate = Game.MbPerHour();
                // Below ~50 MB/h is just the heap settling, not a trend worth naming.
                var trend = Math.Abs(rate) < 50
                    ? "steady" : FormattableString.Invariant($"{rate / 1024:+0.0;-0.0} GB/h");
                return FormattableString.Invariant($"BONELAB {Game.LatestMb / 1024:0.0} GB · {trend} · peak {Game.PeakMb / 1024:0.0} GB");
            }
        }

        /// <summary>In RAM right now (the working set); updated by the 30 s sampling.</summary>
        public long GameWorkingSetMb { get; private set; }

        /// <summary>Called from the render tick, a few times a second.</summary>
        public void Update(bool enabled)
        {
            var now = Clock.Now;
            if (now >= _nextTrend) SampleGame(now);
            if (!enabled)
            {
                // Disabling clears level and alert state, while the game's own footprint keeps
                // being sampled above.
                if (HasSample) Reset();
                return;
            }

            // Warnings are held back briefly so they can say which programs to close:
            // the list and the memory figure are read at slightly different moments.
            if (_alertDue > 0 && (_topFresh || now >= _alertDue))
                SendAlert(now);

            if (now < _nextSample) return;
            _nextSample = now + SampleSeconds;

            if (!Win32.TryGetMemory(out var sample)) return;

            var before = _policy.Level;
            if (_policy.Update(sample, now)) OnLevelChanged(before, _policy.Level, now);

            // While not OK, the list refreshes every 30 s so alerts name current programs.
            if (_policy.Level != MemoryLevel.Ok && now - _topAppsAt >= TopAppsRefreshSeconds)
                RefreshTopApps(now);

            // An owed level is looked at only when no alert is waiting to be sent.
            if (_owed != MemoryLevel.Ok && _alertDue < 0)
            {
                // Only the escalation passed by while waiting is reported; a recovery
                // while waiting simply means there is nothing left to say.
                if (_owed > _policy.Level) _owed = _policy.Level;
                if (_owed != MemoryLevel.Ok && AlertAllowed(_owed, now))
                {
                    var level = _owed;
                    _owed = MemoryLevel.Ok;
                    ScheduleAlert(level, now);
                }
            }

            // Calm this long resets the repeat gaps, so the next real change is noticed.
            if (_policy.Level != MemoryLevel.Ok)
            {
                _okSince = float.NaN;
                return;
            }
            // The first OK reading starts the calm timer. After 600 s of OK, the gaps go back to
            // 180 and 60 s.
            if (float.IsNaN(_okSince)) { _okSince = now; return; }
            if (now - _okSince >= CalmSeconds)
            {
                _lowGap = LowAlertGapSeconds;
                _criticalGap = CriticalAlertGapSeconds;
            }
        }

        public string Describe()
        {
            if (!HasSample) return "Memory not read yet";
            var apps = _topApps;
            return "Memory " + Level + ": " + Last.Describe() +
                   (apps.Length > 0 ? "; biggest other apps: " + apps : "");
        }

        void SampleGame(float now)
        {
            // Rescheduled first, so a failed read is retried in 30 s rather than on every tick.
            _nextTrend = now + TrendSampleSeconds;
            if (!Win32.TryGetProcessMemory(out var privateMb, out var workingSet)) return;
            Game.Add(now, privateMb);
            GameWorkingSetMb = workingSet;

            // A straight climb over a long session reads as a leak. 30 s is too much
            // noise in the log, but a summary every 10 min is only a few lines per hour.
            if (now >= _nextTrendLog)
            {
                _nextTrendLog = now + TrendLogSeconds;
                Log.Msg(FormattableString.Invariant($"{GameStatus} (started at {Game.StartMb / 1024:0.0} GB, {workingSet / 1024f:0.0} GB in RAM now)."));
            }
        }

        void OnLevelChanged(MemoryLevel before, MemoryLevel after, float now)
        {
            var sample = _policy.Last;
            if (after == MemoryLevel.Ok)
            {
                Log.Msg("Memory back to normal (" + sample.Describe() + ").");
                _alertDue = -1f;
                _owed = MemoryLevel.Ok;
                SetPressure(false);
                return;
            }

            // An improvement that is still not OK clears pressure and sends no alert.
            if (after < before)
            {
                Log.Msg("Memory improved to " + after + " (" + sample.Describe() + ").");
                SetPressure(false);
                return;
            }

            var byCommit = _policy.CommitBound;
            Log.Warn("Memory " + after + " (" + (byCommit ? "Windows' memory limit" : "free RAM") +
                     "): " + sample.Describe() + ".");
            // Pressure is raised only at Critical; Low warns without it.
            SetPressure(after == MemoryLevel.Critical);

            // Only when Windows itself is near its commit limit while free RAM is
            // not the problem.
            var windowsNearLimit = sample.CommitRatio >= _policy.CriticalCommit
                                   && sample.AvailablePhysicalMb >= _policy.LowAvailableMb;
            if (after == MemoryLevel.Critical && windowsNearLimit
                && now - _lastEmergencyClean >= EmergencyCleanGapSeconds)
            {
                // Flushes at most once every 120 s, however often Critical is re-entered.
                _lastEmergencyClean = now;
                EmergencyClean?.Invoke();
            }

            // The same level again is a scheduled repeat, and escalations ride the
            // same gap, so someone staring at a dropping FPS counter is not
            // interrupted every few seconds.
            if (!AlertAllowed(after, now))
            {
                // The missed level is remembered and retried on each sample once the gap opens.
                _owed = after;
                return;
            }
            _owed = MemoryLevel.Ok;
            ScheduleAlert(after, now);
        }

        bool AlertAllowed(MemoryLevel level, float now)
        {
            return level == MemoryLevel.Critical
                ? now - _lastCriticalAlert >= _criticalGap
                : now - _lastLowAlert >= _lowGap;
        }

        void ScheduleAlert(MemoryLevel level, float now)
        {
            _alertLevel = level;
            _alertDue = now + TopAppsWaitSeconds;
            // Cleared so the alert waits for the list this call asks for, not one read earlier.
            _topFresh = false;
            RefreshTopApps(now);
        }

        void SendAlert(float now)
        {
            _alertDue = -1f;
            var critical = _alertLevel == MemoryLevel.Critical;
            if (critical)
            {
                _lastCriticalAlert = now;
                // Each alert sent doubles the gap up to its cap. Critical runs 60, 120, 240, 480,
                // 600 s; Low runs 180, 360, 720, 1440, 1800 s.
                _criticalGap = Math.Min(MaxCriticalAlertGapSeconds, _criticalGap * 2);
            }
            else
            {
                _lastLowAlert = now;
                _lowGap = Math.Min(MaxLowAlertGapSeconds, _lowGap * 2);
            }

            var apps = _topApps;
            var reason = apps.Length > 0 ? "Close " + apps : "Close other big apps";
            var sample = _policy.Last.Short();
            string message;
            if (_policy.CommitBound)
                message = critical
                    ? "Memory almost gone (" + sample + "). " + reason + " now or BONELAB may crash."
                    : "Low memory (" + sample + "). " + reason + " or BONELAB may crash.";
            else
                message = critical
                    ? "RAM is full (" + sample + "). " + reason + ": the PC is swapping and will stutter."
                    : "RAM is nearly full (" + sample + "). " + reason + " to avoid stutter.";

            Log.Warn("Memory Guard: " + message);
            Alert?.Invoke(message, critical);
        }

        void SetPressure(bool on)
        {
            if (_pressure == on) return;
            _pressure = on;
            PressureChanged?.Invoke(on);
        }

        void Reset()
        {
            SetPressure(false);
            // A fresh policy means HasSample stays false until the next reading.
            _policy = new MemoryPolicy();
            _alertDue = -1f;
            _owed = MemoryLevel.Ok;
            _topApps = "";
            _okSince = float.NaN;
            _lowGap = LowAlertGapSeconds;
            _criticalGap = CriticalAlertGapSeconds;
        }

        volatile bool _topFresh;

        void RefreshTopApps(float now)
        {
            _topAppsAt = now;
            // Enumerating processes can be a multi-millisecond spike, so it runs in the
            // background and the answer is read next time.
            if (Interlocked.Exchange(ref _topBusy, 1) == 1) return;
            var self = Environment.ProcessId;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var sizes = new List<(string, long)>();
                    foreach (var p in Process.GetProcesses())
                    {
                        try
                        {
                            if (p.Id == self) continue;
                            sizes.Add((p.ProcessName, p.PrivateMemorySize64));
                        }
                        catch
                        {
                            // Process exited or is not accessible; nothing to report.
                        }
                        finally
                        {
                            // Each Process holds a handle, which is released whether or not
                            // reading it worked.
                            p.Dispose();
                        }
                    }

                    // Cheap ones are skipped: the answer names what is worth closing.
                    _topApps = AppMemory.Top(sizes, 3, 400L * (1 << 20));
                }
                catch (Exception e)
                {
                    Log.WarnOnce("memory-top-apps", "Memory Guard could not list other programs: " + e.Message);
                }
                finally
                {
                    // Set even when listing failed, so a pending alert goes out with the list it
                    // has instead of waiting the full delay.
                    _topFresh = true;
                    Interlocked.Exchange(ref _topBusy, 0);
                }
            });
        }
    }
}
