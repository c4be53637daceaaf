/*
 * Plays RealView's graphics page through HostSession commands and checks the result in the game's
 * "[Game]" report lines, the shared pipeline asset and the HBAO volume component. The tests cover
 * quality modes against the game's own settings, and Auto tiers, locks and the saved tier carried
 * across sessions through the session folder. They also cover Custom Graphics values and slots,
 * the Shadows & Reflections extras with their smart budget, and how the mod answers the game
 * changing settings itself. WaitFor lets frames run until a condition holds and hands back the
 * printed output for the asserts.
 */
using System.Diagnostics;
using Il2CppHorizonBasedAmbientOcclusion.Universal;
using Il2CppSLZ.Bonelab.SaveData;
using RealView.Settings;
using UnityEngine;
using Xunit;

namespace RealView.Tests;

/// <summary>The graphics jobs of the RealView page, played at the host's prompt.</summary>
[Collection("host")]
public sealed class GraphicsJobsTests
{
    [Fact]
    public void QualityModes_PutTheirProfileOnTheRenderer_OffHandsBackWhatTheGameHad_SavedSettingsStayThePlayers()
    {
        string folder;
        // The first session saves Quality Mode Off in its folder, so the second session starts
        // with the mod off.
        using (var first = new HostSession())
        {
            folder = first.Folder;
            first.Run("open RealView", "set Quality Mode Off");
        }

        // The next start leaves the game alone: what the renderer runs with now is the game's own.
        using var s = new HostSession(folder);
        string game = GameLines(s.Run("game"));
        string saved = SavedLine(game);
        // These are the game's own values, and every later comparison is made against them.
        Assert.Contains("render scale 1.00, MSAA 2, post AA Low, shadows 2048 px to 25 m in 2 cascades", game);

        s.Run("open RealView", "open Shadows & Reflections", "set Far Shadows on", "set Ambient Shadows Full", "back");
        // Each mode sets its own render scale and MSAA, while the game's saved-settings line stays
        // identical for all of them.
        foreach (var (mode, scale, msaa) in new[] { ("Performance", "0.85", 2), ("Balanced", "1.00", 4), ("Quality", "1.10", 4), ("Ultra", "1.30", 4), ("Extreme", "1.50", 8) })
        {
            string now = s.Run("set Quality Mode " + mode, "game");
            Assert.Contains($"render scale {scale}, MSAA {msaa},", now);
            Assert.Equal(saved, SavedLine(now));
        }
        // After the loop, Extreme is the active mode.
        Assert.Contains("LOD bias 3.00", s.Run("game"));                      // Extreme's detail distance

        s.Run("open Custom Graphics", "set Render Scale % 120", "back");
        string custom = s.Run("set Quality Mode Custom", "game");
        // Custom takes the 120% from its own page and keeps MSAA 2. Far Shadows, set on the extras
        // page, lifts the 25 m to 50 m here as well.
        Assert.Contains("render scale 1.20, MSAA 2,", custom);
        Assert.Contains("to 50 m", custom);                                    // Far Shadows in Custom too
        Assert.Contains("texture mip bias -0.35", custom);
        Assert.Equal(saved, SavedLine(custom));

        s.Run("set Quality Mode Off");
        // Switching off restores every game line exactly as first read.
        Assert.Equal(game, GameLines(s.Run("game")));
    }

