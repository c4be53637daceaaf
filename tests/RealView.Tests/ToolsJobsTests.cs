/*
 * Plays the HUD, Live Stats and Tools pages in a host session. Frame costs set through commands or
 * FrameCostMs shape what the engine measures, and the tests then check both the text pages and the
 * TextMeshPro label in the scene. The Tools test also checks the global Prefs values and the saved
 * preferences file after Give Graphics Back and Reset.
 */
using BoneLib;
using Il2CppSLZ.Bonelab.SaveData;
using Il2CppTMPro;
using RealView.Core;
using RealView.Settings;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace RealView.Tests;

/// <summary>The HUD, Live Stats and Tools pages, played in the host.</summary>
[Collection("host")]
public sealed class ToolsJobsTests
{
    /// <summary>
    /// Finds the one active HUD label; SingleOrDefault throws if two are active, so a duplicate HUD
    /// fails the test.
    /// </summary>
    private static TextMeshPro? Hud()
        => UnityEngine.Object.FindObjectsOfType<TextMeshPro>().SingleOrDefault(t => t.gameObject.name == "RealView HUD" && t.gameObject.activeSelf);

    /// <summary>
    /// Positions match when they are within 0.01 units of each other, which is 1 cm at the meter
    /// scale shown in the HUD text.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.01f, $"{actual} is not at {expected}");

    [Fact]
    public void Hud_FloatsAtTheViewOrAWrist_WithItsSizeAndDetail_ShowingTheEnginesText()
    {
        using var s = new HostSession();
        Assert.Contains("[Game] No HUD in view.", s.Run("hud"));

        // A 40 ms cost followed by 11.11 ms gives the HUD a hitch to report before frames settle
        // at the 90 fps budget.
        string view = s.Run("open RealView/HUD", "set Position View", "cost 40", "wait 0.5", "cost 11.11", "wait 0.3", "hud");
        var head = Camera.main.transform;
        var label = Hud()!;
        // The view offset is 0.9 forward, 0.22 up and 0.28 left; its length is √(0.81 + 0.0484 +
        // 0.0784) ≈ 0.968, which the text shows as 0.97 m.
        Near(head.position + head.forward * 0.9f + head.up * 0.22f - head.right * 0.28f, label.transform.position);
        Assert.Equal(0.32f, label.fontSize, 3);
        Assert.Matches(@"\[Game\] RealView HUD at .*, 0\.97 m from the eyes, text size 0\.32:\n" +
                       @"  \| RealView  \d+ / 90 fps\n  \| 1% low \d+  ·  \d+\.\d ms\n  \| Auto \([^)]*\)\n  \| Hitches/min \d+  ·  last: \w+", view);
        Assert.StartsWith("<b>RealView</b>  <color=#", label.text);

        // Bigger and minimal: the next refresh, a quarter of a second on, shows only the frame rate.
        s.Run("set Size 2", "set Detail Minimal", "wait 0.3");
        // Size 2 doubles the 0.32 text size to 0.64.
        Assert.Equal(0.64f, label.fontSize, 3);
        Assert.Matches(@"^<b>RealView</b>  <color=#\w+>\d+</color> / 90 fps$", label.text);

        s.Run("set Position LeftWrist", "wait 0.6");
        // On the wrist the label sits 0.07 along the hand's up axis, and its text size reads 0.32.
        Near(Player.LeftHand.transform.position + Player.LeftHand.transform.up * 0.07f, label.transform.position);
        Assert.Equal(0.32f, label.fontSize, 3);

        s.Run("set Position Off");
        Assert.Null(Hud());
    }

    [Fact]
    public void LiveStats_ShowMeasuredFigures_AndResetStatsClearsThem()
    {
        using var s = new HostSession();
        // A 30 ms cost is about 2.7 times the 11.1 ms budget, above the 2× hitch line, so hitches,
        // causes and dropped frames all come out non-zero.
        string stats = s.Run("open RealView/Live Stats", "cost 30", "wait 1.5", "show");
        var perf = s.Engine.Perf;
        Assert.InRange(perf.Frames.AverageMs(1f), 29f, 40f);
        Assert.Matches(@"  FPS \d+\.\d / 90\n  1% low \d+\n  Frame 3\d\.\d ms \(budget 11\.1\)\n  GPU time not reported by headset\n" +
                       @"  Refresh 90 Hz\n  Auto \([^)]*\)\n  Hitches/min [1-9]\d*\n  Causes: \w+ [1-9]\d*.*\n" +
                       @"  GC: Scheduled \(384 MB budget\), last \d+ ms\n  Game logs \d+(\.\d)?/s, \d+ blocked\n  Dropped frames [1-9][\d,]*\n" +
                       @"  Memory \w+: \d+\.\d GB free · \d+% used\n  BONELAB \d+\.\d GB · .* · peak \d+\.\d GB\n", stats);

        // The cost returns to the budget before the reset, so the frames measured afterwards fall
        // in the 10–19.9 ms range that the pattern below expects.
        s.Host.FrameCostMs = 1000.0 / 90.0;
        s.Host.Execute("press Reset stats");
        Assert.Equal(0, perf.Frames.Count);
        Assert.Equal(0f, perf.Stutters.PerMinute(Time.unscaledTime, 60f));
        Assert.Matches(@"  FPS \d+\.\d / 90\n  1% low \d+\n  Frame 1\d\.\d ms", s.Run("wait 0.6", "show"));
        Assert.True(perf.Frames.Count > 0);
    }

