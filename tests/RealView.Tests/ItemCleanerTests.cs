/*
 * Drives the two trackers of the item cleaner with scripted observations and times in seconds.
 * IdleTracker gets one item observation per id and returns Keep or Remove. PoolTracker gets a
 * pool's counts and returns None, Trim or Unload. Both read their waits from CleanerSettings, and
 * the idle wait shortens when Pressure is set.
 */
using RealView.Core;
using Xunit;

namespace RealView.Tests;

public class ItemCleanerTests
{
    /// <summary>
    /// Builds an observation that is idle by default: not in use, not near, not visible, not placed
    /// by the map and not dead.
    /// </summary>
    static ItemObservation Idle(ItemKind kind = ItemKind.Gun, bool visible = false, bool map = false, bool inUse = false)
        => new(kind, inUse, near: false, visible, map, dead: false);

    [Fact]
    public void IdleTracker_RemovesAnItemUnusedPastItsLimit_UnlessSeenOrPlacedByTheMap()
    {
        var settings = new CleanerSettings();          // 20 minutes: 1200 s, junk a quarter
        var idle = new IdleTracker();
        foreach (int id in new[] { 1, 2, 3, 4 }) idle.Observe(id, Idle(), settings, 0f);

        // Id 1 was first seen at 0 s, so 1199 s is one second short of the limit and 1200 s
        // reaches it.
        Assert.Equal(CleanVerdict.Keep, idle.Observe(1, Idle(), settings, 1199f));
        Assert.Equal(CleanVerdict.Remove, idle.Observe(1, Idle(), settings, 1200f));
        Assert.Equal(CleanVerdict.Keep, idle.Observe(2, Idle(visible: true), settings, 1200f));
        Assert.Equal(CleanVerdict.Keep, idle.Observe(3, Idle(map: true), settings, 1200f));
        // A magazine goes at 300 s, a quarter of the 1200 s limit.
        Assert.Equal(CleanVerdict.Remove, idle.Observe(4, Idle(ItemKind.Magazine), settings, 300f));

        // Use restarts the clock; memory pressure shortens the wait.
        Assert.Equal(CleanVerdict.Keep, idle.Observe(1, Idle(inUse: true), settings, 1300f));
        // The clock restarted at 1300 s, so 1599 s is only 299 s idle and still under the normal
        // limit.
        Assert.Equal(CleanVerdict.Keep, idle.Observe(1, Idle(), settings, 1599f));
        settings.Pressure = MemoryLevel.Critical;
        // 1600 s is 300 s after use: at Critical pressure that is already enough to remove the
        // item.
        Assert.Equal(CleanVerdict.Remove, idle.Observe(1, Idle(), settings, 1600f));
    }

    [Fact]
    public void PoolTracker_TrimsSparesOfAQuietPool_UnloadsAnEmptyOneOnce()
    {
        var settings = new CleanerSettings();
        var pools = new PoolTracker();
        Assert.Equal(PoolAction.None, pools.Observe(1, 2, 3, settings, 0f));
        // The second count fell from 2 to 1, which counts as activity and restarts the pool's
        // quiet clock at 1000 s.
        Assert.Equal(PoolAction.None, pools.Observe(1, 1, 3, settings, 1000f));   // activity
        Assert.Equal(PoolAction.None, pools.Observe(1, 1, 3, settings, 2199f));
        // 2200 s is 1200 s after the last activity, so the quiet pool's spares are trimmed.
        Assert.Equal(PoolAction.Trim, pools.Observe(1, 1, 3, settings, 2200f));

        pools.Observe(2, 0, 0, settings, 0f);
        // A pool with both counts zero is unloaded once it has been quiet for 1200 s.
        Assert.Equal(PoolAction.Unload, pools.Observe(2, 0, 0, settings, 1200f));
        pools.MarkUnloaded(2);
        // After MarkUnloaded, the same empty pool yields None instead of asking for a second
        // unload.
        Assert.Equal(PoolAction.None, pools.Observe(2, 0, 0, settings, 1300f));
    }
}
