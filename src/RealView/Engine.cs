using System;
using System.Linq;
using System.Reflection;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using RealView.Core;
using RealView.Game;
using RealView.Settings;
using RealView.UI;
using UnityEngine;
using SaveGraphics = Il2CppSLZ.Bonelab.SaveData.GraphicsManager;

namespace RealView;

/// <summary>
/// Owns the pieces and the update order.
/// </summary>
internal sealed class Engine
{
    private readonly Harmony _harmony;
    private bool _started;
    private bool _shutdown;
    private float _startupRetryAt;
    private int _startupFailures;
    private bool _menuRetry;
    private float _nextLevelPoll;

    public static Engine? Instance { get; private set; }

    public RealViewMenu? Menu { get; private set; }

    /// <summary>Quality level we asked for. Null unless Quality Mode is Auto.</summary>
    public AutoGovernor? Governor { get; private set; }

    /// <summary>Realistic-rendering level, with its own budget. Null when there is nothing to pause.</summary>
    public AutoGovernor? Extras { get; private set; }

    public readonly GraphicsController Graphics = new();
    public readonly SmoothController Smooth = new();
    public readonly LookController Look = new();
    public readonly PerfMonitor Perf = new();
    public readonly Hud Hud = new();
    public readonly MemoryGuard Memory = new();
    public readonly Cleaner Cleaner = new();
    public readonly SharpenController Sharpen = new();
    public readonly LevelWatch Levels = new();

    /// <summary>Reason text for the last automatic change. Shown in the menu.</summary>
    public string LastAutoChange { get; private set; } = "";

    /// <summary>The profile our base quality is derived from, so a realism change can improve it in place.</summary>
    public GraphicsProfile? ActiveBase { get; private set; }

    /// <summary>The realistic-rendering settings chosen in the menu.</summary>
    public RealismSettings Realism { get; private set; } = new();

    /// <summary>Reason text for the last automatic change to the extras. Shown in the menu.</summary>
    public string LastExtrasChange { get; private set; } = "";

    /// <summary>Where the next realism level moves a frame, recorded from the last real change.</summary>
    private readonly ExtrasFit _extrasFit = new();

    public Engine(Harmony harmony)
    {
        _harmony = harmony;
        // The static Harmony hooks reach the engine through Instance. Before it is set they do
        // nothing.
        Instance = this;
    }

    public bool Started => _started;

    // ------------------------------------------------------------------
    // Startup
    // ------------------------------------------------------------------

    public void Initialize()
    {
        Prefs.Init();
        Log.Msg($"RealView {RealViewMod.Version} loading. Mode {Prefs.Mode.Value}, smoothing {Prefs.Smoothing.Value}.");

        BoneLib.Hooking.OnMarrowGameStarted += TryStartup;
        BoneLib.Hooking.OnLevelLoading += _ => Log.Soft("Level loading", OnLevelLoading);
        Levels.Loading += () => Log.Soft("Level loading", OnLevelLoading);
        BoneLib.Hooking.OnLevelLoaded += _ => Log.Soft("Level loaded", OnLevelLoaded);

        // When the scene is ready but the player spawn was not reported, finish the same work
        // OnLevelLoaded would have, once, and say what we did.
        Levels.LoadedFallback += () => Log.Soft("Level loaded", () =>
        {
            if (!Smooth.Loading) return;
            Log.Msg("The level finished loading but the player spawn was not reported; carrying on as loaded.");
            OnLevelLoaded();
        });
        BoneLib.Hooking.OnSwitchAvatarPostfix += _ => Log.Soft("Avatar", () => Graphics.OnAvatarChanged());

        ScriptGuard.Notify += Notify;

        Perf.WindowCompleted += OnWindow;
        Memory.Alert += Alert;
        Memory.PressureChanged += OnMemoryPressure;
        Memory.EmergencyClean += Smooth.TrimModHeap;
        Cleaner.Cleaned += Notify;
        Sharpen.TrialExpired += () =>
        {
            Menu?.SyncAll();
            Notify("Sharpen switched off (not confirmed)");
        };
        Cleaner.DeepClean += Smooth.ReleaseUnusedAssets;

        // Finish off last session's record and mark that this one is running.
        Log.Try("Session watch", SessionWatch.Begin);

        Log.Try("Game hooks", PatchGame);
        Log.Try("Smart Cleaner hook", () => Cleaner.Patch(_harmony));

        // Proof that the mod is actually changing something in this copy of the game.
        Log.Try("Self-test", () => SelfTest.Begin(this));

        // Capture the game's smoothing state before applying anything.
        Log.Try("Smoothing", () =>
        {
            Smooth.Capture();
            ApplySmoothing();
        });
    }

