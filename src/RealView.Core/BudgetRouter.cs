namespace RealView.Core;

/// <summary>
/// With both the quality loop and the extras budget running, decides which of the two may
/// move this window, so that they never both react to the same missed frames.
/// </summary>
public static class BudgetRouter
{
    /// <summary>True when the extras budget has the turn this window.</summary>
    public static bool ExtrasTurn(
        GovernorPhase extrasPhase, bool extrasCanDown, bool extrasCanUp,
        GovernorPhase qualityPhase, bool qualityCanUp, bool qualityNextFailed,
        float missRate, float downMissRate)
    {
        // A loop that is checking a step or probing one keeps the turn until it has settled.
        if (extrasPhase != GovernorPhase.Stable) return true;
        if (qualityPhase != GovernorPhase.Stable) return false;

        // Frames are being missed: the extras pause before the quality drops.
        if (missRate >= downMissRate) return extrasCanDown;

        // Headroom: quality comes back first, the extras once quality cannot rise.
        bool qualityStuck = !qualityCanUp || qualityNextFailed;
        return qualityStuck && extrasCanUp;
    }
}
