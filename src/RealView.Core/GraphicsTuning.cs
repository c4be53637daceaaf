namespace RealView.Core;

/// <summary>
/// What RealView should do to the camera's image effects on this machine, as two
/// numbers.
/// </summary>
public sealed record GraphicsTuning
{
    /// <summary>
    /// None is 0. Otherwise the multiplier to apply to the camera's baseline: 1.0
    /// restores it, and above 1 strengthens it.
    /// </summary>
    public float AoIntensity { get; init; }

    /// <summary>
    /// None is 0. Otherwise an absolute shadow distance in metres.
    /// </summary>
    public float ShadowDistance { get; init; }

    /// <summary>
    /// Negative values count as none too, so only positive values ask for a change.
    /// </summary>
    public bool IsNone => AoIntensity <= 0f && ShadowDistance <= 0f;

    /// <summary>
    /// Both values default to 0, so IsNone is true.
    /// </summary>
    public static readonly GraphicsTuning None = new();
}
