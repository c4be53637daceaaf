using RealView.Core;
using Xunit;

namespace RealView.Tests;

public class ExtrasFitTests
{
    [Fact]
    public void ABudgetAtTheTopFollowsIt_APausedOneKeepsItsPlaceCapped_AndAStepDownStopsTheFollowing()
    {
        var fit = new ExtrasFit();
        // Each step passes a value and the current top. The result never exceeds the top, and it
        // follows the top only while it sat at the previous top.
        Assert.Equal(1, fit.Fit(2, 1));   // nothing recorded yet: capped
        Assert.Equal(0, fit.Fit(1, 0));   // at the top, follows it down
        Assert.Equal(2, fit.Fit(0, 2));   // and back up
        Assert.Equal(1, fit.Fit(1, 2));   // paused below the top: stays
        Assert.Equal(0, fit.Fit(1, 0));   // but never past the new top

        // After Forget, and likewise after Reset, a value at 0 is only capped. It is no longer
        // carried up to the top.
        fit.Forget();
        Assert.Equal(0, fit.Fit(0, 2));

        fit.Fit(2, 2);
        fit.Reset();
        Assert.Equal(0, fit.Fit(0, 2));
    }
}
