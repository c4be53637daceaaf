namespace RealView.Core;

/// <summary>
/// The realistic-rendering options chosen in the menu, and how they change a base profile.
///
/// Sharp and Far Shadows cost next to nothing and are always on when chosen. The two costly
/// extras form a budget of steps in pausing order: step 0 has neither, step 1 the first,
/// step 2 both. Reflections come first so they are kept longest; ambient shadows pause first.
/// </summary>
public sealed class RealismSettings
{
    private const float FarShadowDistance = 50f;
    private const float LiteAoStrength = 1.2f;
    private const float FullAoStrength = 2.0f;

    public bool SharpShadows { get; init; }
    public bool FarShadows { get; init; }
    public Extra AmbientShadows { get; init; }
    /// <summary>Multiplies the ambient shadows' tuned strength (0.5-2).</summary>
    public float AmbientStrength { get; init; } = 1f;
    public Extra Reflections { get; init; }
    public bool SmartBudget { get; init; }

    /// <summary>Any option is on, so a base profile is changed at all.</summary>
    public bool Any => SharpShadows || FarShadows || AmbientShadows != Extra.Off || Reflections != Extra.Off;

    /// <summary>How many costly extras are chosen: the deepest budget step.</summary>
    public int Steps => (Reflections != Extra.Off ? 1 : 0) + (AmbientShadows != Extra.Off ? 1 : 0);

    private enum Kind { Reflections, Ambient }

    // The costly extra that comes on at step (1-based), in pausing order.
    private Kind? At(int step)
    {
        if (step < 1 || step > Steps) return null;
        if (Reflections != Extra.Off) return step == 1 ? Kind.Reflections : Kind.Ambient;
        return Kind.Ambient;
    }

    /// <summary>
    /// The basis with the free shadow options and the extras up to <paramref name="step"/>.
    /// An extra is only added where the basis has none of its own.
    /// </summary>
    public GraphicsProfile Compose(GraphicsProfile basis, int step, out GraphicsTuning effects)
    {
        var profile = basis;
        float distance = 0f, ao = 0f;

        if ((SharpShadows || FarShadows) && profile.Shadows < Level.High)
            profile = profile with { Shadows = Level.High };
        if (FarShadows)
            distance = FarShadowDistance;

        for (int s = 1; s <= Math.Min(step, Steps); s++)
        {
            if (!Adds(basis, s)) continue;
            if (At(s) == Kind.Reflections)
            {
                profile = profile with { Ssr = Reflections == Extra.Full ? Level.Medium : Level.Low };
            }
            else
            {
                bool full = AmbientShadows == Extra.Full;
                profile = profile with { Hbao = full ? Level.Medium : Level.Low };
                ao = (full ? FullAoStrength : LiteAoStrength) * Math.Clamp(AmbientStrength, 0.5f, 2f);
            }
        }

        effects = distance > 0f || ao > 0f
            ? new GraphicsTuning { AoIntensity = ao, ShadowDistance = distance }
            : GraphicsTuning.None;
        return profile;
    }

    /// <summary>Whether the extra of this step adds anything to the basis.</summary>
    public bool Adds(GraphicsProfile? basis, int step)
    {
        if (basis == null) return false;
        return At(step) switch
        {
            Kind.Reflections => basis.Ssr == Level.Off,
            Kind.Ambient => basis.Hbao == Level.Off,
            _ => false,
        };
    }

    /// <summary>The highest step that adds something; 0 when the basis has every chosen effect.</summary>
    public int TopStep(GraphicsProfile basis)
    {
        for (int s = Steps; s >= 1; s--)
            if (Adds(basis, s)) return s;
        return 0;
    }

    /// <summary>
    /// The lowest step worth budgeting down to: the steps below it add nothing,
    /// so pausing them would gain nothing.
    /// </summary>
    public int BottomStep(GraphicsProfile basis)
    {
        int top = TopStep(basis);
        int bottom = 0;
        while (bottom < top && !Adds(basis, bottom + 1)) bottom++;
        return bottom;
    }

    /// <summary>What is on at this step, in words.</summary>
    public string StepName(int step)
    {
        var on = new List<string>();
        for (int s = 1; s <= Math.Min(step, Steps); s++)
        {
            on.Add(At(s) == Kind.Reflections
                ? "Reflections " + Reflections
                : "Ambient Shadows " + AmbientShadows);
        }
        return on.Count == 0 ? "no extras" : string.Join(" + ", on);
    }
}
