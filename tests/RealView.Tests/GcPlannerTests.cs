/*
 * Feeds GcPlanner heap sizes with quiet and loading flags and a time, and checks when it plans a
 * collection against a baseline. The baseline is the first size it sees, the size after
 * NotifyCollected, or any smaller size it meets later.
 */
using RealView.Core;
using Xunit;

namespace RealView.Tests;

public class GcPlannerTests
{
    const long MB = 1024 * 1024;

    [Fact]
    public void CollectsPastTheThreshold_OnLoadingScreensSooner_AndInQuietMomentsNotTooOften()
    {
        var gc = new GcPlanner(64 * MB, 256 * MB, quietMinSeconds: 10f);
        // From a 100 MB baseline, 120 MB is only 20 MB over. That brings nothing in play, an
        // immediate collect on a loading screen and a quiet collect in a quiet moment. 170 MB is
        // 70 MB over, past the 64 MB threshold, and collects now.
        Assert.Equal(GcPlan.None, gc.Decide(100 * MB, false, false, 0f));        // sets the baseline
        Assert.Equal(GcPlan.None, gc.Decide(120 * MB, false, false, 1f));
        Assert.Equal(GcPlan.CollectNow, gc.Decide(120 * MB, false, true, 1f));
        Assert.Equal(GcPlan.CollectQuiet, gc.Decide(120 * MB, true, false, 1f));
        Assert.Equal(GcPlan.CollectNow, gc.Decide(170 * MB, false, false, 2f));

        gc.NotifyCollected(100 * MB, 5f);
        // After the collection at 5 s, a quiet moment at 14 s is only 9 s later, under
        // quietMinSeconds. At 15 s the 10 s gap has passed.
        Assert.Equal(GcPlan.None, gc.Decide(120 * MB, true, false, 14f));
        Assert.Equal(GcPlan.CollectQuiet, gc.Decide(120 * MB, true, false, 15f));

        // The heap shrank by itself: that is the new baseline.
        Assert.Equal(GcPlan.None, gc.Decide(90 * MB, false, false, 16f));
        // Against the new 90 MB baseline, 100 MB is only 10 MB over, and even a loading screen
        // does not collect.
        Assert.Equal(GcPlan.None, gc.Decide(100 * MB, false, true, 17f));
    }
}
