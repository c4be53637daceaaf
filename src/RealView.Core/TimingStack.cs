using System;

namespace RealView.Core;

/// <summary>
/// The nesting ledger behind exclusive frame timing: a frame's wall cost is
/// charged to the innermost frame only, and children subtract from their parent.
/// Not thread-safe by design -- never shared across threads.
/// </summary>
public sealed class TimingStack
{
    private int depth;
    public int Depth => depth;

    private long[] start = new long[32];
    private long[] child = new long[32];

    /// <summary>Opens a frame; returns its token (its stack slot index).</summary>
    /// <param name="timestamp">Monotonic stopwatch ticks at dispatch.</param>
    public int Push(long timestamp)
    {
        if (depth == start.Length)
        {
            // Both arrays grow together so that start and child stay indexed by the same slot.
            Array.Resize(ref start, depth * 2);
            Array.Resize(ref child, depth * 2);
        }
        start[depth] = timestamp;
        child[depth] = 0;
        return depth++;
    }

    /// <summary>
    /// Closes the frame pushed at <paramref name="token"/>. Returns its exclusive
    /// ticks (clamped at 0). An out-of-range token charges nothing and touches nothing.
    /// </summary>
    /// <param name="token">The value returned by the matching <see cref="Push"/>.</param>
    /// <param name="timestamp">Monotonic stopwatch ticks at completion.</param>
    public long Pop(int token, long timestamp)
    {
        if ((uint)token >= (uint)depth) return 0;
        // Setting depth to the token also drops any frames opened after it that were never popped.
        depth = token;
        var total = timestamp - start[token];
        // A timestamp earlier than the push counts as zero elapsed time.
        if (total < 0) total = 0;
        var exclusive = total - child[token];
        if (exclusive < 0) exclusive = 0;
        // The parent is charged the child's inclusive time. A 10-tick parent with a 4-tick child
        // is left 6 exclusive.
        if (token > 0) child[token - 1] += total;
        return exclusive;
    }
}
