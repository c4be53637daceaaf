/*
 * Attributes measured ticks, call counts and allocated bytes to registered mod/call-site pairs and
 * rolls them up per mod. Register assigns each pair a site index and each distinct mod a mod index
 * under the lock, growing the arrays by doubling. Add takes no lock and bumps the site's per-frame
 * counters with Interlocked operations. EndFrame drains those counters into running totals, the
 * per-mod recent average and the decaying peak, then increments Frames. RankMods and RankSites
 * divide the totals by Frames, and Reset zeroes every figure while keeping all ids valid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace RealView.Core;

/// <summary>
/// Registered mod/call-site lag ledger. Registration assigns a stable index;
/// every accumulator is preallocated and addressed by index.
/// </summary>
public sealed class LagLedger
{
    /// <summary>
    /// Divisor that turns raw ticks into milliseconds in EndFrame and in both ranking methods.
    /// </summary>
    private readonly double _ticksPerMs;
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by the combined mod-and-site string built in Register; maps to the site index that Add
    /// expects.
    /// </summary>
    private readonly Dictionary<string, int> _ids = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _modIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Starting capacities; Register doubles each array when it fills, for example 64 to 128 sites.
    /// </summary>
    private Site[] _sites = new Site[64];
    private int _siteCount;
    private Mod[] _mods = new Mod[16];
    private int _modCount;

    /// <param name="ticksPerMs">Stopwatch ticks per millisecond of this clock.</param>
    public LagLedger(double ticksPerMs) => _ticksPerMs = ticksPerMs;

    /// <summary>Frames drained so far.</summary>
    public long Frames { get; private set; }

    /// <summary>Total lag of all registered sections in the last drained frame.</summary>
    public double LastFrameMs { get; private set; }

    /// <summary>Registers a mod and call site once; returns a stable id.</summary>
    public int Register(string mod, string site)
    {
        // The separator character keeps pairs such as ("a", "bc") and ("ab", "c") from producing
        // the same key.
        var key = $"{mod}\u0001{site}";
        lock (_lock)
        {
            // A repeated registration returns the existing id, so duplicate calls never create a
            // second site.
            if (_ids.TryGetValue(key, out var id)) return id;
            // Only the first site of a mod creates its Mod rollup; later sites reuse that index.
            if (!_modIds.TryGetValue(mod, out var modIndex))
            {
                if (_modCount == _mods.Length) Array.Resize(ref _mods, _modCount * 2);
                modIndex = _modCount++;
                _mods[modIndex] = new Mod { Name = mod };
                _modIds[mod] = modIndex;
            }
            if (_siteCount == _sites.Length) Array.Resize(ref _sites, _siteCount * 2);
            id = _siteCount++;
            _sites[id] = new Site { Mod = mod, Name = site, ModIndex = modIndex };
            _ids[key] = id;
            return id;
        }
    }

    /// <summary>Records lag and allocation attributed to one registered section.</summary>
    public void Add(int id, long exclusiveTicks, long allocBytes)
    {
        var sites = _sites;
        // The unsigned cast rejects negative ids along with unregistered ones: -1 becomes
        // 4294967295, which is never below the count, so nothing is recorded.
        if ((uint)id >= (uint)_siteCount) return;
        var site = sites[id];
        // Site is a class, so the local refers to the shared accumulator, and Interlocked keeps
        // concurrent Add calls on one site from losing updates.
        Interlocked.Add(ref site.FrameTicks, exclusiveTicks);
        Interlocked.Increment(ref site.FrameCalls);
        // Zero or negative byte counts are not added.
        if (allocBytes > 0) Interlocked.Add(ref site.FrameAlloc, allocBytes);
    }

    /// <summary>
    /// Folds the frame into per-section and per-mod totals and the moving averages
    /// (recent 0.95/0.05, decaying peak), keeping <see cref="LastFrameMs"/>.
    /// Called once per frame.
    /// </summary>
    public void EndFrame()
    {
        lock (_lock)
        {
            // FrameMs is summed across all of a mod's sites below, so it must start each frame at
            // zero.
            for (var m = 0; m < _modCount; m++) _mods[m].FrameMs = 0;
            var total = 0.0;
            for (var i = 0; i < _siteCount; i++)
            {
                var site = _sites[i];
                // Exchange reads and zeroes each counter in one step, so an Add landing after it
                // counts toward the next frame instead of being lost.
                var ticks = Interlocked.Exchange(ref site.FrameTicks, 0);
                var calls = Interlocked.Exchange(ref site.FrameCalls, 0);
                var bytes = Interlocked.Exchange(ref site.FrameAlloc, 0);
                site.TotalTicks += ticks;
                site.TotalCalls += calls;
                site.TotalAlloc += bytes;
                var mod = _mods[site.ModIndex];
                mod.TotalTicks += ticks;
                mod.TotalCalls += calls;
                mod.TotalAlloc += bytes;
                var frameMs = ticks / _ticksPerMs;
                mod.FrameMs += frameMs;
                total += frameMs;
            }
            for (var m = 0; m < _modCount; m++)
            {
                var mod = _mods[m];
                // The first frame seeds the average directly; afterwards it blends, for example
                // 2.0 recent and 4.0 this frame give 2.0*0.95 + 4.0*0.05 = 2.1.
                mod.RecentMs = Frames == 0 ? mod.FrameMs : mod.RecentMs * 0.95 + mod.FrameMs * 0.05;
                // The peak shrinks 0.2% per frame unless exceeded, so a 10 ms peak followed by a
                // quieter frame becomes 9.98.
                mod.PeakMs = Math.Max(mod.FrameMs, mod.PeakMs * 0.998);
            }
            LastFrameMs = total;
            Frames++;
        }
    }

    /// <summary>Per-mod aggregates, worst average first.</summary>
    public List<ModLag> RankMods()
    {
        var rows = new List<ModLag>();
        lock (_lock)
        {
            // Prevents division by zero before the first EndFrame; the totals are still zero then,
            // so every row reads 0.
            var frames = Math.Max(1L, Frames);
            for (var m = 0; m < _modCount; m++)
            {
                var mod = _mods[m];
                rows.Add(new ModLag
                {
                    Mod = mod.Name,
                    AverageMs = mod.TotalTicks / _ticksPerMs / frames,
                    RecentMs = mod.RecentMs,
                    PeakMs = mod.PeakMs,
                    CallsPerFrame = mod.TotalCalls / (double)frames,
                    AllocKbPerFrame = mod.TotalAlloc / 1024.0 / frames,
                });
            }
        }
        // Sorting runs outside the lock on the private copy, in descending order of average.
        rows.Sort((a, b) => b.AverageMs.CompareTo(a.AverageMs));
        return rows;
    }

    /// <summary>Call-site rows of one mod (or all when null), worst average first.</summary>
    public List<SiteLag> RankSites(string mod)
    {
        var rows = new List<SiteLag>();
        lock (_lock)
        {
            var frames = Math.Max(1L, Frames);
            for (var i = 0; i < _siteCount; i++)
            {
                var site = _sites[i];
                // A null mod keeps every site; otherwise names must match exactly, with ordinal
                // comparison.
                if (mod != null && site.Mod != mod) continue;
                rows.Add(new SiteLag
                {
                    Mod = site.Mod,
                    Site = site.Name,
                    AverageMs = site.TotalTicks / _ticksPerMs / frames,
                    CallsPerFrame = site.TotalCalls / (double)frames,
                    AllocKbPerFrame = site.TotalAlloc / 1024.0 / frames,
                });
            }
        }
        rows.Sort((a, b) => b.AverageMs.CompareTo(a.AverageMs));
        return rows;
    }

    /// <summary>Clears totals but keeps registrations.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            for (var i = 0; i < _siteCount; i++)
            {
                var site = _sites[i];
                // Pending per-frame counts are cleared too, so lag recorded before Reset does not
                // reach the next EndFrame.
                site.FrameTicks = site.FrameCalls = site.FrameAlloc = 0;
                site.TotalTicks = site.TotalCalls = site.TotalAlloc = 0;
            }
            for (var m = 0; m < _modCount; m++)
            {
                var mod = _mods[m];
                mod.TotalTicks = mod.TotalCalls = mod.TotalAlloc = 0;
                mod.RecentMs = mod.PeakMs = mod.FrameMs = 0;
            }
            Frames = 0;
            LastFrameMs = 0;
        }
    }

    /// <summary>One registered call-site accumulator.</summary>
    private sealed class Site
    {
        public string Mod;
        public string Name;
        public int ModIndex;
        public long FrameTicks, FrameCalls, FrameAlloc;
        public long TotalTicks, TotalCalls, TotalAlloc;
    }

    /// <summary>One mod's rollup.</summary>
    private sealed class Mod
    {
        public string Name;
        public long TotalTicks, TotalCalls, TotalAlloc;
        public double RecentMs, PeakMs, FrameMs;
    }
}

/// <summary>Per-mod aggregate row.</summary>
public sealed class ModLag
{
    public string Mod;
    public double AverageMs;
    public double RecentMs;
    public double PeakMs;
    public double CallsPerFrame;
    public double AllocKbPerFrame;
}

/// <summary>One registered call-site row.</summary>
public sealed class SiteLag
{
    public string Mod;
    public string Site;
    public double AverageMs;
    public double CallsPerFrame;
    public double AllocKbPerFrame;
}
