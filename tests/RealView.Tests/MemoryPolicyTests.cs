/*
 * Feeds MemoryPolicy a series of timed samples and checks when Update reports a level change. High
 * commit raises the level at once, low free RAM only after it has lasted a while, and a level
 * steps back only after the reading has stayed under a lower clear line for long enough.
 */
using RealView.Core;
using Xunit;

namespace RealView.Tests;

public class MemoryPolicyTests
{
    // 16 GB of RAM; commit given in percent of a 10 GB limit.
    static MemorySample S(long freeMb, int commitPercent) => new(freeMb, 16000, commitPercent * 100, 10000);

    [Fact]
    public void CommitEscalatesAtOnce_RamOnlyWhenItLasts_AndLevelsStepBackOnlyPastTheClearLineForLong()
    {
        var p = new MemoryPolicy();
        // 91% commit is over the enter line, so the level rises to Low at once and Update returns
        // true.
        Assert.True(p.Update(S(8000, 91), 0f));
        Assert.Equal(MemoryLevel.Low, p.Level);

        // Under the enter line but over the clear line: stays.
        Assert.False(p.Update(S(8000, 88), 1f));
        // At 88% the level holds for the whole 99 s, which places the clear line below 88%.
        Assert.False(p.Update(S(8000, 88), 100f));

        Assert.False(p.Update(S(8000, 80), 101f));
        Assert.False(p.Update(S(8000, 80), 115f));
        // The reading first fell to 80% at 101 s and has to stay there for 15 s: it steps back at
        // 116 s, but not at 115 s.
        Assert.True(p.Update(S(8000, 80), 116f));
        Assert.Equal(MemoryLevel.Ok, p.Level);

        Assert.False(p.Update(S(600, 50), 120f));
        Assert.False(p.Update(S(600, 50), 129f));
        // 600 MB free first shows at 120 s and raises the level only after 10 s, at 130 s.
        Assert.True(p.Update(S(600, 50), 130f));
        Assert.Equal(MemoryLevel.Low, p.Level);

        Assert.True(p.Update(S(8000, 96), 131f));
        // 96% commit goes straight to Critical, one step above Low.
        Assert.Equal(MemoryLevel.Critical, p.Level);
    }
}
