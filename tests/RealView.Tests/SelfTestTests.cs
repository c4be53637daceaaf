using System.Diagnostics;
using RealView.Core;
using RealView.Settings;
using Xunit;

namespace RealView.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so host sessions never overlap.
/// </summary>
[Collection("host")]
public sealed class SelfTestTests
{
    [Fact]
    public void ArmedByItsFile_TheSelfTestRunsAsACoroutine_WritesItsResult_AndQuitsTheGame()
    {
        // With no checks enabled the expected tally is 0 passed, 0 failed, and quit=true ends the
        // game afterwards.
        string dir = Arm(out string folder, "boot=0", "mechanics=false", "live=false", "quit=true");

        using var s = new HostSession(folder);
        var clock = Stopwatch.StartNew();
        // If Quit failed, the host would play out the whole wait, and the 10-second bound catches
        // that.
        s.Run("wait 20");
        Assert.True(clock.Elapsed.TotalSeconds < 10, "Application.Quit did not end the frames");

        var lines = File.ReadAllLines(Path.Combine(dir, "selftest-result.txt"));
        Assert.EndsWith("self-test armed", lines[0]);
        Assert.Contains(lines, l => l.Contains("URP asset 'BONELAB URP Asset': renderScale 1.00"));
        Assert.Contains(lines, l => l.Contains("camera 'Head': hdr True"));
        // The result line is next to last; the quitting line is always the final one.
        Assert.EndsWith("RESULT passed 0, failed 0", lines[^2]);
        Assert.EndsWith("quitting", lines[^1]);
        Assert.Contains("[RealView] [SelfTest] RESULT passed 0, failed 0", s.Output);
    }

    // The game streams the loading screen as a level of its own before the asked-for level.
    [Fact]
    public void SecondLevel_ItsLoadingScreenCountsAsALoad_AndTheLevelIsScanned()
    {
        string dir = Arm(out string folder, "boot=1", "mechanics=false", "live=false", "level2=host.level.museum", "quit=true");

        using var s = new HostSession(folder);
        s.Run("wait 60");

        var lines = File.ReadAllLines(Path.Combine(dir, "selftest-result.txt"));
        Assert.Contains(lines, l => l.Contains("PASS the next level's loading screen is noticed :: stream Loading Screen"));
        Assert.Contains(lines, l => l.Contains("PASS the second level loaded :: stream Museum"));
        // The total of 4 passes includes the loading screen counted as a load of its own.
        Assert.EndsWith("RESULT passed 4, failed 0", lines[^2]);
    }

    // The level asked for in the file is waited for from the moment it starts loading.
    [Fact]
    public void FirstLevel_PassesAsLoadedOnlyOnceTheLevelIsIn()
    {
        Arm(out string folder, "boot=1", "level=host.level.range", "mechanics=false", "live=false", "quit=true");

        using var s = new HostSession(folder);
        s.Run("wait 40");

        int loaded = s.Output.IndexOf("[Game] Range loaded.");
        // InRange also demands loaded >= 0, so the game's own loaded line must exist and come
        // before the PASS.
        Assert.InRange(loaded, 0, s.Output.IndexOf("PASS level loaded"));
        Assert.Contains("RESULT passed 1, failed 0", s.Output);
    }

    // A second level still loading when its time is up: the player's own settings are put back all the same.
    [Fact]
    public void SecondLevelStillLoadingAtItsTimeout_ThePlayersSettingsArePutBack()
    {
        Arm(out string folder, "boot=1", "realism=true", "mechanics=false", "live=false",
            "level2=host.level.museum", "leveltimeout=0", "quit=true");

        using var s = new HostSession(folder);
        // leveltimeout=0 makes the second level fail at once. The 20000-frame bound keeps a
        // missing FAIL line from hanging the test.
        for (int i = 0; i < 20000 && !s.Output.Contains("FAIL the second level loaded"); i++) s.Host.Frame();
        // The level's own streaming then stalls past the wait for the cleaner's scan.
        s.Run("wait 0.3");
        // One 41-second frame stalls streaming past the cleaner's wait. The frame cost then goes
        // back to 1000/90, a normal 90 fps frame.
        s.Host.FrameCostMs = 41000;
        s.Host.Frame();
        s.Host.FrameCostMs = 1000.0 / 90.0;
        s.Run("wait 30");

        Assert.Contains("RESULT passed", s.Output);
        // realism=true let the self-test change these settings; even after the timeout and the
        // stall they read back as the player's own values.
        Assert.Equal((QualityMode.Auto, false, Extra.Off), (Prefs.Mode.Value, Prefs.SharpShadows.Value, Prefs.AmbientShadows.Value));
    }

    // A fresh game folder whose selftest.txt holds these lines; returns its UserData/RealView.
    private static string Arm(out string folder, params string[] lines)
    {
        // Each test gets a fresh temporary game folder, so no earlier run's settings or records
        // leak in.
        folder = Directory.CreateTempSubdirectory("realview-").FullName;
        string dir = Path.Combine(folder, "UserData", "RealView");
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "selftest.txt"), lines);
        return dir;
    }
}