    [Fact]
    public void Auto_StepsDownWhenFramesAreMissed_ReportsCpuLimited_ProbesUp_AndRemembersItsTier()
    {
        string folder;
        using (var s = new HostSession())
        {
            folder = s.Folder;
            s.Run("open RealView/Auto Tuner", "set Reaction Fast");
            // Fast reaction means a single bad window is enough to step down.
            Assert.Equal(1, s.Engine.Governor!.Config.DownWindows);

            // The tier limits and the locks, while the level's first seconds do not count.
            s.Run("set Lowest Tier 5");
            // Raising the lowest tier to 5 lifts Auto to it at once, giving Ultra's 1.30 scale. A
            // highest tier of 1 then pulls it down to 1.
            Assert.Equal(5, s.Engine.Governor!.Tier);
            Assert.Contains("render scale 1.30", s.Run("game"));
            s.Run("set Lowest Tier 0", "set Highest Tier 1");
            Assert.Equal(1, s.Engine.Governor!.Tier);
            s.Run("set Highest Tier 6");
            Assert.Equal(3, s.Engine.Governor!.Tier);                          // Balanced, nearest to the game's own
            // With the locks on, Balanced's tier is applied with the Custom MSAA and foveation in
            // their place. Turning them off brings Balanced's own MSAA 4.
            string locked = s.Run("set Lock Resolution on", "set Lock Foveation on", "game");
            Assert.Contains("MSAA 2,", locked);                                // the Custom MSAA, not Balanced's 4
            Assert.Contains("foveation Off", locked);                          // the Custom foveation, not Balanced's Wide
            Assert.Contains("MSAA 4,", s.Run("set Lock Resolution off", "set Lock Foveation off", "game"));

            // 16 ms frames miss a 90 Hz budget whatever the tier: two steps down, then CPU-limited.
            string down = s.Run("cost 16") + WaitFor(s, () => s.Engine.Governor!.CpuLimited, 30);
            // A 90 Hz budget is about 11.1 ms, so 16 ms frames miss it. The first step is from
            // frame drops, the second from a step that did not help, and then Auto returns to tier
            // 3 and holds.
            Assert.Contains("Auto: StepDown -> Low (Dropping frames: Low", down);
            Assert.Contains("[Notification] RealView: Dropping frames: Low", down);
            Assert.Contains("Auto: StepDown -> Performance (Step did not help", down);
            Assert.Contains("[Notification] RealView: CPU-limited: lower graphics did not help", down);
            Assert.Equal(3, s.Engine.Governor!.Tier);
            Assert.Contains("Tier 3: Balanced · CPU-limited", s.Run("wait 0.6", "show"));

            // Light frames, and a new target that starts Auto afresh: it probes a tier up.
            string up = s.Run("cost 3", "wait 2.1", "set Target FPS Fps72") + WaitFor(s, () => s.Engine.Governor!.Tier == 4, 20);
            // 1/72 s is about 0.013889 s, compared to five decimal places.
            Assert.Equal(1f / 72f, s.Engine.Perf.TargetInterval, 5);
            Assert.Contains("Auto: StepUp -> Quality (Headroom: trying Quality", up);
        }

        using var again = new HostSession(folder);
        // The new session in the same folder starts at the learned tier 4. Forgetting it stores -1
        // and returns to tier 3.
        Assert.Equal(4, again.Engine.Governor!.Tier);
        again.Run("open RealView/Auto Tuner", "press Forget Learned Tier");
        Assert.Equal(-1, Prefs.LastAutoTier.Value);
        Assert.Equal(3, again.Engine.Governor!.Tier);
    }

