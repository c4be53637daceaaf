/*
 * Drives the mod inside a host session and checks three areas: the smoothing levels and toggles,
 * the memory guard, and the report on how the last session ended. Captured takes a snapshot of the
 * process-wide settings that smoothing touches, so a test can compare the state from before the
 * session with the state after Off or Quit. Each test steers the session with text commands
 * through Run, then reads the text that comes back or inspects engine fields and global Unity and
 * .NET settings directly. The class is in the host collection, so xUnit runs it one test at a time
 * alongside the other host tests that change the same globals.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime;
using Il2CppTMPro;
using RealView.Core;
using RealView.Game;
using RealView.Native;
using UnityEngine;
using Xunit;
using UnityGC = UnityEngine.Scripting.GarbageCollector;

namespace RealView.Tests;

/// <summary>The Smoothness page, Memory Guard and the last-session report, played in the host.</summary>
[Collection("host")]
public sealed class SmoothnessJobsTests
{
    /// <summary>
    /// Record equality compares all seven fields, so Assert.Equal on two snapshots fails when any
    /// single setting differs.
    /// </summary>
    private sealed record Captured(UnityGC.Mode Gc, GCLatencyMode Latency, uint Priority, UnityEngine.ThreadPriority Loading, int Slice, int Buffer, bool Persistent)
    {
        /// <summary>
        /// Each call reads every setting live; the snapshot taken before the session starts is the
        /// baseline that later comparisons use.
        /// </summary>
        public static Captured Now() => new(UnityGC.GCMode, GCSettings.LatencyMode, Win32.GetPriority(),
            Application.backgroundLoadingPriority, QualitySettings.asyncUploadTimeSlice,
            QualitySettings.asyncUploadBufferSize, QualitySettings.asyncUploadPersistentBuffer);
    }

    // Only a privileged process may raise its own priority; elsewhere the boost is refused and it stays.
    private static uint Boosted(uint priority, Captured game) => Environment.IsPrivilegedProcess ? priority : game.Priority;

    /// <summary>
    /// Walks through Smooth, Max and Off, then switches each toggle off in turn to show it undoes
    /// only its own part, and ends by quitting with several parts applied.
    /// </summary>
    [Fact]
    public void Smoothing_LevelsAndToggles_SetTheirParts_OffAndQuitPutBackWhatWasCaptured_LoadsGetBudgetAndCleanup()
    {
        // This is set before the baseline is captured, so the snapshot is taken with the
        // incremental collector off.
        UnityGC.isIncremental = false;
        var game = Captured.Now();
        // Starting the session applies the default level straight away, which is why the asserts
        // below see changed settings without any command.
        using var s = new HostSession();

        // Smooth (the default): everything on, the game's collector held off for the planner.
        Assert.Equal(UnityGC.Mode.Manual, UnityGC.GCMode);
        Assert.Equal(GCLatencyMode.SustainedLowLatency, GCSettings.LatencyMode);
        // Without privilege the expected value falls back to the captured priority, because the
        // raise is refused.
        Assert.Equal(Boosted(Win32.AboveNormalPriority, game), Win32.GetPriority());
        Assert.Equal(128, QualitySettings.asyncUploadBufferSize);
        Assert.True(LogShield.ShieldOn && LogShield.HandlerActive && ScriptGuard.Enabled);

        // The level's data grows the heap while it loads: the planner collects, the load gets the
        // loading budget, the loading screen gets its cleanup, and play gets the gameplay budget.
        var levelData = new byte[96 << 20];
        // After 0.3 s the load is still streaming, so the loading budget applies: High priority
        // and an 8 ms upload slice.
        s.Run("load Range", "wait 0.3");
        Assert.Equal(UnityEngine.ThreadPriority.High, Application.backgroundLoadingPriority);
        Assert.Equal(8, QualitySettings.asyncUploadTimeSlice);
        string load = s.Run("wait 2.5");
        // Keeps the 96 MB array (96 << 20 bytes) reachable until this point, so it still counts in
        // the heap while the load and its cleanup run.
        GC.KeepAlive(levelData);
        Assert.Contains("[Game] Streaming Range in: background loading High, uploads 8 ms a frame", load);
        Assert.Matches(@"Cleaned memory \(loading screen\): game heap \d+ MB -> \d+ MB", load);
        // At least one manual collection shows that the planner collected while Unity's own
        // collector was held in Manual mode.
        Assert.True(s.Engine.Smooth.ManualCollections >= 1);
        // Once the load has finished, background loading drops to BelowNormal, which is the
        // gameplay budget.
        Assert.Equal(UnityEngine.ThreadPriority.BelowNormal, Application.backgroundLoadingPriority);

        // Clean Memory Now: collects, logs the heap before and after, and releases what nothing uses.
        var unused = new Texture2D(64, 64);
        // Nothing references the new texture, so asking Unity to release unused assets destroys
        // it.
        string clean = s.Run("open RealView/Smoothness", "press Clean Memory Now");
        Assert.Matches(@"Cleaned memory \(request\): game heap \d+ MB -> \d+ MB in \d+ ms", clean);
        Assert.Contains("Asked Unity to release unused assets (request).", clean);
        // Unity's overloaded equality makes a destroyed object compare equal to null, which is how
        // the test sees that the texture was released.
        Assert.True(unused == null);

        // Max reports a 768 MB budget and sets Low loading priority, a 1 ms upload slice and a 256
        // MB buffer.
        s.Run("set Smoothing Max");
        Assert.Equal("Scheduled (768 MB budget)", s.Engine.Smooth.GcStatus);
        Assert.Equal(Boosted(Win32.HighPriority, game), Win32.GetPriority());
        Assert.Equal((UnityEngine.ThreadPriority.Low, 1, 256), (Application.backgroundLoadingPriority, QualitySettings.asyncUploadTimeSlice, QualitySettings.asyncUploadBufferSize));

        // Off puts back exactly what was captured, and the shield and guard stand down.
        s.Run("set Smoothing Off");
        // The check is field by field against the baseline, so Off must restore all seven captured
        // settings, not just stop its own features.
        Assert.Equal(game, Captured.Now());
        Assert.Equal("Game default", s.Engine.Smooth.GcStatus);
        Assert.False(LogShield.ShieldOn || LogShield.HandlerActive || ScriptGuard.Enabled);

        // Each toggle takes back its own part only.
        s.Run("set Smoothing Max");
        // Starting from Max, turning the boost off restores only the captured priority, and the
        // collector stays Manual.
        s.Run("set CPU Priority Boost off");
        Assert.Equal(game.Priority, Win32.GetPriority());
        Assert.Equal(UnityGC.Mode.Manual, UnityGC.GCMode);
        s.Run("set Smart Game GC off");
        Assert.Equal((game.Gc, "Game default"), (UnityGC.GCMode, s.Engine.Smooth.GcStatus));
        Assert.Equal(GCLatencyMode.SustainedLowLatency, GCSettings.LatencyMode);
        s.Run("set Low-Latency Mod GC off");
        Assert.Equal(game.Latency, GCSettings.LatencyMode);
        // The buffer is still 256 MB after the latency toggle, so the streaming settings remain
        // until Smooth Streaming goes off.
        Assert.Equal(256, QualitySettings.asyncUploadBufferSize);
        s.Run("set Smooth Streaming off");
        // With the last toggle that changes captured settings switched off, the snapshot matches
        // the baseline again.
        Assert.Equal(game, Captured.Now());
        s.Run("set Log Spam Shield off");
        Assert.False(LogShield.ShieldOn);
        // The shield can stand down alone, and the log handler stays active while the script guard
        // is still enabled.
        Assert.True(LogShield.HandlerActive && ScriptGuard.Enabled);
        s.Run("set Broken Script Guard off");
        Assert.False(LogShield.HandlerActive || ScriptGuard.Enabled);
        // The diagnostics line for broken scripts reflects the Switch Off Broken Scripts setting
        // that was just turned on.
        Assert.Contains("switched off (switching off on)", s.Run("set Switch Off Broken Scripts on", "press RealView/Tools/Write Diagnostics To Log"));
        s.Run("open RealView/Smoothness", "set Clean Memory On Load off", "load Hub");
        // The 2.5 s wait covers the span in which the earlier load logged its cleanup, so the
        // missing line shows the toggle took effect.
        Assert.DoesNotContain("Cleaned memory", s.Run("wait 2.5"));

        // Quitting with everything applied puts the game back as it was.
        s.Run("set CPU Priority Boost on", "set Smart Game GC on", "set Low-Latency Mod GC on", "set Smooth Streaming on", "set Log Spam Shield on");
        // This first proves that quitting has something to undo, which gives the Equal after Quit
        // its meaning.
        Assert.NotEqual(game, Captured.Now());
        s.Quit();
        Assert.Equal(game, Captured.Now());
        // Once the session has quit, the log handler is inactive, even though the shield was on at
        // the end of the session.
        Assert.False(LogShield.HandlerActive);
    }

    /// <summary>
    /// A child process commits 1 GB, the guard's reading is compared with /proc/meminfo, and then
    /// pressure is forced by zeroing the guard's limits.
    /// </summary>
    [Fact]
    public void MemoryGuard_ShowsThisMachinesMemory_UnderPressureNamesOtherProgramsAndRunsLighter_OffSamplesNothing()
    {
        // Another program holding 1 GB it has committed (mapped, never touched, so no RAM is used).
        using var other = Process.Start(new ProcessStartInfo("python3",
            "-c \"import mmap, sys; m = mmap.mmap(-1, 1 << 30, flags=mmap.MAP_PRIVATE); sys.stdin.read()\"")
        { RedirectStandardInput = true })!;
        // The child blocks reading its stdin, so the finally block kills it even when an assertion
        // fails.
        try
        {
            var game = Captured.Now();
            using var s = new HostSession();
            s.Run("open RealView/HUD", "set Position View", "open RealView/Tools", "wait 0.6");
            Assert.Matches(@"  Memory \w+: \d+\.\d GB free · \d+% used\n", s.Run("show"));
            s.Run("open RealView/Live Stats", "wait 0.6");
            Assert.Matches(@"  Memory \w+: \d+\.\d GB free · \d+% used\n", s.Run("show"));
            Assert.True(Win32.TryGetMemory(out var machine));
            // The first line of /proc/meminfo gives the total in kB as its second field; dividing
            // by 1024 gives MB, for example 16384000 kB becomes 16000 MB.
            long memTotalMb = long.Parse(File.ReadLines("/proc/meminfo").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;
            Assert.Equal(memTotalMb, machine.TotalPhysicalMb);
            Assert.Equal(machine.TotalPhysicalMb, s.Engine.Memory.Last.TotalPhysicalMb);

            // This machine has memory to spare, so the guard's limits are lowered until its real
            // reading counts as almost out of memory.
            var policy = (MemoryPolicy)typeof(MemoryGuard).GetField("_policy", BindingFlags.Instance | BindingFlags.NonPublic)!
                .GetValue(s.Engine.Memory)!;
            // All four commit thresholds are zeroed together, both the trigger and the clear level
            // for Low and for Critical.
            policy.LowCommit = policy.CriticalCommit = policy.LowClearCommit = policy.CriticalClearCommit = 0f;
            // The 2.5 s wait lets the guard take a fresh sample under the zeroed limits before the
            // page and the HUD are read.
            string pressure = s.Run("wait 2.5", "open RealView/Tools", "wait 0.6", "show", "hud");
            // The child's name is read from the system rather than assumed, and the notification
            // must list it with its 1.0 GB.
            string name = Process.GetProcessById(other.Id).ProcessName;
            Assert.Contains("WARNING: Memory Critical (Windows' memory limit): ", pressure);
            Assert.Contains("Memory almost gone: running lighter until it recovers", pressure);
            Assert.Matches(@"\[Notification Error\] RealView: memory critical: Memory almost gone \(.*\)\. Close .*" + System.Text.RegularExpressions.Regex.Escape(name) + @" 1\.0 GB.* now or BONELAB may crash\.", pressure);
            Assert.Matches(@"  Memory Critical: \d+\.\d GB free · \d+% used\n", pressure);
            Assert.Matches(@"  \| Memory almost gone · \d+\.\d GB free · \d+% used\n", pressure);
            Assert.True(s.Engine.Smooth.MemoryPressure);
            // Running lighter puts priority, background loading priority and upload buffer back to
            // the game's captured values.
            Assert.Equal((game.Priority, game.Loading, game.Buffer),
                (Win32.GetPriority(), Application.backgroundLoadingPriority, QualitySettings.asyncUploadBufferSize));

            // Turning the guard off drops its sample and clears the pressure flag, and smoothing
            // comes back in full.
            string off = s.Run("set Memory Guard off", "wait 2.5", "show");
            Assert.Contains("Full smoothing is back on.", off);
            Assert.Contains("  Memory Guard off\n", off);
            Assert.False(s.Engine.Memory.HasSample);
            Assert.False(s.Engine.Smooth.MemoryPressure);
        }
        finally
        {
            other.Kill();
        }
    }

    /// <summary>
    /// Runs a first session with no earlier log, then writes a still-running record and an
    /// out-of-memory log tail, which a second session on the same folder must explain.
    /// </summary>
    [Fact]
    public void LastSession_NoRecord_ThenARunningRecordAndAnOutOfMemoryTail_AreExplainedAtTheNextStart()
    {
        // Unity's log of the previous session, where this process's stand-in keeps it.
        string previousLog = Path.Combine(Application.persistentDataPath, "Player-prev.log");
        // The existing previous log is kept so that finally can restore it, or remove the test's
        // copy if there was none.
        string? kept = File.Exists(previousLog) ? File.ReadAllText(previousLog) : null;
        try
        {
            // Deleting the log means the first session finds no earlier session on record.
            File.Delete(previousLog);
            string folder;
            using (var first = new HostSession())
            {
                // The folder is kept so that the second session reads the files in the same game
                // folder.
                folder = first.Folder;
                Assert.Contains("  Last session: No earlier session on record\n", first.Run("open RealView/Tools", "wait 0.6", "show"));
            }

            // The next session died: its record still says running, and Unity's log ends in an
            // out-of-memory failure.
            File.WriteAllText(Path.Combine(folder, "UserData/RealView/session.txt"),
                "state=running\nstarted=2026-01-01 20:00:00\nseen=2026-01-01 21:30:00\nmemory=Low\n" +
                "memory_text=0.6 GB RAM free of 16 GB, Windows memory 91% used (22 of 24 GB)\ntop_apps=chrome 4.1 GB\n");
            // The failed allocation of 996147240 bytes is what the dialog reports as 950 MB, since
            // 996147240 / 1048576 is about 950.0.
            File.WriteAllText(previousLog, "Loading level\nCould not allocate memory: System out of memory!\n" +
                "Trying to allocate: 996147240B with 16 alignment. MemoryLabel: Texture\n");

            using var second = new HostSession(folder);
            string start = second.Output;
            Assert.Contains("WARNING: Last session crashed: Windows ran out of memory. Close chrome 4.1 GB before playing.", start);
            int popup = start.IndexOf("[Notification Warning] RealView: Last session crashed: Windows ran out of memory. Close chrome 4.1 GB before playing.", StringComparison.Ordinal);
            // The popup must appear in the output after the Hub starts streaming in.
            Assert.True(popup > start.IndexOf("[Game] Streaming Hub in", StringComparison.Ordinal));

            // Pressing Last session opens a dialog, and the "no" answers it so the run can
            // continue.
            string tools = second.Run("open RealView/Tools", "wait 0.6", "show", "press Last session", "no");
            Assert.Contains("  Last session: Last session crashed: Windows ran out of memory.\n", tools);
            Assert.Contains("[Dialog] Last session: Last session crashed: Windows ran out of memory.\nClose chrome 4.1 GB before playing.\n" +
                "Unity: a 950 MB allocation failed. Memory just before (Low): 0.6 GB RAM free of 16 GB, Windows memory 91% used (22 of 24 GB). " +
                "Biggest other apps: chrome 4.1 GB. Last seen running at 2026-01-01 21:30:00.", tools);
        }
        finally
        {
            if (kept != null) File.WriteAllText(previousLog, kept);
            else File.Delete(previousLog);
        }
    }
}
