/*
 * Checks how RealismSettings.Compose lays the player's shadow and extra-effect choices over a base
 * tier profile. The shadow options raise the shadow level directly and use no budget steps, while
 * ambient shadows and reflections are added one step at a time. Steps, TopStep and BottomStep
 * report which steps can actually add something over a given base, and Compose also returns
 * effects such as shadow distance and AO intensity.
 */
using RealView.Core;
using Xunit;
using Level = Il2CppSLZ.Marrow.SaveData.SettingLevel;

namespace RealView.Tests;

public class RealismSettingsTests
{
    /// <summary>
    /// Both base profiles come from the tier table for their quality modes, so the tests follow
    /// whatever those tiers hold.
    /// </summary>
    static readonly GraphicsProfile Performance = TierTable.Get(TierTable.TierFor(QualityMode.Performance));
    static readonly GraphicsProfile Quality = TierTable.Get(TierTable.TierFor(QualityMode.Quality));

    /// <summary>
    /// Builds settings with everything off and strength 1 unless an argument says otherwise.
    /// </summary>
    static RealismSettings R(bool sharp = false, bool far = false, Extra ambient = Extra.Off, Extra reflections = Extra.Off, float strength = 1f)
        => new() { SharpShadows = sharp, FarShadows = far, AmbientShadows = ambient, Reflections = reflections, AmbientStrength = strength };

    [Fact]
    public void ShadowOptions_RaiseTheMapToAtLeastHighInEveryMode_AndFarAsksFor50m()
    {
        var sharp = R(sharp: true).Compose(Performance, 0, out var effects);
        // Only the shadow level changes; every other field of the Performance profile is kept.
        Assert.Equal(Performance with { Shadows = Level.High }, sharp);
        Assert.True(effects.IsNone);

        var far = R(far: true).Compose(Performance, 0, out effects);
        Assert.Equal(Level.High, far.Shadows);
        Assert.Equal(50f, effects.ShadowDistance);

        // Tier 6 already has Ultra shadows, and the option only raises shadows to High, so Ultra
        // stays.
        Assert.Equal(Level.Ultra, R(sharp: true).Compose(TierTable.Get(6), 0, out _).Shadows);
        // The shadow options use no budget steps, even when both are chosen.
        Assert.Equal(0, R(sharp: true, far: true).Steps);
        Assert.True(R(sharp: true).Any);
        Assert.False(R().Any);
    }

    [Fact]
    public void OverPerformance_ExtrasComeInPausingOrder_ReflectionsKeptLongest()
    {
        var both = R(ambient: Extra.Lite, reflections: Extra.Lite, strength: 1.5f);
        // With both extras over Performance there are two steps: the top step is 2 and the bottom
        // step is 0, since each extra adds something.
        Assert.Equal((2, 2, 0), (both.Steps, both.TopStep(Performance), both.BottomStep(Performance)));
        Assert.True(both.Adds(Performance, 1) && both.Adds(Performance, 2));

        var top = both.Compose(Performance, 2, out var effects);
        Assert.Equal((Level.Low, Level.Low), (top.Ssr, top.Hbao));
        // Lite ambient shadows use AO intensity 1.2, times strength 1.5, which gives 1.8.
        Assert.Equal(1.2f * 1.5f, effects.AoIntensity, 3);

        var one = both.Compose(Performance, 1, out effects);
        // At step 1 only reflections are on, so they are the extra kept longest when steps are
        // paused.
        Assert.Equal((Level.Low, Level.Off), (one.Ssr, one.Hbao));
        Assert.True(effects.IsNone);
        Assert.Equal(Performance, both.Compose(Performance, 0, out _));

        var full = R(ambient: Extra.Full, reflections: Extra.Full).Compose(Performance, 2, out effects);
        Assert.Equal((Level.Medium, Level.Medium), (full.Ssr, full.Hbao));
        // Full ambient shadows at strength 1 give AO intensity 2, and both effects go to Medium.
        Assert.Equal(2f, effects.AoIntensity, 3);

        // With reflections not chosen, ambient shadows are the first step.
        Assert.Equal(Level.Low, R(ambient: Extra.Lite).Compose(Performance, 1, out _).Hbao);
        Assert.Contains("Reflections", both.StepName(1));
        Assert.DoesNotContain("Ambient", both.StepName(1));
    }

    [Fact]
    public void OverQuality_TheModesOwnEffectsStay_AndNothingIsLeftToBudget()
    {
        var both = R(ambient: Extra.Full, reflections: Extra.Full);
        var applied = both.Compose(Quality, 2, out var effects);

        // The Quality tier already has both effects, so composing changes nothing and adds no
        // extra effects.
        Assert.Equal(Quality, applied);
        Assert.True(effects.IsNone);
        Assert.False(both.Adds(Quality, 1) || both.Adds(Quality, 2));
        Assert.Equal((0, 0), (both.TopStep(Quality), both.BottomStep(Quality)));
    }

    [Fact]
    public void Limits_FollowWhatTheBaseLacks()
    {
        var both = R(ambient: Extra.Lite, reflections: Extra.Lite);

        // Reflections already there: pausing them gains nothing, so the floor is step 1.
        var hasSsr = Performance with { Ssr = Level.Low };
        // The base already has reflections, so the top step is still 2, but the bottom step is 1.
        Assert.Equal((2, 1), (both.TopStep(hasSsr), both.BottomStep(hasSsr)));

        // Ambient occlusion already there: the top is reflections alone.
        var hasAo = Performance with { Hbao = Level.Low };
        // The base already has ambient occlusion, so only the reflections step is left: the top
        // step is 1 and the bottom step is 0.
        Assert.Equal((1, 0), (both.TopStep(hasAo), both.BottomStep(hasAo)));
    }
}
