namespace RealView.Core;

/// <summary>The most recent hitches and their causes, in a ring of fixed size.</summary>
public sealed class StutterLog
{
    private readonly StutterCause[] _causes;
    private readonly float[] _times;
    private int _next;
    private int _count;

    public StutterLog(int capacity)
    {
        capacity = Math.Max(1, capacity);
        _causes = new StutterCause[capacity];
        _times = new float[capacity];
    }

    /// <summary>Records a hitch; the oldest one goes when the ring is full.</summary>
    public void Add(StutterCause cause, float time)
    {
        _causes[_next] = cause;
        _times[_next] = time;
        _next = (_next + 1) % _causes.Length;
        if (_count < _causes.Length) _count++;
    }

    /// <summary>Hitches over the last <paramref name="window"/> seconds, as a rate per minute.</summary>
    public float PerMinute(float now, float window)
    {
        if (window <= 0f) return 0f;
        int n = 0;
        for (int i = 0; i < _count; i++)
            if (InWindow(i, now, window)) n++;
        return n * 60f / window;
    }

    /// <summary>Hitches per cause over the last <paramref name="window"/> seconds.</summary>
    public Dictionary<StutterCause, int> Count(float now, float window)
    {
        var counts = new Dictionary<StutterCause, int>();
        for (int i = 0; i < _count; i++)
        {
            if (!InWindow(i, now, window)) continue;
            counts[_causes[i]] = counts.TryGetValue(_causes[i], out int c) ? c + 1 : 1;
        }
        return counts;
    }

    public void Clear()
    {
        _next = 0;
        _count = 0;
    }

    private bool InWindow(int i, float now, float window) => _times[i] <= now && now - _times[i] < window;
}
