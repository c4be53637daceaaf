namespace RealView.Core;

/// <summary>
/// Timings of recent frames: what the machine is actually delivering.
/// </summary>
public sealed class FrameStats
{
    private readonly float[] _frames;
    /// <summary>
    /// Same size as the ring, so Collect can copy every frame with no allocation, and sorting here
    /// leaves the ring's order intact.
    /// </summary>
    private readonly float[] _scratch;
    private int _next;
    private int _count;

    public FrameStats(int capacity = 2048)
    {
        if (capacity < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
        _frames = new float[capacity];
        _scratch = new float[capacity];
    }

    public int Count => _count;

    /// The most recent frame's length, in seconds.
    public float Latest => _count == 0 ? 0f : _frames[(_next - 1 + _frames.Length) % _frames.Length];

    public void Add(float deltaSeconds)
    {
        // Zero, negative and non-finite lengths are dropped so they never reach averages,
        // percentiles or the miss rate.
        if (deltaSeconds <= 0f || float.IsNaN(deltaSeconds) || float.IsInfinity(deltaSeconds))
        {
            return;
        }
        _frames[_next] = deltaSeconds;
        _next = (_next + 1) % _frames.Length;
        if (_count < _frames.Length)
        {
            _count++;
        }
    }

    public void Clear()
    {
        // Old values stay in the array but are unreachable, because every read is bounded by
        // _count.
        _next = 0;
        _count = 0;
    }

    /// Mean frames per second over the recorded window.
    public float AverageFps(float windowSeconds)
    {
        var n = Collect(windowSeconds, copy: false, out var total);
        return n == 0 || total <= 0 ? 0 : n / total;
    }

    /// Mean frame length, in milliseconds, over the recorded window.
    public float AverageMs(float windowSeconds)
    {
        var n = Collect(windowSeconds, copy: false, out var total);
        return n == 0 ? 0 : total / n * 1000f;
    }

    /// The frame rate the worst `percent` of frames would deliver (1% low at 1).
    public float PercentileLowFps(float percent, float windowSeconds)
    {
        var n = Collect(windowSeconds, copy: true, out _);
        if (n == 0)
        {
            return 0;
        }
        Array.Sort(_scratch, 0, n);
        // Sorted ascending, so the slowest frames sit at the top. With n = 200 and percent 1, the
        // index is about 198.
        var index = (int)Math.Floor(n * (1f - percent / 100f));
        // The clamps cover percent at or below 0 and above 100.
        if (index >= n) { index = n - 1; }
        if (index < 0) { index = 0; }
        var slow = _scratch[index];
        return slow <= 0 ? 0 : 1f / slow;
    }

    /// Share of frames that overran their budget.
    ///
    /// A vsynced app often waits on the display, so its frame rate alone is a
    /// poor signal. The miss rate reads the pacing of the frames instead.
    public float MissRate(float targetInterval, float windowSeconds, float tolerance = 1.3f)
    {
        if (_count == 0 || targetInterval <= 0f)
        {
            return 0f;
        }
        // For example, a 60 Hz target of about 16.7 ms with tolerance 1.3 gives about 21.7 ms.
        var limit = targetInterval * tolerance;
        float total = 0f;
        int counted = 0;
        int missed = 0;
        // The frame that crosses windowSeconds is still counted, so the window can run one frame
        // long.
        for (int step = 0; step < _count && total < windowSeconds; step++)
        {
            // The added lengths keep the index non-negative, since C# % keeps the dividend's sign.
            var value = _frames[(_next - 1 - step + _frames.Length * 2) % _frames.Length];
            total += value;
            counted++;
            if (value > limit)
            {
                missed++;
            }
        }
        return counted == 0 ? 0 : (float)missed / counted;
    }

    /// Copies the newest frames into `_scratch` until the window is full,
    /// oldest last, returning how many were taken.
    private int Collect(float windowSeconds, bool copy, out float total)
    {
        total = 0;
        int n = 0;
        for (int step = 0; step < _count && total < windowSeconds; step++)
        {
            var value = _frames[(_next - 1 - step + _frames.Length * 2) % _frames.Length];
            total += value;
            if (copy)
            {
                _scratch[n] = value;
            }
            n++;
        }
        return n;
    }
}
