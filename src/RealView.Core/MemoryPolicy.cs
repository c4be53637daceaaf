using System;

namespace RealView.Core;

/// <summary>
/// A point-in-time read of how close the machine is to running out of memory.
///
/// Two numbers matter, and they mean different things:
///
///  * Commit is the hard ceiling. Once committed memory reaches the commit
///    limit, the next large allocation fails.
///  * Available physical RAM is the other ceiling. Past it Windows pages the
///    game to disk and the game stalls.
/// </summary>
public readonly struct MemorySample
{
    public readonly long AvailablePhysicalMb;
    public readonly long TotalPhysicalMb;
    public readonly long CommitUsedMb;
    public readonly long CommitLimitMb;

    public MemorySample(long availablePhysicalMb, long totalPhysicalMb, long commitUsedMb, long commitLimitMb)
    {
        // Negative inputs are clamped to zero.
        AvailablePhysicalMb = Math.Max(0, availablePhysicalMb);
        TotalPhysicalMb = Math.Max(0, totalPhysicalMb);
        CommitUsedMb = Math.Max(0, commitUsedMb);
        CommitLimitMb = Math.Max(0, commitLimitMb);
    }

    /// <summary>
    /// A zero limit gives a ratio of 0. Example: 15360 of 16384 MB is 0.9375, which classifies as
    /// Low.
    /// </summary>
    public float CommitRatio => CommitLimitMb > 0 ? (float)CommitUsedMb / CommitLimitMb : 0f;

    public string Describe() =>
        FormattableString.Invariant($"{AvailablePhysicalMb / 1024f:0.0} GB RAM free of {TotalPhysicalMb / 1024f:0.#} GB, Windows memory {CommitRatio * 100f:0}% used ({CommitUsedMb / 1024f:0.#} of {CommitLimitMb / 1024f:0.#} GB)");

    /// <summary>Compact form for a HUD line.</summary>
    public string Short() => FormattableString.Invariant($"{AvailablePhysicalMb / 1024f:0.0} GB free · {CommitRatio * 100f:0}% used");
}

/// <summary>
/// Turns raw samples into a level with hysteresis, so a momentary spike cannot
/// make guidance flicker on and off.
///
/// Two controls keep the display calm. Escalation needs the reading to persist
/// for a short confirmation window, and de-escalation uses a lower threshold
/// plus its own longer window, so a level held at the boundary cannot toggle.
/// </summary>
public sealed class MemoryPolicy
{
    // ENTER thresholds.
    public float LowCommit = 0.90f;
    public float CriticalCommit = 0.95f;
    public long LowAvailableMb = 750;
    public long CriticalAvailableMb = 350;

    // CLEAR thresholds, lower than the enter values. This is what stops a level
    // held at the boundary from toggling the panel on and off every few seconds.
    public float LowClearCommit = 0.86f;
    public float CriticalClearCommit = 0.93f;
    /// <summary>
    /// For RAM, less free is worse, so its clear values sit above its enter values: Low is entered
    /// under 750 MB and cleared from 1200 MB.
    /// </summary>
    public long LowClearAvailableMb = 1200;
    public long CriticalClearAvailableMb = 500;

    /// <summary>How long readings must stay clear before the level steps back.</summary>
    public float ClearSeconds = 15f;
    /// <summary>How long a low read must persist before the level escalates.</summary>
    public float RamSeconds = 10f;

    public MemoryLevel Level { get; private set; } = MemoryLevel.Ok;
    public MemorySample Last { get; private set; }
    public bool HasSample { get; private set; }

    float _clearSince = float.NaN;
    float _ramLowSince = float.NaN;
    float _ramCriticalSince = float.NaN;

    /// <summary>
    /// True when the last sample's commit is at or above the low clear threshold.
    /// </summary>
    public bool CommitBound => HasSample && Last.CommitRatio >= LowClearCommit;

