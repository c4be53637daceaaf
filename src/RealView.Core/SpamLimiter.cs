using System.Text;

namespace RealView.Core;

/// <summary>What happens to one log line.</summary>
public enum LimitVerdict { Allow, AllowWithSummary, Drop }

/// <summary>The verdict on a line, and how many lines of its key were hidden before it.</summary>
public readonly struct LimitResult
{
    public readonly LimitVerdict Verdict;
    public readonly int SuppressedSinceLast;

    public LimitResult(LimitVerdict verdict, int suppressedSinceLast)
    {
        Verdict = verdict;
        SuppressedSinceLast = suppressedSinceLast;
    }
}

/// <summary>One message key and how many lines it has sent.</summary>
public readonly struct SpamEntry
{
    public readonly string Key;
    public readonly long Total;

    public SpamEntry(string key, long total)
    {
        Key = key;
        Total = total;
    }
}

/// <summary>
/// Rate-limits repeated log lines: each message key gets <c>burst</c> lines per window, the
/// rest are dropped and counted, and the next line let through says how many were hidden.
/// Not thread-safe; the caller locks.
/// </summary>
public sealed class SpamLimiter
{
    private const int MaxKeyLength = 200;

    private readonly int _burst;
    private readonly float _window;
    private readonly int _maxKeys;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    private sealed class Entry
    {
        public float WindowStart;
        public float LastSeen;
        public int InWindow;
        public int Hidden;
        public long Total;
    }

    public SpamLimiter(int burst, float windowSeconds, int maxKeys)
    {
        _burst = Math.Max(1, burst);
        _window = Math.Max(0.001f, windowSeconds);
        _maxKeys = Math.Max(1, maxKeys);
    }

    public long TotalSeen { get; private set; }
    public long TotalSuppressed { get; private set; }

    public LimitResult Check(string key, float now)
    {
        TotalSeen++;
        if (!_entries.TryGetValue(key, out var e))
        {
            if (_entries.Count >= _maxKeys) EvictStalest();
            e = new Entry { WindowStart = now };
            _entries[key] = e;
        }
        e.Total++;
        e.LastSeen = now;
        if (now - e.WindowStart >= _window)
        {
            e.WindowStart = now;
            e.InWindow = 0;
        }

        if (e.InWindow >= _burst)
        {
            e.Hidden++;
            TotalSuppressed++;
            return new LimitResult(LimitVerdict.Drop, 0);
        }

        e.InWindow++;
        int hidden = e.Hidden;
        e.Hidden = 0;
        return hidden > 0
            ? new LimitResult(LimitVerdict.AllowWithSummary, hidden)
            : new LimitResult(LimitVerdict.Allow, 0);
    }

    /// <summary>The busiest keys, most lines first.</summary>
    public List<SpamEntry> Top(int n)
    {
        return _entries
            .OrderByDescending(kv => kv.Value.Total)
            .Take(Math.Max(0, n))
            .Select(kv => new SpamEntry(kv.Key, kv.Value.Total))
            .ToList();
    }

    /// <summary>
    /// The key of a message: its first line with every run of digits folded to '#', so lines
    /// that differ only in their numbers (ids, positions, counts) share one key.
    /// </summary>
    public static string KeyFor(string? message)
    {
        if (string.IsNullOrEmpty(message)) return "";
        int end = message.IndexOfAny(new[] { '\r', '\n' });
        if (end < 0) end = message.Length;

        var sb = new StringBuilder(Math.Min(end, MaxKeyLength));
        bool inNumber = false;
        for (int i = 0; i < end && sb.Length < MaxKeyLength; i++)
        {
            char c = message[i];
            if (char.IsAsciiDigit(c))
            {
                if (!inNumber) sb.Append('#');
                inNumber = true;
            }
            else
            {
                sb.Append(c);
                inNumber = false;
            }
        }
        return sb.ToString();
    }

    // The key not heard from for longest makes room for a new one.
    private void EvictStalest()
    {
        string? stalest = null;
        float oldest = float.PositiveInfinity;
        foreach (var kv in _entries)
        {
            if (kv.Value.LastSeen < oldest)
            {
                oldest = kv.Value.LastSeen;
                stalest = kv.Key;
            }
        }
        if (stalest != null) _entries.Remove(stalest);
    }
}
