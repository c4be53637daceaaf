/*
 * Checks the limiter that throttles repeated log lines by key, and the function that turns a
 * message into its key.
 */
using RealView.Core;
using Xunit;

namespace RealView.Tests;

public class SpamLimiterTests
{
    [Fact]
    public void EachKeyGetsItsBurstPerWindow_TheRestAreCounted_AndTheNextLineSaysHowManyWereHidden()
    {
        // From the behaviour below, each key gets three lines per window, the window lasts 10 s,
        // and two keys are tracked at once.
        var limiter = new SpamLimiter(3, 10f, 2);
        var verdicts = Enumerable.Range(0, 5).Select(_ => limiter.Check("a", 0f).Verdict).ToList();
        Assert.Equal(new[] { LimitVerdict.Allow, LimitVerdict.Allow, LimitVerdict.Allow, LimitVerdict.Drop, LimitVerdict.Drop }, verdicts);
        Assert.Equal(LimitVerdict.Allow, limiter.Check("b", 1f).Verdict);
        Assert.Equal(LimitVerdict.Drop, limiter.Check("a", 9f).Verdict);

        // At t = 10 a new window has started, and the first line through reports the three drops
        // made at t = 0, 0 and 9.
        var summary = limiter.Check("a", 10f);
        Assert.Equal((LimitVerdict.AllowWithSummary, 3), (summary.Verdict, summary.SuppressedSinceLast));
        Assert.Equal(LimitVerdict.Allow, limiter.Check("a", 10f).Verdict);
        // Seen: five a at 0, one b, a at 9 and two a at 10, which makes 9; suppressed: 2 + 1 = 3.
        Assert.Equal((9L, 3L), (limiter.TotalSeen, limiter.TotalSuppressed));

        // Busiest first; a third key makes room by dropping the one heard from least recently.
        Assert.Equal(new[] { ("a", 8L), ("b", 1L) }, limiter.Top(5).Select(e => (e.Key, e.Total)));
        // b was last heard at t = 1 and a at t = 10, so c evicts b.
        limiter.Check("c", 11f);
        Assert.Equal(new[] { "a", "c" }, limiter.Top(5).Select(e => e.Key));
    }

    [Fact]
    public void KeyFor_IsTheFirstLineWithItsNumbersFolded()
    {
        // Only the first line is used, and integers and decimals alike fold to the same form, so
        // the second message gets the same key.
        var key = SpamLimiter.KeyFor("Object 123 missing at (4.5, 6)\n  at Foo.Update ()");
        Assert.Equal(key, SpamLimiter.KeyFor("Object 7 missing at (10.25, 300)"));
        Assert.NotEqual(key, SpamLimiter.KeyFor("Object 7 found at (10.25, 300)"));
        Assert.DoesNotContain("Update", key);
        Assert.Equal("", SpamLimiter.KeyFor(null));
    }
}
