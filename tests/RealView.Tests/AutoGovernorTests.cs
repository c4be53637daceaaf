/*
 * Drives an AutoGovernor with made-up two-second windows of missed-frame rates and checks when it
 * steps its quality tier down, probes a tier up, reverts a step, and flags itself CPU-limited.
 * Each test builds a governor from a default GovernorConfig and a start tier. It feeds windows
 * through Feed, which shares one clock by ref. It then reads the decision's Changed, Action and
 * Tier along with the governor's Phase, Tier, NextTierFailed and CpuLimited.
 */
using RealView.Core;
using Xunit;

namespace RealView.Tests;

public class AutoGovernorTests
{
    // Feeds one window every WindowSeconds (2 s) from the given time.
    static GovernorDecision Feed(AutoGovernor g, ref float now, float miss)
    {
        // The clock moves before Update, so each window ends two seconds after the last one, and
        // direct Update calls that also move `now` stay on the same timeline.
        now += 2f;
        return g.Update(now, new WindowSample(miss, false));
    }

    [Fact]
    public void StepsDownAfterDownWindowsBadWindows_NotAfterOneOrALoad()
    {
        var g = new AutoGovernor(new GovernorConfig(), 3);
        float now = 0f;
        Assert.False(Feed(g, ref now, 0.2f).Changed);
        // A 0.9 miss rate marked as loading brings no change. With it in the run, the step down
        // comes only on the fourth window, the third bad one outside loading.
        Assert.False(g.Update(now += 2f, new WindowSample(0.9f, loading: true)).Changed);
        Assert.False(Feed(g, ref now, 0.2f).Changed);

        var d = Feed(g, ref now, 0.2f);
        // Tier 3 goes to 2, and the CheckingDown phase shows the governor is now watching whether
        // the step helped.
        Assert.Equal((GovernorAction.StepDown, 2), (d.Action, d.Tier));
        Assert.Equal(GovernorPhase.CheckingDown, g.Phase);
    }

    [Fact]
    public void ProbesUpAfterAStableStretch_RevertsAHeavyProbe_AndWaitsLongerBeforeTryingItAgain()
    {
        var g = new AutoGovernor(new GovernorConfig(), 3);
        float now = 0f;
        for (int i = 0; i < 9; i++) Assert.False(Feed(g, ref now, 0f).Changed);
        // Ten clean windows of 2 s make the 20 s stretch, so the probe goes from tier 3 to 4.
        var up = Feed(g, ref now, 0f);                    // 20 s clean
        Assert.Equal((GovernorAction.StepUp, 4), (up.Action, up.Tier));

        Assert.False(Feed(g, ref now, 0.2f).Changed);    // first window of a probe is warm-up
        var back = Feed(g, ref now, 0.2f);
        // With 0.2 misses, the probe's second window sends it back to tier 3 and marks the next
        // tier as failed.
        Assert.Equal((GovernorAction.Revert, 3), (back.Action, back.Tier));
        Assert.True(g.NextTierFailed);

        // The failed tier's backoff (20 s) is added to the usual 20 s.
        for (int i = 0; i < 19; i++) Assert.False(Feed(g, ref now, 0f).Changed);
        // The 19 quiet windows are 38 s. This 20th window, at 40 s, is the first to try tier 4
        // again.
        var again = Feed(g, ref now, 0f);
        Assert.Equal((GovernorAction.StepUp, 4), (again.Action, again.Tier));
    }

    [Fact]
    public void AtTheTopOfAShorterLadderThanMaxTier_AComfortableSceneStaysThere()
    {
        // With tierCount 3 the tiers are 0 to 2, so start tier 2 is already the top and 60 s of
        // clean windows never bring a probe.
        var g = new AutoGovernor(new GovernorConfig(), 2, tierCount: 3);
        float now = 0f;
        for (int i = 0; i < 30; i++) Assert.False(Feed(g, ref now, 0f).Changed);
        Assert.Equal(2, g.Tier);
    }

    [Fact]
    public void TwoStepsThatDoNotHelp_GoBackToTheStart_AndHoldAsCpuLimited()
    {
        // A steady 0.3 miss rate from tier 5 steps down twice (5 to 4, then 4 to 3). Because
        // neither step helped, it returns to 5 rather than 3, and the change list holds exactly
        // these three entries.
        var g = new AutoGovernor(new GovernorConfig(), 5);
        float now = 0f;
        var changes = new List<(GovernorAction, int)>();
        for (int i = 0; i < 12; i++)
        {
            var d = Feed(g, ref now, 0.3f);
            if (d.Changed) changes.Add((d.Action, d.Tier));
        }

        Assert.Equal(new[] { (GovernorAction.StepDown, 4), (GovernorAction.StepDown, 3), (GovernorAction.Revert, 5) }, changes);
        Assert.True(g.CpuLimited);

        // The 60 s jump plus Feed's own 2 s puts one clean window 62 s later, and that is enough
        // to clear the CPU-limited flag.
        now += 60f;
        Feed(g, ref now, 0f);
        Assert.False(g.CpuLimited);
    }
}
