/*
 * Checks the quality tier ladder: its names and order, that cost rises with each tier, which tier
 * each preset maps to, and how Compose merges the player's custom choices into a tier.
 */
using RealView.Core;
using Xunit;
using Level = Il2CppSLZ.Marrow.SaveData.SettingLevel;

namespace RealView.Tests;

public class TierTableTests
{
    [Fact]
    public void Ladder_CostRisesWithTheTier_AndEachPresetStandsOnItsNamesake()
    {
        Assert.Equal(new[] { "Potato", "Performance", "Low", "Balanced", "Quality", "Ultra", "Extreme" },
            Enumerable.Range(0, TierTable.Count).Select(TierTable.Name));
        // Each tier must cost strictly more than the one below it, checked pairwise starting from
        // tier 1.
        for (int i = 1; i < TierTable.Count; i++)
            Assert.True(TierTable.Get(i).EstimatedCost() > TierTable.Get(i - 1).EstimatedCost(), $"tier {i}");

        foreach (var mode in new[] { QualityMode.Performance, QualityMode.Balanced, QualityMode.Quality, QualityMode.Ultra, QualityMode.Extreme })
            Assert.Equal(mode.ToString(), TierTable.Name(TierTable.TierFor(mode)));

        // The two tiers the in-game self-test checks.
        var performance = TierTable.Get(TierTable.TierFor(QualityMode.Performance));
        Assert.Equal((Level.Low, Level.Off, Level.Off), (performance.Shadows, performance.Hbao, performance.Ssr));
        var quality = TierTable.Get(TierTable.TierFor(QualityMode.Quality));
        Assert.Equal((Level.Medium, Level.Low), (quality.Hbao, quality.Ssr));
    }

    [Fact]
    public void Compose_KeepsThePlayersTextureChoices_AndTheirResolutionOrFoveationOnlyWhenLocked()
    {
        var custom = new GraphicsProfile
        {
            RenderScalePercent = 120, Msaa = 8, Foveation = Foveation.Off,
            Shadows = Level.Ultra, TextureSharpness = 0.6f, Anisotropic16x = false,
        };
        // The expected base is tier 1 with the player's texture sharpness and anisotropic choice
        // carried over.
        var tier = TierTable.Get(1) with { TextureSharpness = 0.6f, Anisotropic16x = false };

        // With both locks off, only the texture choices carry over; the custom Ultra shadows never
        // do.
        Assert.Equal(tier, TierTable.Compose(1, custom, false, false));
        // The third argument carries over the player's render scale and MSAA, and the fourth
        // carries over foveation.
        Assert.Equal(tier with { RenderScalePercent = 120, Msaa = 8 }, TierTable.Compose(1, custom, true, false));
        Assert.Equal(tier with { Foveation = Foveation.Off }, TierTable.Compose(1, custom, false, true));
    }
}
