namespace RealView.Core;

/// <summary>
/// The ladder Auto climbs, from the lightest tier to the heaviest. The fixed presets
/// are rungs of the same ladder, so a preset and the Auto tier of the same name match.
/// </summary>
public static class TierTable
{
    private static readonly string[] Names =
        { "Potato", "Performance", "Low", "Balanced", "Quality", "Ultra", "Extreme" };

    // Each rung costs more than the one below it (GraphicsProfile.EstimatedCost).
    private static readonly GraphicsProfile[] Tiers =
    {
        new() { RenderScalePercent = 70, Msaa = 1, Smaa = Level.Off, Shadows = Level.Off, ShadowCascades = 1,
                Hbao = Level.Off, Ssr = Level.Off, Volumetrics = Level.Off, Bloom = Level.Off,
                LodBiasPercent = 75, Foveation = Foveation.Narrow },
        new() { RenderScalePercent = 85, Msaa = 2, Smaa = Level.Off, Shadows = Level.Low, ShadowCascades = 1,
                Hbao = Level.Off, Ssr = Level.Off, Volumetrics = Level.Off, Bloom = Level.Low,
                LodBiasPercent = 100, Foveation = Foveation.Medium },
        new() { RenderScalePercent = 90, Msaa = 2, Smaa = Level.Low, Shadows = Level.Low, ShadowCascades = 2,
                Hbao = Level.Off, Ssr = Level.Off, Volumetrics = Level.Low, Bloom = Level.Low,
                LodBiasPercent = 125, Foveation = Foveation.Medium },
        new() { RenderScalePercent = 100, Msaa = 4, Smaa = Level.Low, Shadows = Level.Medium, ShadowCascades = 2,
                Hbao = Level.Low, Ssr = Level.Off, Volumetrics = Level.Low, Bloom = Level.Medium,
                LodBiasPercent = 150, Foveation = Foveation.Wide },
        new() { RenderScalePercent = 110, Msaa = 4, Smaa = Level.Medium, Shadows = Level.High, ShadowCascades = 3,
                Hbao = Level.Medium, Ssr = Level.Low, Volumetrics = Level.Medium, Bloom = Level.Medium,
                LodBiasPercent = 200, Foveation = Foveation.Wide },
        new() { RenderScalePercent = 130, Msaa = 4, Smaa = Level.High, Shadows = Level.High, ShadowCascades = 4,
                Hbao = Level.High, Ssr = Level.Medium, Volumetrics = Level.High, Bloom = Level.High,
                LodBiasPercent = 250, Foveation = Foveation.Off },
        new() { RenderScalePercent = 150, Msaa = 8, Smaa = Level.Ultra, Shadows = Level.Ultra, ShadowCascades = 4,
                Hbao = Level.Ultra, Ssr = Level.High, Volumetrics = Level.Ultra, Bloom = Level.High,
                LodBiasPercent = 300, Foveation = Foveation.Off },
    };

    public static int Count => Tiers.Length;

    public static string Name(int tier) => Names[Clamp(tier)];

    public static GraphicsProfile Get(int tier) => Tiers[Clamp(tier)];

    /// <summary>The rung a fixed preset stands on.</summary>
    public static int TierFor(QualityMode mode) => mode switch
    {
        QualityMode.Performance => 1,
        QualityMode.Balanced => 3,
        QualityMode.Quality => 4,
        QualityMode.Ultra => 5,
        QualityMode.Extreme => 6,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "not a fixed preset"),
    };

    /// <summary>
    /// The tier's profile with what the player keeps in every mode: texture sharpness and
    /// anisotropic filtering always, and their own resolution or foveation when locked.
    /// </summary>
    public static GraphicsProfile Compose(int tier, GraphicsProfile custom, bool lockResolution, bool lockFoveation)
    {
        var profile = Get(tier) with
        {
            TextureSharpness = custom.TextureSharpness,
            Anisotropic16x = custom.Anisotropic16x,
        };
        if (lockResolution)
            profile = profile with { RenderScalePercent = custom.RenderScalePercent, Msaa = custom.Msaa };
        if (lockFoveation)
            profile = profile with { Foveation = custom.Foveation };
        return profile.Sanitized();
    }

    private static int Clamp(int tier) => Math.Clamp(tier, 0, Tiers.Length - 1);
}