    [Fact]
    public void CustomGraphics_EachValueReachesTheRenderer_CopiesAndSlots_TextureSharpnessAndAnisotropic()
    {
        using var s = new HostSession();
        s.Run("open RealView", "set Quality Mode Custom", "open Custom Graphics");
        string all = s.Run("set Render Scale % 120", "set MSAA x8", "set SMAA High", "set Shadows Ultra", "set Shadow Cascades 4",
            "set Ambient Occlusion Medium", "set Reflections Low", "set Volumetrics High", "set Bloom Off",
            "set Detail Distance % 250", "set Foveation Narrow", "set Texture Sharpness 0.8", "set 16x Anisotropic on", "game");
        // Every Custom value shows up in the game report. Shadows Ultra gives 8192 px, and Detail
        // Distance 250% gives LOD bias 2.50.
        Assert.Contains("render scale 1.20, MSAA 8, post AA High, shadows 8192 px to 25 m in 4 cascades, " +
                        "ambient occlusion on (Medium) at strength 2, reflections 10 steps, volumetrics High, bloom off, " +
                        "LOD bias 2.50, foveation Narrow, anisotropic ForceEnable", all);
        // A texture sharpness of 0.8 becomes a mip bias of -0.8 on the counted textures, and 16x
        // anisotropic sets the global maximum to 16.
        Assert.Matches(@"texture mip bias -0\.8 on \d+\n", all);                   // every texture with a mip chain
        Assert.Equal(16, Texture.GlobalAnisotropicMax);

        string off = s.Run("set 16x Anisotropic off", "set Texture Sharpness 0", "game");
        // With both off, filtering is back to Enable, the mip bias is 0, and the global
        // anisotropic maximum is -1.
        Assert.Matches(@"anisotropic Enable, texture mip bias 0 on \d+\n", off);  // the game's own filtering and biases
        Assert.Equal(-1, Texture.GlobalAnisotropicMax);

        Assert.Contains("[Notification] RealView: Slot 2 is empty", s.Run("wait 1.6", "press Load Slot 2"));
        // Slot 1 keeps the 1.20 / x8 set through Copy My Game Settings, which brings back the
        // game's 1.00 / MSAA 2.
        s.Run("press Save to Slot 1");
        Assert.Contains("render scale 1.00, MSAA 2,", s.Run("press Copy My Game Settings", "game"));
        Assert.Contains("render scale 1.20, MSAA 8,", s.Run("press Load Slot 1", "game"));

        // Copying what is active under Quality puts Quality's 1.10 scale on the Custom page as
        // 110%.
        s.Run("back", "set Quality Mode Quality", "open Custom Graphics", "press Copy What's Active Now");
        Assert.Contains("Render Scale %: 110", s.Run("show"));
    }

    [Fact]
    public void ShadowsAndReflections_AddWhatTheModeLacks_TuneAmbientStrength_AndTheSmartBudgetPausesAndResumes()
    {
        using var s = new HostSession();
        // The test holds the shared asset and the HBAO component directly to check what the extras
        // write into them.
        var asset = GraphicsManager.CustomPipelineAsset;
        var hbao = GraphicsManager.MainVolumeProfile.components.OfType<HBAO>().First();
        s.Run("open RealView", "set Quality Mode Performance", "open Auto Tuner", "set Reaction Fast", "back", "open Shadows & Reflections");
        Assert.Equal(1024, asset.mainLightShadowmapResolution);

        s.Run("set Sharp Shadows on");
        // Sharp Shadows raises the resolution from 1024 to 4096 but leaves the 25 m distance, and
        // Far Shadows then doubles it to 50 m.
        Assert.Equal((4096, 25f), (asset.mainLightShadowmapResolution, asset.shadowDistance));
        s.Run("set Far Shadows on");
        Assert.Equal(50f, asset.shadowDistance);
        // Ambient Strength 1.5 gives strength 3, which is 1.5 times the 2 seen with ambient
        // shadows off. Reflections Full gives 20 steps against the 10 of Quality's own.
        string rows = s.Run("set Ambient Shadows Full", "set Ambient Strength 1.5", "set Reflections Full", "wait 0.6", "show");
        Assert.Contains("On: Reflections Full + Ambient Shadows Full", rows);
        Assert.Contains("Now: ambient shadows at strength 3.0, shadows to 50 m", rows);
        Assert.Contains("ambient occlusion on (Medium) at strength 3, reflections 20 steps", s.Run("game"));

        // Quality has its own ambient shadows and reflections: nothing is added, the strength goes back.
        s.Run("back", "set Quality Mode Quality", "open Shadows & Reflections");
        // Quality already has both effects, so the added strength and steps are dropped back to 2
        // and 10.
        Assert.Contains("This quality mode already has these effects", s.Run("wait 0.6", "show"));
        Assert.Contains("ambient occlusion on (Medium) at strength 2, reflections 10 steps", s.Run("game"));
        s.Run("back", "set Quality Mode Performance", "open Shadows & Reflections", "set Ambient Shadows Off");
        // Switching ambient shadows off and on moves the HBAO intensity between 2 and 3 in place.
        Assert.Equal(2f, hbao.GetAoIntensity());
        s.Run("set Ambient Shadows Full");
        Assert.Equal(3f, hbao.GetAoIntensity());
        Assert.Contains("[Dialog] Cost per frame", s.Run("press What Does It Cost?", "yes"));

        // Missed frames pause the ambient shadows first, then the reflections; headroom brings them back.
        string paused = s.Run("cost 20") + WaitFor(s, () => s.Engine.Extras!.Tier == 1, 15);
        Assert.Contains("Smart budget: StepDown -> Reflections Full", paused);
        Assert.False(GraphicsManager.CustomRendererData.rendererFeatures[GraphicsManager.HBAOFeature].isActive);
        Assert.Equal(2f, hbao.GetAoIntensity());
        Assert.True(asset.enableSSR);
        string partly = s.Run("wait 0.6", "show");
        Assert.Contains("Partly paused: Reflections Full", partly);
        Assert.Contains("Budget: Dropping frames: Reflections Full", partly);

        WaitFor(s, () => s.Engine.Extras!.Tier == 0, 10);
        // At extras tier 0, the reflections are paused too.
        Assert.False(asset.enableSSR);
        // With 3 ms frames there is headroom, and the reflections come back first at tier 1. The
        // 50 m shadow distance held throughout the pause.
        string back = s.Run("cost 3", "wait 0.6", "show") + WaitFor(s, () => s.Engine.Extras!.Tier == 1, 25);
        Assert.Contains("Paused to hold your frame rate", back);
        Assert.Contains("Smart budget: StepUp -> Reflections Full (Headroom", back);
        Assert.True(asset.enableSSR);
        Assert.Equal(50f, asset.shadowDistance);
    }