    /// <summary>Build the menu once BoneMenu is available. May be called again from Update.</summary>
    public void BuildMenu()
    {
        if (Menu != null) return;
        if (BoneMenu.Page.Root == null)
        {
            _menuRetry = true;
            return;
        }
        // The flag is cleared before building, so Update stops calling BuildMenu once BoneMenu has
        // a root.
        _menuRetry = false;
        Log.Try("Menu", () =>
        {
            Menu = new RealViewMenu(this);
            Menu.Build();
        });
    }

    /// <summary>Applies smoothing and the log shield from the settings.</summary>
    public void ApplySmoothing()
    {
        Smooth.Apply();

        // The shield and the script guard work only with smoothing on. SwitchOffBroken and max are
        // passed through as they are.
        bool on = Prefs.Smoothing.Value != SmoothLevel.Off;
        bool max = Prefs.Smoothing.Value == SmoothLevel.Max;
        LogShield.Apply(on && Prefs.LogShield.Value, on && Prefs.ScriptGuard.Value, Prefs.SwitchOffBroken.Value, max);
    }

    private void TryStartup()
    {
        // Five failed attempts end all retries for the session.
        if (_started || _startupFailures >= 5) return;
        try { Startup(); }
        catch (Exception ex)
        {
            _startupFailures++;
            // The full trace is logged only once; later failures log a one-line warning.
            if (_startupFailures == 1) Log.Msg(ex.ToString());
            if (_startupFailures < 5)
            {
                Log.Warn($"Startup failed ({ex.GetType().Name}: {ex.Message}); retrying.");
                _startupRetryAt = Clock.Now + 2f;
            }
            else
            {
                Log.Error("Graphics control could not start; smoothing and the other features still run.");
            }
        }
    }

    private void Startup()
    {
        if (_started) return;
        // If the game's settings cannot be read yet, startup is retried in 1 s and this does not
        // count as a failure.
        if (!Graphics.TryCapture())
        {
            _startupRetryAt = Clock.Now + 1f;
            return;
        }
        // This is set before the steps below run. An exception from them then counts as a failed
        // attempt in TryStartup, but Startup is not run again.
        _started = true;

        // Fill in the Custom profile from the game's current state the first time, so switching
        // to Custom keeps what the game was doing and lets each value be changed in place.
        if (!Prefs.CustomInitialized.Value)
        {
            // This is a record copy: the game's captured values with sharpness 0.35 and 16x
            // anisotropic filtering on top.
            Prefs.SetCustomProfile(Graphics.Original with { TextureSharpness = 0.35f, Anisotropic16x = true });
            Prefs.CustomInitialized.Value = true;
            Prefs.SaveSoon();
            // A menu built before startup would still show the old Custom values.
            Menu?.SyncAll();
        }

        Log.Soft("Graphics mode", () => ApplyGraphicsMode(announce: false));
        Log.Soft("Look", Look.Apply);
        Sharpen.Apply();

        Log.Msg("RealView ready. " + Graphics.Describe());
    }

    // ------------------------------------------------------------------
    // Graphics mode
    // ------------------------------------------------------------------

