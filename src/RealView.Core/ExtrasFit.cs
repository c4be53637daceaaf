namespace RealView.Core;

/// <summary>
/// Where the extras' budget stands when the base quality changes how deep the extras can go.
/// A budget that sat at the top follows the top; one that had paused something stays paused.
/// </summary>
public sealed class ExtrasFit
{
    // The deepest step at the last fit, or -1 when there is none to follow.
    private int _deepest = -1;

    /// <summary>The step the budget moves to now that the deepest useful step is <paramref name="deepest"/>.</summary>
    public int Fit(int tier, int deepest)
    {
        bool atTop = _deepest >= 0 && tier >= _deepest;
        _deepest = deepest;
        return atTop ? deepest : Math.Min(tier, deepest);
    }

    /// <summary>After a step down: a later rise of the top does not carry the extras up with it.</summary>
    public void Forget() => _deepest = -1;

    /// <summary>A new budget.</summary>
    public void Reset() => _deepest = -1;
}
