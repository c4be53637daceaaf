/*
 * Checks that a slow frame gets the first cause that fits in a fixed order, and that the stutter
 * log keeps only its newest entries when counting rates and causes.
 */
using RealView.Core;
using Xunit;

namespace RealView.Tests;

public class StutterTests
{
    const float Target = 1f / 90f;

    /// <summary>
    /// Frame length is given in multiples of the 90 Hz budget, and modShare is the fraction of that
    /// frame spent in mod code; for example, 2.5 frames at 0.5 gives 2.5 × 11.1 × 0.5 ≈ 13.9 ms.
    /// </summary>
    static StutterCause Classify(float frames, bool loading = false, bool setting = false, bool unityGc = false,
        bool netGc = false, float modShare = 0f, int logs = 0)
    {
        var facts = new FrameFacts
        {
            DeltaTime = frames * Target, Target = Target, Loading = loading, SettingChanged = setting,
            UnityGc = unityGc, DotNetGc = netGc, ModMs = modShare * frames * Target * 1000f, LogCount = logs,
        };
        return StutterClassifier.Classify(in facts);
    }

    [Fact]
    public void AHitchIsTwiceTheBudget_AndGetsTheFirstCauseThatFits()
    {
        // At 1.9 budgets the frame is below the 2× hitch line, so no cause is given whatever the
        // flags say.
        Assert.Equal(StutterCause.None, Classify(1.9f, loading: true, unityGc: true, logs: 100));
        Assert.Equal(StutterCause.Loading, Classify(2.5f, loading: true, setting: true, unityGc: true));
        Assert.Equal(StutterCause.SettingChange, Classify(2.5f, setting: true, unityGc: true));
        Assert.Equal(StutterCause.GameGc, Classify(2.5f, unityGc: true, netGc: true));
        // A .NET collection with no Unity collection is blamed on mods when mod code took 0.9 of
        // the frame.
        Assert.Equal(StutterCause.ModGc, Classify(2.5f, netGc: true, modShare: 0.9f));
        Assert.Equal(StutterCause.ModCode, Classify(2.5f, modShare: 0.5f, logs: 100));
        // With mod code at 0.1 of the frame, 100 logs make the stutter log spam, while 3 logs
        // leave it Unknown.
        Assert.Equal(StutterCause.LogSpam, Classify(2.5f, modShare: 0.1f, logs: 100));
        Assert.Equal(StutterCause.Unknown, Classify(2.5f, modShare: 0.1f, logs: 3));
    }

    [Fact]
    public void Log_KeepsTheNewestInItsRing_AndCountsPerMinuteAndPerCause()
    {
        // With capacity 3, the fourth Add pushes out the oldest entry.
        var log = new StutterLog(3);
        log.Add(StutterCause.GameGc, 10f);   // pushed out by the fourth
        log.Add(StutterCause.GameGc, 50f);
        log.Add(StutterCause.LogSpam, 55f);
        log.Add(StutterCause.Unknown, 58f);

        // At time 60, all three kept entries fall in a 60 s window, giving 3 per minute; a 10 s
        // window holds two of them, so 2 × 6 = 12 per minute.
        Assert.Equal(3f, log.PerMinute(60f, 60f));
        Assert.Equal(12f, log.PerMinute(60f, 10f));
        Assert.Equal(new Dictionary<StutterCause, int> { [StutterCause.GameGc] = 1, [StutterCause.LogSpam] = 1, [StutterCause.Unknown] = 1 },
            log.Count(60f, 60f));

        log.Clear();
        Assert.Equal(0f, log.PerMinute(60f, 60f));
    }
}