    /// <summary>
    /// Pick the active tier for the current mode and push it.
    /// </summary>
    public void ApplyGraphicsMode(bool announce = true)
    {
        // Nothing has been captured before startup, so there is nothing to apply.
        if (!_started) return;

        var mode = Prefs.Mode.Value;

        // Rebase on the game's current state while the game is in control.
        if (!Graphics.Managing)
            Graphics.RefreshOriginal();

        // Both budgets are rebuilt for the new mode.
        Governor = null;
        // With keepPlace false, the extras start fully on again after every mode change.
        SetUpExtras(keepPlace: false);

        switch (mode)
        {
            case QualityMode.Off:
                ActiveBase = null;
                Graphics.Release();
                break;

            case QualityMode.Auto:
                Governor = new AutoGovernor(GovernorConfigFromPrefs(), StartTier());
                ApplyTier(Governor.Tier);
                break;

            case QualityMode.Custom:
                ApplyWithExtras(Prefs.CustomProfile());
                break;

            default:
                // Fixed modes take the tier for the mode. The resolution and foveation locks apply
                // only under Auto.
                ApplyWithExtras(TierTable.Compose(TierTable.TierFor(mode), Prefs.CustomProfile(), false, false));
                break;
        }

        Perf.MarkSettingChange();

        if (announce)
            Notify("Quality: " + ModeLabel());
    }

    /// <summary>Called by the auto governor.</summary>
    public void ApplyTier(int tier)
    {
        var custom = Prefs.CustomProfile();
        ApplyWithExtras(TierTable.Compose(tier, custom, Prefs.LockResolution.Value, Prefs.LockFoveation.Value));
        Perf.MarkSettingChange();
    }

    /// <summary>
    /// Where the realistic-rendering level is right now, up the menu's own scale
    /// (so <see cref="RealismSettings.Steps"/> is fully on).
    ///
    /// Under Smart Budget this is what the budget last chose, and it is what the menu shows as
    /// "extras". Without it, it is exactly what the player asked for.
    /// </summary>
    public int ExtrasStep => Extras?.Tier ?? Realism.Steps;

    private void ApplyWithExtras(GraphicsProfile? basis)
    {
        ActiveBase = basis;
        if (basis == null) return;

        // Each base can use a different span of realism steps. So the limits are reset whenever
        // the base changes, and the held step may be moved to fit.
        if (Extras != null)
        {
            int deepest = Realism.TopStep(basis);
            Extras.Config.MaxTier = deepest;
            // The limits follow what this base quality can use.
            Extras.Config.MinTier = Realism.BottomStep(basis);

            int fit = _extrasFit.Fit(Extras.Tier, deepest);
            if (fit != Extras.Tier)
                Extras.MoveTo(fit);
        }

        var effects = GraphicsTuning.None;
        // With no extras chosen, the base goes out unchanged with no tuning.
        var applied = Realism.Any ? Realism.Compose(basis, ExtrasStep, out effects) : basis;
        Graphics.Apply(applied, effects);
    }

    /// <summary>
    /// Builds the extras' own budget. It keeps its place when asked to and the number of
    /// steps has not changed; otherwise it starts at the top.
    /// </summary>
    private void SetUpExtras(bool keepPlace)
    {
        // This is read before Realism is replaced, so keepPlace can compare the old and new step
        // counts.
        int before = Realism.Steps;
        Realism = Prefs.Realism();
        int deepest = Realism.Steps;

        _extrasFit.Reset();

        // Without a smart budget, or with nothing to budget, there is no extras loop.
        if (!Realism.SmartBudget || deepest == 0 || Prefs.Mode.Value == QualityMode.Off)
        {
            Extras = null;
            return;
        }

        // With 3 steps before and after and the budget at step 1, it stays at 1. If the steps go
        // from 3 to 4, it starts at 4, which is fully on.
        int place = keepPlace && Extras != null && before == deepest
            ? Extras.Tier
            : deepest;

        var config = GovernorConfigFromPrefs();
        // The extras budget runs over 0..deepest, not over the player's quality tier bounds. With
        // 3 realism steps that gives 4 tiers, 0 to 3, where 3 is fully on.
        config.MinTier = 0;
        config.MaxTier = deepest;

        Extras = new AutoGovernor(config, place, Realism.StepName, tierCount: deepest + 1);
    }

    public void OnRealismChanged()
    {
        Prefs.SaveSoon();
        SetUpExtras(keepPlace: true);
        // The extras budget is rebuilt even before startup so the menu shows the new settings.
        // Applying them waits for a base.
        if (!_started || Prefs.Mode.Value == QualityMode.Off || ActiveBase == null) return;
        ApplyWithExtras(ActiveBase);
        Perf.MarkSettingChange();
    }

