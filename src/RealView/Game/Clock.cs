/*
 * Reports seconds elapsed since the clock first started, as a float.
 */
using System.Diagnostics;

namespace RealView.Game;

internal static class Clock
{
    private static readonly Stopwatch Watch = Stopwatch.StartNew(); // monotonic


    /// <summary>
    /// Float precision coarsens as elapsed seconds grow.
    /// </summary>
    public static float Now => (float)Watch.Elapsed.TotalSeconds;
}
