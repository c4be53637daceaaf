/*
 * Checks CrashLog.Parse on log text and LastSession.Explain on a session marker plus a parsed
 * finding. Together they decide whether the last session ended badly and what headline and advice
 * to give.
 */
using RealView.Core;
using Xunit;

namespace RealView.Tests;

public class CrashLogTests
{
    [Fact]
    public void Parse_OutOfMemoryWins_ElseTheNativeFrameAfterTheLastCrash()
    {
        // 996147240 B divided by 1048576 is about 950.00004, so the message rounds it to 950 MB.
        var oom = CrashLog.Parse("Crash!!!\nCould not allocate memory: System out of memory!\nTrying to allocate: 996147240B with 16 alignment");
        Assert.Equal(new CrashFinding(CrashKind.OutOfMemory, "a 950 MB allocation failed"), oom);

        // The log holds two crash markers. The reported module is the one in parentheses from the
        // frame after the last marker, so old.dll from the earlier crash is ignored.
        var native = CrashLog.Parse("Crash!!!\n0x1 (old.dll)\nlater\nCrash!!!\nstack:\n0x2ba0280 (UnityPlayer) PlayerMain\n");
        Assert.Equal(new CrashFinding(CrashKind.NativeCrash, "UnityPlayer"), native);

        Assert.Equal(CrashFinding.None, CrashLog.Parse("a normal log\nQuit"));
    }

    [Fact]
    public void LastSession_SpeaksOnlyOfSessionsThatEndedBadly()
    {
        var clean = new SessionMarker { State = "clean" };
        var running = new SessionMarker { State = "running", Memory = MemoryLevel.Low, MemoryText = "1 GB free", TopApps = "Chrome" };

        // With no marker, or a clean marker and no finding, Explain gives null, meaning there is
        // nothing to say.
        Assert.Null(LastSession.Explain(null, null));
        Assert.Null(LastSession.Explain(clean, CrashFinding.None));

        // A marker still in the "running" state with no finding reads as a session that did not
        // close, and the advice names the marker's TopApps.
        var froze = LastSession.Explain(running, CrashFinding.None)!;
        Assert.Contains("did not close normally", froze.Headline);
        Assert.Equal("Close Chrome before playing.", froze.Advice);

        var oom = LastSession.Explain(clean, new CrashFinding(CrashKind.OutOfMemory, "a 950 MB allocation failed"))!;
        Assert.Contains("ran out of memory", oom.Headline);
        Assert.Equal("Close other big apps before playing.", oom.Advice);

        // A native crash after a clean close is reported in the headline without a popup.
        var closing = LastSession.Explain(clean, new CrashFinding(CrashKind.NativeCrash, "UnityPlayer"))!;
        Assert.False(closing.Popup);
        Assert.Contains("UnityPlayer", closing.Headline);
    }
}