    /// <summary>One line for the menu.</summary>
    public string ExtrasStatus()
    {
        if (Prefs.Mode.Value == QualityMode.Off)
            return "Quality Mode is Off: the game is in control";
        if (!Realism.Any)
            return "All extras are off";
        if (Realism.Steps == 0)
            return "On (the shadow options cost nothing)";

        int deepest = ActiveBase != null ? Realism.TopStep(ActiveBase) : Realism.Steps;
        if (deepest == 0)
            return "This quality mode already has these effects";

        if (Extras == null)
            return "On: " + Realism.StepName(Realism.Steps);

        // The budget's step can sit above what this base can use. Clamping it lets a base that
        // tops out lower still read as fully on.
        int held = Math.Min(Extras.Tier, deepest);
        if (held >= deepest)
            return "On: " + Realism.StepName(held);

        int floor = ActiveBase != null ? Realism.BottomStep(ActiveBase) : 0;
        return held > floor ? "Partly paused: " + Realism.StepName(held) : "Paused to hold your frame rate";
    }

    /// <summary>Called whenever the player changes the Custom profile.</summary>
    public void OnCustomChanged()
    {
        Prefs.SaveSoon();
        if (!_started) return;

        if (Prefs.Mode.Value == QualityMode.Custom)
            ApplyWithExtras(Prefs.CustomProfile());
        else if (Prefs.Mode.Value == QualityMode.Auto && Governor != null)
            ApplyTier(Governor.Tier);
        else if (Prefs.Mode.Value != QualityMode.Off)
            ApplyGraphicsMode(announce: false);
    }

    public void OnAutoSettingsChanged()
    {
        Prefs.SaveSoon();
        if (Prefs.Mode.Value == QualityMode.Auto)
            ApplyGraphicsMode(announce: false);
    }

    // ------------------------------------------------------------------
    // Update order
    // ------------------------------------------------------------------

    public void Update()
    {
        if (_shutdown) return;

        // A retry time of 0 means no retry is pending. It is cleared before the call so TryStartup
        // can set a fresh one.
        if (!_started && _startupRetryAt > 0f && Clock.Now >= _startupRetryAt)
        {
            _startupRetryAt = 0f;
            TryStartup();
        }

        if (_menuRetry) BuildMenu();

        // The level watch is polled at most ten times a second.
        if (Clock.Now >= _nextLevelPoll)
        {
            _nextLevelPoll = Clock.Now + 0.1f;
            Log.Soft("Level watch", Levels.Poll);
        }

        // Frame timing first, so classification can use it.
        bool loading = Smooth.Loading || Clock.Now - Smooth.LevelLoadedAt < 5f;
        // Time spent in mods is known only while the Lag Finder runs; otherwise it is 0.
        float modMs = LagFinder.Running ? (float)LagFinder.Ledger.LastFrameMs : 0f;
        Log.Soft("Perf", () => Perf.Update(loading, modMs));
        LagFinder.EndFrame();
        Log.Soft("Lag Finder", LagFinder.Tick);

        LogShield.EndFrame();

        // This is read once here and shared by Smooth and the cleaner, so both see the same answer
        // in this frame.
        bool quiet = QuietMoment();

        if (_started)
            Log.Soft("Graphics", Graphics.Update);

        if (_started)
            Sharpen.Update();

        Log.Soft("Smooth", () => Smooth.Update(quiet));

        // Memory before HUD so the status line shows the current level.
        Log.Soft("Memory guard", () => Memory.Update(Prefs.MemoryGuard.Value));

        // Cleaner and session watch, before the status line.
        Cleaner.Update(Smooth.Loading, quiet, Memory);
        Log.Soft("Session watch", () => SessionWatch.Tick(Memory));

        // Report any method that has been switched off since the last frame.
        Log.Soft("Script guard", ScriptGuard.ProcessQueue);

        Log.Soft("HUD", () => Hud.Update(HudText));
        Menu?.Tick();
        Prefs.Tick();
    }

