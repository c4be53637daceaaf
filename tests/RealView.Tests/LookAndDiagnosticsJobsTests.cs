/*
 * Plays RealView's look, sharpen and diagnostics tools through a HostSession, sending prompt
 * commands and checking what they print, the URP volume and pipeline state they leave, and the
 * files they write. NoisyTestMod is loaded as the player's other mod for several tests. It gives
 * the log shield, the broken script guard and the lag finder something to find: a log line every
 * frame, a timed update with a Harmony postfix, and a script that throws every frame. One test
 * also launches the host as a separate process, to check the log shield's fallback when its
 * handler is refused.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using MelonLoader;
using RealView.Game;
using RealView.Settings;
using RealView.Tests;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

// The player's other mod, found by the host's loader as it finds any mod.
[assembly: MelonInfo(typeof(NoisyTestMod), "NoisyTestMod", "1.0.0", "tests")]

namespace RealView.Tests;

/// <summary>
/// Another mod the player has: it logs a line every frame, spends a little frame time in its update
/// and in a Harmony patch of its own, and leaves a script that throws every frame.
/// </summary>
public sealed class NoisyTestMod : MelonMod
{
    /// <summary>
    /// Runs once when the loader starts the mod: it places the throwing script in the scene, then
    /// patches Work so that AfterWork runs after every call to it.
    /// </summary>
    public override void OnInitializeMelon()
    {
        new GameObject("Noisy Spinner").AddComponent<NoisyScript>();
        HarmonyInstance.Patch(typeof(NoisyTestMod).GetMethod(nameof(Work)),
            postfix: new HarmonyMethod(typeof(NoisyTestMod).GetMethod(nameof(AfterWork))));
    }

    /// <summary>
    /// Each frame it logs one line and spends about 0.2 ms in Work plus about 0.1 ms in the
    /// postfix.
    /// </summary>
    public override void OnUpdate()
    {
        UnityEngine.Debug.Log("NoisyTestMod: tick");
        Work();
    }

    /// <summary>
    /// NoInlining keeps Work a real call, so the Harmony postfix patched onto it actually runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Work() => Spin(0.2);

    public static void AfterWork() => Spin(0.1);

    /// <summary>
    /// Busy-waits on a stopwatch until ms milliseconds have passed, so each call costs about that
    /// much time on the calling thread.
    /// </summary>
    private static void Spin(double ms)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalMilliseconds < ms) { }
    }
}

public sealed class NoisyScript : MonoBehaviour
{
    /// <summary>
    /// Throws on every frame, which gives the guard a script to find and the log a stream of
    /// exceptions.
    /// </summary>
    private void Update() => throw new InvalidOperationException("Noisy target is missing");
}

/// <summary>
/// Tests in one xUnit collection run one at a time. A HostSession changes the working folder,
/// Console.Out and the game's statics, so two sessions must never overlap.
/// </summary>
[Collection("host")]
public sealed class LookAndDiagnosticsJobsTests
{
    /// <summary>
    /// Returns the single component of type T in the volume's shared profile; Single throws if
    /// there is none or more than one.
    /// </summary>
    private static T Part<T>(Volume volume) where T : VolumeComponent
        => volume.sharedProfile.components.OfType<T>().Single();

    [Fact]
    public void LookAndColor_PresetsSetTheLookVolume_OffDisables_SlidersGoCustom_AndTheLookFollowsALevelLoad()
    {
        using var s = new HostSession();
        s.Run("open RealView/Look & Color", "set Preset Vivid", "set Strength 0.5");
        var volume = UnityEngine.Object.FindObjectsOfType<Volume>().Single(v => v.name == "RealView Look");
        var color = Part<ColorAdjustments>(volume);
        var white = Part<WhiteBalance>(volume);
        var tonemap = Part<Tonemapping>(volume);
        var vignette = Part<Vignette>(volume);
        Assert.True(volume.enabled);
        Assert.Equal(500f, volume.priority);
        // The Strength slider is what sets the volume's weight, so 0.5 here comes from the command
        // above.
        Assert.Equal(0.5f, volume.weight);
        Assert.Equal((0.10f, 18f, 22f, 2f), (color.postExposure.value, color.contrast.value, color.saturation.value, white.temperature.value));
        Assert.True(color.contrast.overrideState);
        Assert.False(tonemap.active); // Vivid keeps the level's tonemapping
        Assert.False(vignette.active);

        s.Run("set Preset Cinematic");
        Assert.Equal((16f, -8f, 0.22f), (color.contrast.value, color.saturation.value, vignette.intensity.value));
        Assert.True(tonemap.active && tonemap.mode.overrideState);
        Assert.Equal(TonemappingMode.ACES, tonemap.mode.value);

        s.Run("set Preset Off");
        Assert.False(volume.enabled);

        // Moving a slider after choosing a preset switches the preset to Custom and saves that
        // choice.
        Assert.Contains("Preset: Custom", s.Run("set Preset Warm", "set Contrast 30", "show"));
        Assert.Equal(LookPreset.Custom, Prefs.Look.Value);
        Assert.Equal(30f, color.contrast.value);
        Assert.False(tonemap.active);
        s.Run("set Tonemapper Neutral");
        Assert.True(tonemap.active);
        Assert.Equal(TonemappingMode.Neutral, tonemap.mode.value);

        // The next level's camera reads its volumes from layer 5: the look moves there and stays on.
        Camera.main.GetUniversalAdditionalCameraData().volumeLayerMask = new LayerMask { value = 1 << 5 };
        // The host keeps loading over several frames, so frames are pumped until Loading is false
        // before the volume is checked.
        s.Run("load Range");
        while (s.Host.Loading) s.Host.Frame();
        Assert.Equal(5, volume.gameObject.layer);
        Assert.True(volume.enabled);
        // The custom contrast, the tonemapper and the strength all carry over into the new level.
        Assert.Equal((30f, TonemappingMode.Neutral, 0.5f), (color.contrast.value, tonemap.mode.value, volume.weight));
    }

    [Fact]
    public void Sharpen_TrialAsksInADialog_NoPutsThePipelineBack_YesKeepsItSaved_StrengthSharpens_QuitRestores()
    {
        using var s = new HostSession();
        var asset = UniversalRenderPipeline.asset;
        // Records the pipeline's own upscaling filter and FSR sharpness settings, so the test can
        // later check that they are put back exactly.
        var game = (asset.upscalingFilter, asset.fsrOverrideSharpness, asset.fsrSharpness);

        // Switching Sharpen on starts a trial: FSR with sharpness 0.8 is applied at once, but the
        // saved pref stays false until the dialog is answered.
        string on = s.Run("open RealView/Look & Color", "set Sharpen (experimental) on");
        Assert.Contains("[Dialog] Sharpen is on", on);
        Assert.True(s.Engine.Sharpen.OnTrial);
        Assert.False(Prefs.Sharpen.Value);
        Assert.Equal((UpscalingFilterSelection.FSR, true, 0.8f), (asset.upscalingFilter, asset.fsrOverrideSharpness, asset.fsrSharpness));

        // Answering no ends the trial and puts back the recorded pipeline values.
        s.Run("no");
        Assert.False(s.Engine.Sharpen.Wanted);
        Assert.Equal(game, (asset.upscalingFilter, asset.fsrOverrideSharpness, asset.fsrSharpness));

        // Answering yes ends the trial and saves the pref as true.
        s.Run("set Sharpen (experimental) on", "yes");
        Assert.True(Prefs.Sharpen.Value);
        Assert.False(s.Engine.Sharpen.OnTrial);
        s.Run("set Sharpen Strength 0.5");
        Assert.Equal((UpscalingFilterSelection.FSR, 0.5f), (asset.upscalingFilter, asset.fsrSharpness));

        // On quit the pipeline gets the game's values back, while the saved config file keeps
        // Sharpen on for the next start.
        s.Quit();
        Assert.Equal(game, (asset.upscalingFilter, asset.fsrOverrideSharpness, asset.fsrSharpness));
        Assert.Contains("Sharpen = true", File.ReadAllText(Path.Combine(s.Folder, "UserData/MelonPreferences.cfg")));
    }

    [Fact]
    public void LogSpamShield_LetsABurstThroughAWindowThenSummarises_FillsItsRows_StripsStackTraces_AndFallsBackToErrorsOnly()
    {
        using (var s = new HostSession(null, typeof(NoisyTestMod).Assembly))
        {
            // With the shield running from the start, stack traces are already off for plain log
            // lines.
            Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Log));
            string spam = s.Run("open RealView/Log Shield", "wait 10.5");
            Assert.Matches(@"\[Unity\] NoisyTestMod: tick  \[RealView: \d+ similar messages hidden\]", spam);
            // Five lines a ten-second window; the game has run two windows.
            int shown = Regex.Matches(s.Output, @"\[Unity\] NoisyTestMod: tick").Count;
            // The range allows for where the window edges fall within the 10.5 s wait.
            Assert.InRange(shown, 6, 10);
            string page = s.Run("show");
            var blocked = Regex.Match(page, @"Blocked ([\d,]+) of ([\d,]+) log lines");
            // The mod logs every frame, so in 10.5 s far more than 500 lines are blocked.
            Assert.True(int.Parse(blocked.Groups[1].Value.Replace(",", "")) > 500, page);
            Assert.Matches(@"Game logs now [1-9]\d*(\.\d)?/s", page);
            Assert.Matches(@"[\d,]+× NoisyTestMod: tick", page);

            s.Run("back", "open Smoothness", "set Log Spam Shield off");
            // With the shield off, plain log lines get ScriptOnly stack traces again.
            Assert.Equal(StackTraceLogType.ScriptOnly, Application.GetStackTraceLogType(LogType.Log));
        }

        // A game whose Il2CppInterop refuses RealView's handler, started as a player starts the host.
        string folder = Directory.CreateTempSubdirectory("realview-").FullName;
        // The flag makes this host refuse the log handler; the commands are piped to its input as
        // a player would type them.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" --refuse-injection")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var host = Process.Start(start)!;
        host.StandardInput.Write("open RealView/Log Shield\nwait 0.6\nshow\nquit\n");
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        // Waits at most 30 s for the host to quit, so a hung process fails the test instead of
        // stalling it.
        Assert.True(host.WaitForExit(30_000));
        Assert.Contains("Could not install RealView's log handler", output);
        Assert.Contains("Log Spam Shield: only errors are logged instead.", output);
        Assert.Contains("(errors-only mode)", output);
    }

    [Fact]
    public void BrokenScriptGuard_FindsAndSilencesAThrowingScript_SwitchesItOffButNeverTheRigs_AndTurnsItBackOn()
    {
        using var s = new HostSession(null, typeof(NoisyTestMod).Assembly);
        // The guard reports the spinner's script on its own, before any of its options are
        // changed.
        Assert.Contains("[Notification] RealView: Found broken NoisyScript on Noisy Spinner", s.Run("wait 1.5"));

        s.Run("open RealView/Smoothness", "set Log Spam Shield off", "set Switch Off Broken Scripts on");
        // The other mod leaves another broken script in the level, and one on the player's rig.
        var crate = new GameObject("Noisy Crate").AddComponent<NoisyScript>();
        var gadget = new GameObject("Noisy Gadget");
        gadget.transform.SetParent(BoneLib.Player.RigManager.transform);
        var onRig = gadget.AddComponent<NoisyScript>();
        // The wait gives the guard time to find both new throwing scripts.
        string found = s.Run("wait 1.6");
        Assert.Contains("Broken Script Guard: switched off NoisyScript on 'Noisy Crate'", found);
        Assert.Contains("[Notification] RealView: Switched off broken NoisyScript on Noisy Crate", found);
        Assert.False(crate.enabled);
        Assert.True(onRig.enabled);
        // A script under the player's rig is marked Protected and left enabled even though it
        // throws.
        Assert.True(ScriptGuard.Scripts.Single(x => x.Behaviour == onRig).Protected);

        // Found scripts' errors are no longer logged, even with the spam shield off.
        string page = s.Run("back", "open Log Shield", "wait 0.6", "show");
        Assert.DoesNotContain("Exception: Noisy target is missing", page);
        Assert.Contains("NoisyScript · Noisy Crate · off", page);
        // The spinner was found before switching off was turned on, so it is only silenced, while
        // the crate's script is off.
        Assert.Contains("NoisyScript · Noisy Spinner · silenced", page);
        // Pressing a row shows that script's error text in a dialog, which no then closes.
        Assert.Contains("Noisy target is missing", s.Run("press NoisyScript · Noisy Crate", "no"));

        // Only the crate's script was switched off, so one script is turned back on.
        Assert.Contains("Turned 1 script(s) back on", s.Run("wait 1", "press Turn Broken Scripts Back On"));
        Assert.True(crate.enabled);
    }

    [Fact]
    public void LagFinder_TimesTheOtherModsCallbacksPatchesAndScripts_RanksThem_StopUnpatches_ResetAndReport()
    {
        // With no other mod loaded there is nothing to time, and Start says so.
        using (var bare = new HostSession())
            Assert.Contains("Lag Finder: no mod update loops found", bare.Run("wait 1.5", "open RealView/Lag Finder", "press Start"));

        using var s = new HostSession(null, typeof(NoisyTestMod).Assembly);
        // Quick mode times only the mod's update callback; deep mode below adds its patch and its
        // scripts, which gives 3 in total.
        Assert.Contains("Lag Finder starting (quick): 1 mod callbacks to time.", s.Run("open RealView/Lag Finder", "press Start", "wait 1"));
        // One frame of the mod costs about 0.3 ms (0.2 ms in Work and 0.1 ms in the postfix), and
        // the pattern accepts anything from 0.10 to 0.99 ms.
        Assert.Matches(@"1\. NoisyTestMod 0\.[1-9]\d ms", s.Run("show"));

        Assert.Contains("Lag Finder starting (deep): 3 mod callbacks to time.", s.Run("set Deep Scan on", "press Start", "wait 1"));
        string details = s.Run("press 1.", "yes");
        Assert.Matches(@"\[Dialog\] NoisyTestMod: Avg 0\.[1-9]\d ms", details);
        Assert.Matches(@"OnUpdate: 0\.[1-9]\d ms", details);
        Assert.Matches(@"Patch postfix: NoisyTestMod\.Work: 0\.[0-9]\d ms", details);
        Assert.Contains("NoisyScript.Update", details);

        s.Run("press Save Report File");
        // Single also proves that exactly one report file was written.
        string report = File.ReadAllText(Directory.GetFiles(Path.Combine(s.Folder, "UserData/RealView"), "LagReport_*.txt").Single());
        Assert.Contains("Mode: deep", report);
        Assert.Contains("Patch postfix: NoisyTestMod.Work", report);

        s.Run("press Stop");
        // Stop must remove every Harmony patch owned by the lag finder's id, while the other mod's
        // patch stays.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners), o => o == "Evteno.RealView.LagFinder");
        Assert.Contains("Stopped (last results below)", s.Run("wait 0.6", "show"));
        // Reset clears the results, so the page goes back to its starting hint.
        Assert.Contains("Press Start, then play for a minute", s.Run("press Reset Numbers", "wait 0.6", "show"));
    }
}
