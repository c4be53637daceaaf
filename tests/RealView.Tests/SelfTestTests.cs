using System.Diagnostics;
using Xunit;

namespace RealView.Tests;

[Collection("host")]
public sealed class SelfTestTests
{
    [Fact]
    public void ArmedByItsFile_TheSelfTestRunsAsACoroutine_WritesItsResult_AndQuitsTheGame()
    {
        string folder = Directory.CreateTempSubdirectory("realview-").FullName;
        string dir = Path.Combine(folder, "UserData", "RealView");
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "selftest.txt"), new[] { "boot=0", "mechanics=false", "live=false", "quit=true" });

        using var s = new HostSession(folder);
        var clock = Stopwatch.StartNew();
        s.Run("wait 20");
        Assert.True(clock.Elapsed.TotalSeconds < 10, "Application.Quit did not end the frames");

        var lines = File.ReadAllLines(Path.Combine(dir, "selftest-result.txt"));
        Assert.EndsWith("self-test armed", lines[0]);
        Assert.Contains(lines, l => l.Contains("URP asset 'BONELAB URP Asset': renderScale 1.00"));
        Assert.Contains(lines, l => l.Contains("camera 'Head': hdr True"));
        Assert.EndsWith("RESULT passed 0, failed 0", lines[^2]);
        Assert.EndsWith("quitting", lines[^1]);
        Assert.Contains("[RealView] [SelfTest] RESULT passed 0, failed 0", s.Output);
    }
}
