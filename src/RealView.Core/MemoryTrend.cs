namespace RealView.Core;

/// <summary>
/// Keeps a rolling window of memory samples so slow growth -- creeping up
/// over time, never crossing a threshold -- is still observable.
/// </summary>
public sealed class MemoryTrend
{
    private readonly float _windowSeconds;
    private readonly Queue<(float At, float Mb)> _samples = new();

    public MemoryTrend(float windowSeconds = 1800f)
    {
        _windowSeconds = Math.Max(60f, windowSeconds);
    }

    /// <summary>
    /// -1 means no sample has been added yet.
    /// </summary>
    public float StartMb { get; private set; } = -1f;
    public float LatestMb { get; private set; }
    public float PeakMb { get; private set; }

    public void Add(float now, float mb)
    {
        if (StartMb < 0f)
        {
            StartMb = mb;
        }
        LatestMb = mb;
        if (mb > PeakMb)
        {
            PeakMb = mb;
        }

        _samples.Enqueue((now, mb));
        // At least two samples are always kept, even if both are older than the window, so a rate
        // can still be computed after a long gap.
        while (_samples.Count > 2 && now - _samples.Peek().At > _windowSeconds)
        {
            _samples.Dequeue();
        }
    }

    /// Growth across the retained window, in MB per hour.
    public float MbPerHour()
    {
        if (_samples.Count < 2)
        {
            return 0f;
        }
        var first = _samples.Peek();
        float span = 0f;
        var last = first;
        // The loop only finds the newest sample. The span runs from oldest to newest.
        foreach (var sample in _samples)
        {
            span = sample.At - first.At;
            last = sample;
        }
        if (span < 600f)
        {
            // Less than ten minutes of history is noise, not a trend.
            return 0f;
        }
        // For example, 1000 MB rising to 1100 MB across 1800 s gives 200 MB per hour.
        return (last.Mb - first.Mb) / (span / 3600f);
    }

    public void Reset()
    {
        _samples.Clear();
        StartMb = -1f;
        PeakMb = 0f;
        LatestMb = 0f;
    }
}