    /// <summary>Restore the user's original state. Called once on app exit.</summary>
    public void Shutdown()
    {
        // A second call does nothing.
        if (_shutdown) return;
        _shutdown = true;
        try
        {
            // Where the menu was left is what starts the next run, even when changes are still
            // waiting on the save delay.
            Log.Soft("Save settings", () =>
            {
                if (Governor != null) Prefs.LastAutoTier.Value = Governor.Tier;
                Prefs.SaveNow();
            });
            Log.Soft("Lag Finder", LagFinder.Stop);
            Log.Soft("Log Shield", LogShield.Shutdown);
            Log.Soft("Sharpen", Sharpen.OnShutdown);
            Log.Soft("Shutdown", Smooth.RestoreAll);
        }
        finally
        {
            // Runs whatever happened above, so the next run can tell that this exit was not a crash.
            Log.Soft("Session watch", SessionWatch.MarkClean);
        }
    }

    /// <summary>
    /// A short popup, shown when notifications are on and none was shown in the last moment.
    /// </summary>
    public void Notify(string message)
    {
        if (!Prefs.Notifications.Value) return;
        // A message within 1.5 s of the last one shown is dropped, not queued. A second popup 1 s
        // after the first never appears.
        if (Clock.Now - _lastNotify < 1.5f) return;
        _lastNotify = Clock.Now;
        Log.Soft("Notify", () => Notifier.Send(new Notification
        {
            Title = "RealView",
            Message = message,
            ShowTitleOnPopup = true,
            PopupLength = 2.5f,
            Type = NotificationType.Information
        }));
    }

    /// <summary>
    /// This starts far in the past so the first message is never held back.
    /// </summary>
    private float _lastNotify = -100f;

    /// <summary>A loud message for memory emergencies; always shows, and lingers longer.</summary>
    public void Alert(string message, bool critical)
    {
        Log.Soft("Alert", () => Notifier.Send(new Notification
        {
            Title = critical ? "RealView: memory critical" : "RealView",
            Message = message,
            ShowTitleOnPopup = true,
            PopupLength = critical ? 10f : 7f,
            Type = critical ? NotificationType.Error : NotificationType.Warning
        }));
    }

    public string ModeLabel()
    {
        var mode = Prefs.Mode.Value;
        if (mode == QualityMode.Auto && Governor != null)
            return $"Auto ({TierTable.Name(Governor.Tier)}{(Governor.CpuLimited ? ", CPU-limited" : "")})";
        return mode.ToString();
    }

    /// <summary>Green at target, amber just under, red well under. Plain colour tags keep the HUD dependency-free.</summary>
    public static string FpsColor(float fps, float target)
    {
        // A target of 0 or less reads as on target. At a 90 fps target, 88 fps is green (0.978),
        // 80 is amber (0.889) and 75 is red (0.833).
        float ratio = target <= 0f ? 1f : fps / target;
        return ratio >= 0.97f ? "#7CFF8A" : ratio >= 0.85f ? "#FFD34D" : "#FF6B6B";
    }

