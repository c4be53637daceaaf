using RealView.Core;
using Xunit;
using static RealView.Core.GovernorPhase;

namespace RealView.Tests;

public class BudgetRouterTests
{
    /// <summary>
    /// True means the extras loop moves this window, false means quality does; every call passes
    /// 0.08 as the last argument.
    /// </summary>
    static bool Turn(GovernorPhase extras = Stable, bool canDown = true, bool canUp = true,
        GovernorPhase quality = Stable, bool qualityUp = true, bool nextFailed = false, float miss = 0f)
        => BudgetRouter.ExtrasTurn(extras, canDown, canUp, quality, qualityUp, nextFailed, miss, 0.08f);

    [Fact]
    public void OnlyOneLoopMoves_ExtrasPauseFirst_QualityComesBackFirst()
    {
        // A loop in a check or probe keeps the turn.
        Assert.True(Turn(extras: CheckingDown, quality: ProbingUp));
        Assert.False(Turn(quality: CheckingDown, miss: 0.5f));

        // Missed frames: the extras pause if they can, otherwise quality drops.
        Assert.True(Turn(miss: 0.08f));
        Assert.False(Turn(canDown: false, miss: 0.5f));

        // Headroom: quality first; the extras once quality is at its top or its next tier failed.
        Assert.False(Turn());
        Assert.True(Turn(qualityUp: false));
        Assert.True(Turn(nextFailed: true));
        // When neither loop can go up, the turn stays with quality.
        Assert.False(Turn(qualityUp: false, canUp: false));
    }
}