    [Fact]
    public void Tools_NotificationsGiveBackDiagnosticsAndReset_DoWhatTheySay()
    {
        using var s = new HostSession();
        // With notifications off, no popup line appears, but the full diagnostics text still
        // reaches the log.
        string silent = s.Run("open RealView/Tools", "set Notifications off", "press Write Diagnostics To Log");
        Assert.DoesNotContain("[Notification", silent);
        foreach (var line in new[]
                 {
                     "RealView 1.3.0 diagnostics\nMode Auto (", "\nEngine: URP render scale", "\nApplied: v1;", "\nGame settings: v1;",
                     "\nRefresh 90 Hz", "\nGC: Scheduled (384 MB budget), manual collections", "\nMemory ", "\nBONELAB ",
                     "\nSmart Cleaner on", "\nLevel loads seen 2", "\nSharpen ", "\nShadows & Reflections: ", "\nLast session: ",
                     "\nLoading priority BelowNormal, upload 2 ms / 128 MB", "\nLog handler active", "\nBroken scripts: 0 found",
                 })
            Assert.Contains(line, silent);
        Assert.Contains("[Notification] RealView: Diagnostics written to the MelonLoader log",
            s.Run("set Notifications on", "press Write Diagnostics To Log"));

        // Give Graphics Back To Game: Quality Mode Off, and the renderer runs the game's own settings.
        s.Run("open RealView", "set Quality Mode Quality", "press Tools/Give Graphics Back To Game");
        Assert.Equal(QualityMode.Off, Prefs.Mode.Value);
        Assert.False(s.Engine.Graphics.Managing);
        Assert.Equal(GraphicsManager.graphicsSettings.MSAA, UniversalRenderPipeline.asset.msaaSampleCount);
        // The game stores render scale as a percent, while the URP asset takes a fraction, so 100
        // becomes 1.00.
        Assert.Equal(GraphicsManager.graphicsSettings.RenderScale / 100f, UniversalRenderPipeline.asset.renderScale, 3);

        // Reset asks first; no leaves everything, yes puts back the defaults with Custom from the game.
        s.Run("open RealView/Custom Graphics", "set Render Scale % 130", "open RealView/Smoothness", "set Smoothing Max");
        Assert.Contains("[Dialog] Reset RealView?: All RealView settings go back to defaults. (yes/no)",
            s.Run("press RealView/Tools/Reset RealView Settings", "no"));
        // Answering no leaves Mode Off, Max smoothing and 130 % all in place.
        Assert.Equal((QualityMode.Off, SmoothLevel.Max, 130), (Prefs.Mode.Value, Prefs.Smoothing.Value, Prefs.RenderScale.Value));

        s.Run("press Reset RealView Settings", "yes");
        Assert.Equal((QualityMode.Auto, SmoothLevel.Smooth, true), (Prefs.Mode.Value, Prefs.Smoothing.Value, Prefs.Notifications.Value));
        // After yes, Render Scale takes the game's own value, which the saved file and the Custom
        // Graphics page then show as 100.
        Assert.Equal(GraphicsManager.graphicsSettings.RenderScale, Prefs.RenderScale.Value);
        Assert.True(Prefs.CustomInitialized.Value);
        Assert.NotNull(s.Engine.Governor);
        Assert.True(s.Engine.Graphics.Managing);
        Assert.Equal("Scheduled (384 MB budget)", s.Engine.Smooth.GcStatus);
        string saved = File.ReadAllText(Path.Combine(s.Folder, "UserData/MelonPreferences.cfg"));
        Assert.Contains("Mode = \"Auto\"", saved);
        Assert.Contains("RenderScale = 100", saved);
        Assert.Contains("  Render Scale %: 100\n", s.Run("open RealView/Custom Graphics"));
    }
}