    public string HudText()
    {
        // TargetInterval is in seconds per frame, so 0.0111 s gives a 90 fps target.
        float target = 1f / Perf.TargetInterval;
        float avg = Perf.Frames.AverageFps(1f);
        float low1 = Perf.Frames.PercentileLowFps(1f, 10f);

        var sb = new StringBuilder(256);
        sb.Append("<b>RealView</b>  <color=").Append(FpsColor(avg, target)).Append('>')
            .Append(avg.ToString("0")).Append("</color> / ").Append(target.ToString("0")).Append(" fps");

        // Memory is always shown when it matters, even with the status line at its minimum.
        if (Prefs.MemoryGuard.Value && Memory.HasSample && Memory.Level != MemoryLevel.Ok)
        {
            bool bad = Memory.Level == MemoryLevel.Critical;
            // A commit-bound shortage is shown in red and a full-RAM reading in amber.
            string label = Memory.CommitBound
                ? (bad ? "Memory almost gone" : "Low memory")
                : (bad ? "RAM full" : "RAM nearly full");
            sb.Append("\n<color=").Append(Memory.CommitBound ? "#FF6B6B" : "#FFD34D").Append('>')
                .Append(label).Append(" · ").Append(Memory.Last.Short()).Append("</color>");
        }

        // Minimal shows only the fps line and any memory warning.
        if (Prefs.HudInfo.Value == HudDetail.Minimal) return sb.ToString();

        sb.Append("\n1% low <color=").Append(FpsColor(low1, target)).Append('>').Append(low1.ToString("0")).Append("</color>")
          .Append("  ·  ").Append(Perf.Frames.AverageMs(1f).ToString("0.0")).Append(" ms");
        if (Perf.GpuKnown)
            sb.Append("  ·  GPU ").Append(Perf.GpuMs.ToString("0.0")).Append(" ms");

        sb.Append('\n').Append(ModeLabel());
        if (Extras != null && ActiveBase != null && Extras.Tier < Realism.TopStep(ActiveBase))
            sb.Append("  ·  extras paused");

        float now = Time.unscaledTime;
        float spikes = Perf.Stutters.PerMinute(now, 60f);
        sb.Append("\nHitches/min ").Append(spikes.ToString("0"));
        // The last hitch's cause is shown only for 30 s after it happened.
        if (now - Perf.LastSpikeAt < 30f)
            sb.Append("  ·  last: ").Append(StutterClassifier.Describe(Perf.LastCause));

        if (LagFinder.Running)
        {
            var top = LagFinder.Ledger.RankMods().FirstOrDefault();
            if (top != null) sb.Append("\nTop mod: ").Append(top.Mod).Append(' ').Append(top.RecentMs.ToString("0.00")).Append(" ms");
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // Event reactions
    // ------------------------------------------------------------------

    private void OnLevelLoading()
    {
        // Both BoneLib and the level watch report loading. The second report is ignored while
        // Smooth is already loading.
        if (Smooth.Loading) return;
        Smooth.OnLevelLoading();
        Cleaner.OnLevelLoading();
    }

    private void OnLevelLoaded()
    {
        Levels.NoteLoaded();
        // Startup may not have happened yet.
        if (!_started) TryStartup();
        Smooth.OnLevelLoaded();
        Graphics.OnLevelLoaded();
        Look.OnLevelLoaded();
        Sharpen.MarkDirty();
        Cleaner.OnLevelLoaded();

        var report = SessionWatch.TakeReport();
        if (report != null && report.Popup && Prefs.MemoryGuard.Value)
            Alert(report.Headline + (report.Advice.Length > 0 ? " " + report.Advice : ""), false);
    }

    private void OnMemoryPressure(bool on)
    {
        Smooth.SetMemoryPressure(on);
        Log.Msg(on
            ? "Memory almost gone: running lighter until it recovers (normal process priority, the game's own upload and loading settings)."
            : "Full smoothing is back on.");
    }

    private void OnWindow(float now, WindowSample sample)
    {
        if (!_started || Prefs.Mode.Value == QualityMode.Off) return;

        // The quality loop runs only under Auto and only once a governor exists.
        bool auto = Governor != null && Prefs.Mode.Value == QualityMode.Auto;

        // No extras budget: only the quality loop ticks.
        if (Extras == null)
        {
            if (auto) FeedQuality(now, sample);
            return;
        }

        // Without a base there is no step to climb to.
        int deepest = ActiveBase != null ? Realism.TopStep(ActiveBase) : 0;

        // Not Auto: only the extras budget runs.
        if (!auto)
        {
            FeedExtras(now, sample);
            return;
        }

        // With both loops, only one of the two may move at once.
        var quiet = new WindowSample(0f, loading: true);
        // The extras may step down only from above their floor, when they are not CPU-limited, and
        // when their current step adds something on this base. Either loop may step up only below
        // its ceiling and when it is not CPU-limited.
        bool extrasTurn = !sample.Loading && BudgetRouter.ExtrasTurn(
            Extras.Phase,
            Extras.Tier > Extras.Config.MinTier && !Extras.CpuLimited && Realism.Adds(ActiveBase, Extras.Tier),
            Extras.Tier < deepest && !Extras.CpuLimited,
            Governor!.Phase,
            Governor.Tier < Governor.Config.MaxTier && !Governor.CpuLimited,
            Governor.NextTierFailed,
            sample.MissRate,
            Governor.Config.DownMissRate);

        if (sample.Loading)
        {
            // Both see the loading window.
            FeedExtras(now, sample);
            FeedQuality(now, sample);
        }
        else if (extrasTurn)
        {
            // The loop whose turn it is not sees a quiet window.
            Governor!.Update(now, quiet);
            FeedExtras(now, sample);
        }
        else
        {
            Extras.Update(now, quiet);
            FeedQuality(now, sample);
        }
    }

    private void FeedExtras(float now, WindowSample sample)
    {
        var decision = Extras!.Update(now, sample);
        if (!decision.Changed) return;
        LastExtrasChange = decision.Reason;
        // A step down by either loop clears the fit recorded for the extras.
        if (decision.Action == GovernorAction.StepDown) _extrasFit.Forget();

        if (ActiveBase != null)
            ApplyWithExtras(ActiveBase);
        Perf.MarkSettingChange();

        Log.Msg($"Smart budget: {decision.Action} -> {Realism.StepName(decision.Tier)} ({decision.Reason}, missed {sample.MissRate:P0})");

        // A step up is logged but not announced. Reaching the floor is announced as paused.
        if (decision.Action != GovernorAction.StepUp)
            Notify(decision.Tier <= Extras.Config.MinTier
                ? "Extras paused to hold your frame rate"
                : "Extras: " + Realism.StepName(decision.Tier));
    }

    private void FeedQuality(float now, WindowSample sample)
    {
        var decision = Governor!.Update(now, sample);
        if (!decision.Changed) return;
        if (decision.Action == GovernorAction.StepDown) _extrasFit.Forget();

        ApplyTier(decision.Tier);
        LastAutoChange = decision.Reason;

        // The tier is remembered so the next Auto start resumes here.
        Prefs.LastAutoTier.Value = decision.Tier;
        Prefs.SaveSoon();
        Log.Msg($"Auto: {decision.Action} -> {TierTable.Name(decision.Tier)} ({decision.Reason}, missed {sample.MissRate:P0})");

        // Only announce slowing down; stepping back up is good news handled by the logger alone.
        if (decision.Action != GovernorAction.StepUp)
            Notify(decision.Reason);
    }

    private int StartTier()
    {
        int remembered = Prefs.LastAutoTier.Value;
        // A remembered tier below 0 means there is none. If the minimum is above the maximum, the
        // minimum wins: min 4 and max 2 give 4.
        int lo = Math.Max(0, Prefs.MinTier.Value);
        int hi = Math.Min(TierTable.Count - 1, Prefs.MaxTier.Value);
        if (remembered >= 0) return Math.Max(lo, Math.Min(hi, remembered));

        // First run: start near whatever the game had selected so nothing changes jarringly.
        float target = (Graphics.Original ?? TierTable.Get(3)).EstimatedCost();
        int best = 3; float bestDelta = float.MaxValue;
        for (int i = 0; i < TierTable.Count; i++)
        {
            float delta = Math.Abs(TierTable.Get(i).EstimatedCost() - target);
            // The strict comparison keeps the lower tier on a tie.
            if (delta < bestDelta) { bestDelta = delta; best = i; }
        }
        return Math.Max(lo, Math.Min(hi, best));
    }

    private GovernorConfig GovernorConfigFromPrefs()
    {
        var config = new GovernorConfig
        {
            MinTier = Math.Max(0, Math.Min(Prefs.MinTier.Value, TierTable.Count - 1)),
            MaxTier = Math.Max(0, Math.Min(Prefs.MaxTier.Value, TierTable.Count - 1)),
            WindowSeconds = Perf.WindowSeconds
        };
        // A minimum above the maximum, such as 5 and 3, becomes 5 and 5.
        if (config.MaxTier < config.MinTier) config.MaxTier = config.MinTier;

        // Gentle steps down at a 12% miss rate over 3 windows and needs 30 s of stability to step
        // up. Fast uses 5%, 1 window and 12 s.
        switch (Prefs.AutoSpeed.Value)
        {
            case Aggressiveness.Gentle:
                config.DownMissRate = 0.12f; config.DownWindows = 3;
                config.UpStableSeconds = 30f; config.MinSecondsBetweenChanges = 8f;
                break;
            case Aggressiveness.Fast:
                config.DownMissRate = 0.05f; config.DownWindows = 1;
                config.UpStableSeconds = 12f; config.MinSecondsBetweenChanges = 3f;
                break;
            default: // Normal
                config.DownMissRate = 0.08f; config.DownWindows = 2;
                config.UpStableSeconds = 20f; config.MinSecondsBetweenChanges = 5f;
                break;
        }
        return config;
    }

    /// <summary>
    /// True while the game is paused. Guarded so that a failure to read it counts as not paused.
    /// </summary>
    private static bool QuietMoment()
    {
        try { return TimeManager._isPaused; }
        catch { return false; }
    }

    // ------------------------------------------------------------------
    // Game graphics-menu hooks.
    // ------------------------------------------------------------------

    private void PatchGame()
    {
        var afterApplied = new HarmonyMethod(typeof(Engine).GetMethod(nameof(AfterGameApplied), BindingFlags.Static | BindingFlags.NonPublic)!);
        var afterFoveation = new HarmonyMethod(typeof(Engine).GetMethod(nameof(AfterGameFoveation), BindingFlags.Static | BindingFlags.NonPublic)!);
        var afterMenuChange = new HarmonyMethod(typeof(Engine).GetMethod(nameof(AfterGameMenuChange), BindingFlags.Static | BindingFlags.NonPublic)!);

        var type = typeof(SaveGraphics);
        int count = 0;

        // Every overload with the name is patched. A name the game lacks patches nothing and only
        // lowers the logged count.
        void PatchAll(string[] names, HarmonyMethod hook)
        {
            foreach (var name in names)
            {
                foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(x => x.Name == name))
                {
                    _harmony.Patch(m, postfix: hook);
                    count++;
                }
            }
        }

        PatchAll(new[] { "RefreshQualitySettings", "SetQualityFromPreset", "CustomSet", "InitializeCustomSettings", "SetCurrentRenderer" }, afterApplied);
        PatchAll(new[] { "SetFoveatedSettings", "CustomFoveatedSet" }, afterFoveation);
        PatchAll(new[] { "CheckRenderfeatures" }, new HarmonyMethod(typeof(Engine).GetMethod(nameof(AfterGameFeatures), BindingFlags.Static | BindingFlags.NonPublic)!));
        // The game's own cycle buttons (Increase... / Decrease...).
        foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(
            x => x.Name.StartsWith("Increase", StringComparison.Ordinal) || x.Name.StartsWith("Decrease", StringComparison.Ordinal)))
        {
            _harmony.Patch(m, postfix: afterMenuChange);
            count++;
        }

        Log.Msg($"Hooked {count} game graphics methods.");
    }

    private static void AfterGameApplied()
    {
        var engine = Instance;
        if (engine == null) return;
        engine.Graphics.OnGameApplied();
        engine.Sharpen.MarkDirty();
    }

    private static void AfterGameFoveation() => Instance?.Graphics.OnGameFoveationApplied();

    private static void AfterGameFeatures() => Instance?.Graphics.OnGameFeaturesChecked();

    /// <summary>
    /// This starts far in the past so the first hint shows at once; after that, at most one hint
    /// shows every 20 s.
    /// </summary>
    private static float _menuHintAt = -100f;

    private static void AfterGameMenuChange()
    {
        var engine = Instance;
        // This only runs while RealView manages graphics; otherwise the game's menu works as usual
        // and nothing is said.
        if (engine == null || !engine.Graphics.Managing) return;
        engine.Graphics.OnGameMenuChanged();
        // The player's change in the game's menu does not stick while we manage graphics,
        // so tell them why now and then.
        if (Clock.Now - _menuHintAt > 20f)
        {
            _menuHintAt = Clock.Now;
            engine.Notify("RealView is managing graphics. Set its Quality Mode to Off to use the game's menu.");
        }
    }
}