    [Fact]
    public void TheGamesOwnChanges_AreFollowed_HookedPassesWithinASecond_MenuButtonsNotified_LevelLoadsChecked()
    {
        using var s = new HostSession();
        s.Run("open RealView", "set Quality Mode Ultra");

        // The game's own refresh puts its values back (1.00, MSAA 2), and within about a second
        // the mod has reapplied Ultra's 1.30 and MSAA 4.
        Assert.Contains("render scale 1.00, MSAA 2,", s.Run("game RefreshQualitySettings"));
        Assert.Contains("render scale 1.30, MSAA 4,", s.Run("wait 1.1", "game"));

        // A change the mod is not told about is put right once the next level has loaded.
        s.Run("game SetRenderscale 100");
        Assert.Contains("render scale 1.00", s.Run("wait 1.1", "game"));
        Assert.Contains("render scale 1.30", s.Run("load Range", "wait 2.5", "game"));

        // The menu button's 1.10 shows at once with a notification, and the mod then returns to
        // 1.30 while the game keeps 110 as the player's saved value.
        string button = s.Run("game IncreaseRenderScale");
        Assert.Contains("[Notification] RealView: RealView is managing graphics", button);
        Assert.Contains("render scale 1.10", button);
        string after = s.Run("wait 1.1", "game");
        Assert.Contains("render scale 1.30", after);
        Assert.Contains("Saved settings: render scale 110", after);              // the player's own choice is kept
    }

    /// <summary>
    /// First throws if the output has no saved-settings line.
    /// </summary>
    private static string SavedLine(string output)
        => output.Split('\n').First(l => l.StartsWith("[Game] Saved settings:"));

    /// <summary>
    /// Only "[Game]" lines are kept, joined with newlines, so two reports can be compared whole.
    /// </summary>
    private static string GameLines(string output)
        => string.Join("\n", output.Split('\n').Where(l => l.StartsWith("[Game] ")));

    /// <summary>Lets the game run until the condition holds or the time is up; returns what was printed.</summary>
    private static string WaitFor(HostSession s, Func<bool> done, double seconds)
    {
        // Unlike Until, WaitFor does not fail on timeout: it returns whatever was printed, and the
        // caller's asserts decide. Each step runs "wait 0.25" of game time.
        var clock = Stopwatch.StartNew();
        var output = "";
        while (!done() && clock.Elapsed.TotalSeconds < seconds) output += s.Run("wait 0.25");
        return output;
    }
}
