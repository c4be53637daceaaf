namespace RealView.Core;

/// <summary>
/// Decides when garbage collection should run. Pure: feed it the GC heap size
/// and a clock reading, it returns what to do. No Unity, no GC calls.
/// </summary>
public sealed class GcPlanner
{
    // Growth since the last baseline above which leftover garbage is worth
    // clearing during a loading pause.
    private const long LoadingMinGrowth = 16 * 1024 * 1024;

    private readonly long _threshold;
    private readonly long _ceiling;
    private readonly float _quietMinSeconds;

    private long _baseline = -1;
    private float _lastCollect = float.NegativeInfinity;

    public GcPlanner(long thresholdBytes, long ceilingBytes, float quietMinSeconds = 10f)
    {
        _threshold = Math.Max(1, thresholdBytes);
        _ceiling = Math.Max(1, ceilingBytes);
        _quietMinSeconds = quietMinSeconds;
    }

    /// GC heap bytes at the last decision, or -1 if none made yet.
    public long Baseline => _baseline;

    /// The effective threshold, capped at the ceiling.
    public long Threshold => Math.Min(_threshold, _ceiling);

    /// Growth of the GC heap since the last baseline, 0 if not yet established.
    public long Growth(long usedBytes) => _baseline < 0 ? 0 : Math.Max(0, usedBytes - _baseline);

    /// Decides what to do given the current GC heap size and inputs.
    public GcPlan Decide(long usedBytes, bool quiet, bool loading, float now)
    {
        // The first reading only sets a reference. No decision is made without one.
        if (_baseline < 0)
        {
            _baseline = usedBytes;
            return GcPlan.None;
        }

        var growth = usedBytes - _baseline;
        if (growth < 0)
        {
            // Heap shrank externally (another collection ran); reset baseline.
            _baseline = usedBytes;
            return GcPlan.None;
        }

        // A collect verdict does not move the baseline. Until NotifyCollected runs, the same
        // growth keeps returning CollectNow.
        if (growth >= _ceiling || growth >= _threshold)
        {
            return GcPlan.CollectNow;
        }
        if (loading && growth >= LoadingMinGrowth)
        {
            return GcPlan.CollectNow;
        }
        // Quiet collection starts at a quarter of the capped threshold, for example 64 MB of a 256
        // MB threshold, and no sooner than _quietMinSeconds after the last recorded collection.
        if (quiet && growth >= Threshold / 4 && now - _lastCollect >= _quietMinSeconds)
        {
            return GcPlan.CollectQuiet;
        }
        return GcPlan.None;
    }

    /// Records that a collection ran, setting the new baseline.
    public void NotifyCollected(long usedAfterBytes, float now)
    {
        _baseline = usedAfterBytes;
        _lastCollect = now;
    }
}