    /// <summary>Record a sample. Returns true when the level changed.</summary>
    public bool Update(MemorySample sample, float now)
    {
        Last = sample;
        HasSample = true;
        bool changed = false;

        // Commit is judged on every sample.
        MemoryLevel commit = ClassifyCommit(sample);
        // Commit escalates at once. This part only ever raises the level, never lowers it.
        if (commit > Level)
        {
            Level = commit;
            changed = true;
        }

        // Physical RAM jitters from sample to sample, so a low read has to last
        // RamSeconds before it raises the level.
        MemoryLevel ram = MemoryLevel.Ok;
        // Without a total RAM reading, RAM does not count and its timers are left as they are.
        if (sample.TotalPhysicalMb > 0)
        {
            long available = sample.AvailablePhysicalMb;
            // Between the enter and clear thresholds, a running timer keeps running and an
            // unstarted one stays unstarted. Example: 700 MB free from t=0 reaches Low at t=10,
            // even if it rises to 900 MB in between.
            _ramLowSince = Since(_ramLowSince, available < LowAvailableMb, available >= LowClearAvailableMb, now);
            _ramCriticalSince = Since(_ramCriticalSince, available < CriticalAvailableMb, available >= CriticalClearAvailableMb, now);
            if (Lasted(_ramCriticalSince, now)) ram = MemoryLevel.Critical;
            else if (Lasted(_ramLowSince, now)) ram = MemoryLevel.Low;
        }
        if (ram > Level)
        {
            Level = ram;
            changed = true;
        }

        // Any rise restarts the wait for clearing, and no step down happens in the same call.
        if (changed)
        {
            _clearSince = float.NaN;
            return true;
        }

        // De-escalation waits until the sample is past the CLEAR thresholds
        // for ClearSeconds.
        MemoryLevel cleared = ClearedLevel(sample);
        // There is nothing to step down to, so the wait restarts. One sample back at the current
        // level undoes the clear time gathered so far.
        if (cleared >= Level)
        {
            _clearSince = float.NaN;
            return false;
        }
        if (float.IsNaN(_clearSince)) _clearSince = now;
        if (now - _clearSince < ClearSeconds) return false;

        // The step can skip levels: Critical goes straight to Ok when the sample clears both.
        // Example: readings clear from t=100 step down at t=115.
        Level = cleared;
        _clearSince = float.NaN;
        return true;
    }

    // Tracks when a low read started; a read past the clear threshold resets it.
    static float Since(float since, bool under, bool cleared, float now)
    {
        if (cleared) return float.NaN;
        return under && float.IsNaN(since) ? now : since;
    }

    bool Lasted(float since, float now) =>
        !float.IsNaN(since) && now - since >= RamSeconds;

    /// <summary>
    /// Pure classification of one sample, with no hysteresis.
    /// </summary>
    public MemoryLevel Classify(MemorySample s)
    {
        MemoryLevel commit = ClassifyCommit(s);
        MemoryLevel ram = ClassifyRam(s);
        return commit > ram ? commit : ram;
    }

    MemoryLevel ClassifyCommit(MemorySample s)
    {
        if (s.CommitLimitMb <= 0) return MemoryLevel.Ok;
        float r = s.CommitRatio;
        return r >= CriticalCommit ? MemoryLevel.Critical : r >= LowCommit ? MemoryLevel.Low : MemoryLevel.Ok;
    }

    MemoryLevel ClassifyRam(MemorySample s)
    {
        if (s.TotalPhysicalMb <= 0) return MemoryLevel.Ok;
        if (s.AvailablePhysicalMb < CriticalAvailableMb) return MemoryLevel.Critical;
        return s.AvailablePhysicalMb < LowAvailableMb ? MemoryLevel.Low : MemoryLevel.Ok;
    }

    MemoryLevel ClearedLevel(MemorySample s)
    {
        float r = s.CommitRatio;
        // Without a RAM reading, only commit decides the cleared level.
        long available = s.TotalPhysicalMb > 0 ? s.AvailablePhysicalMb : long.MaxValue;
        if (r >= CriticalClearCommit || available < CriticalClearAvailableMb) return MemoryLevel.Critical;
        return r >= LowClearCommit || available < LowClearAvailableMb ? MemoryLevel.Low : MemoryLevel.Ok;
    }
}
