/*
 * Builds a BoneLib BoneMenu page tree whose controls read and write MelonLoader preference entries
 * and pass each change on to the shared Engine. Build creates the root page and its sub-pages
 * once. It registers every page in _pages and, for each bound control, a syncer closure that
 * copies the stored preference back into that control. Each Tick call refreshes the status, stat
 * and list labels at most once per half second, and only while a tracked page is open. Code that
 * changes preferences outside the menu should call SyncAll so the controls do not keep showing old
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using BoneLib.BoneMenu;
using RealView.Core;
using RealView.Game;
using RealView.Settings;

namespace RealView.UI
{
    /// <summary>The BoneMenu page: status line, stats, presets, tuning pages, and tools.</summary>
    internal sealed class RealViewMenu
    {
        /// <summary>
        /// Supplies every live value shown and receives every change; it is set once in the
        /// constructor and never replaced.
        /// </summary>
        private readonly Engine _engine;
        /// <summary>
        /// Clock.Now time before which Tick does nothing. It starts at 0, so the first Tick after
        /// Build refreshes as soon as a tracked page is open.
        /// </summary>
        private float _nextRefresh;

        /// <summary>
        /// Top-level RealView page. Sub hangs every sub-page off it, so Build must set it before
        /// any sub-page is created.
        /// </summary>
        private Page _root;
        /// <summary>
        /// Root status line, rewritten by Refresh with the FPS and mode; clicking it does nothing.
        /// </summary>
        private FunctionElement _status;
        /// <summary>
        /// Labels on the Live Stats page. They show '…' until Refresh writes them.
        /// </summary>
        private FunctionElement _statFps, _statLow, _statFrame, _statGpu, _statTarget, _statMode, _statHitch;
        private FunctionElement _statCauses, _statGc, _statLogs, _statDropped, _statMemory;
        private FunctionElement _memoryState;
        private FunctionElement _lastSession;
        private FunctionElement _statGame;
        /// <summary>
        /// Kept in a field so the syncer added in BuildLook can set the toggle back to
        /// Sharpen.Wanted after a trial is confirmed, declined or reset.
        /// </summary>
        private BoolElement _sharpenToggle;
        private FunctionElement _sharpenState;
        private FunctionElement _extrasState, _extrasDetail, _extrasLast;
        /// <summary>
        /// _cleanNow is a working button, not a label. Refresh rewrites its text with the current
        /// boost minutes, but a click still runs Clean Now.
        /// </summary>
        private FunctionElement _cleanState, _cleanTotals, _cleanLast, _cleanGame, _cleanNow;
        private FunctionElement _autoTier, _autoLast, _smoothGc, _lagState, _shieldBlocked, _shieldRate, _guardState;

        /// <summary>
        /// Every page passed to Track. Tick refreshes only while the open page, or that page's
        /// parent, is in this set.
        /// </summary>
        private readonly HashSet<Page> _pages = new HashSet<Page>();
        /// <summary>
        /// One closure per bound control, run in order by SyncAll. Each closure copies the stored
        /// preference into its control.
        /// </summary>
        private readonly List<Action> _syncers = new List<Action>();
        /// <summary>
        /// Fixed rows on the Lag Finder and Log Shield pages, created once and reused. Refresh
        /// rewrites their text and blanks any row it has no data for.
        /// </summary>
        private readonly List<FunctionElement> _lagRows = new List<FunctionElement>();
        private readonly List<FunctionElement> _brokenRows = new List<FunctionElement>();
        private readonly List<FunctionElement> _spamRows = new List<FunctionElement>();
        /// <summary>
        /// Row counts: 10 ranked mods, 5 repeated messages and 5 broken scripts. Changing a count
        /// changes how many rows the page builds and how many Refresh fills.
        /// </summary>
        private const int LagRows = 10, SpamRows = 5, BrokenRows = 5;

        /// <summary>
        /// Only stores the engine; no page exists until Build runs.
        /// </summary>
        public RealViewMenu(Engine engine)
        {
            _engine = engine;
        }

        // ------------------------------------------------------------------
        // Build

        public void Build()
        {
            // The root page is created first because Sub hangs every sub-page off _root.
            _root = Page.Root.CreatePage("RealView", Accent, 0, true);
            Track(_root);

            // The logo load runs inside Log.Soft under a label. If LoadLogo returns null, because
            // the resource is missing or the image does not decode, the page keeps no logo.
            Log.Soft("Menu logo", delegate
            {
                var logo = LoadLogo();
                if (logo != null)
                {
                    _root.Logo = logo;
                }
            });

            // Placeholder status text; the Refresh at the end of Build replaces it straight away.
            _status = _root.CreateFunction("RealView starting…", Accent, delegate { });

            // Saves and reapplies graphics at once. The QualityMode argument is ignored because
            // BindEnum has already stored the new value in the entry.
            BindEnum(_root, "Quality Mode", Green, Prefs.Mode, delegate(QualityMode _)
            {
                Prefs.SaveSoon();
                _engine.ApplyGraphicsMode(true);
            }).SetTooltip("Auto holds your headset's frame rate. Off gives control back to the game.");

            // This root Smoothing control shares Prefs.Smoothing with the one on the Smoothness
            // page. OnSmoothingChanged calls SyncAll, which moves that twin too. Only this root
            // control sends a notification.
            BindEnum(_root, "Smoothing", Green, Prefs.Smoothing, delegate(SmoothLevel v)
            {
                OnSmoothingChanged();
                _engine.Notify("Smoothing: " + v);
            }).SetTooltip("Stutter and lag fixes. Smooth is recommended; Max is strongest.");

            // Look and Performance HUD also have twins, on the Look & Color and HUD pages. The
            // twins are bound to the same entries and kept in step by SyncAll.
            BindEnum(_root, "Look", Orange, Prefs.Look, delegate(LookPreset _) { OnLookChanged(); });
            BindEnum(_root, "Performance HUD", Teal, Prefs.Hud, delegate(HudMode _) { OnSimpleChanged(); });

            // Sub-pages appear in this order. Each Build method stores its labels in fields that
            // Refresh then writes to.
            BuildStats();
            BuildAuto();
            BuildGraphics();
            BuildExtras();
            BuildSmoothness();
            BuildCleaner();
            BuildLook();
            BuildLagFinder();
            BuildShield();
            BuildHud();
            BuildTools();

            // Fills every label once, so the menu shows real values before the first Tick.
            Refresh();
        }

        public void Tick()
        {
            // At most one refresh per half second of Clock.Now time, whether or not a page is
            // open.
            if (Clock.Now < _nextRefresh)
            {
                return;
            }
            // The next time is set before the page check, so with the menu closed Tick still polls
            // only twice a second.
            _nextRefresh = Clock.Now + 0.5f;
            var page = Menu.CurrentPage;
            // Refreshes only when a RealView page, or a page whose parent is one, is on screen.
            // Before Build, _pages is empty, so Tick never reaches the unset labels.
            if (page != null && (_pages.Contains(page) || (page.Parent != null && _pages.Contains(page.Parent))))
            {
                // Refresh runs inside Log.Soft under a label, as the logo load does.
                Log.Soft("Menu refresh", Refresh);
            }
        }

        /// <summary>Pulls stored values back into the menu after preferences change outside it.</summary>
        public void SyncAll()
        {
            // Each syncer runs in its own try, so one failing control does not stop the others
            // from syncing. All failures share the 'menu-sync' key passed to WarnOnce.
            foreach (var sync in _syncers)
            {
                try
                {
                    sync();
                }
                catch (Exception ex)
                {
                    Log.WarnOnce("menu-sync", "Menu sync: " + ex.Message);
                }
            }
        }

        // ------------------------------------------------------------------
        // Pages

        private void BuildStats()
        {
            // Live Stats labels are created in display order; their text comes only from Refresh.
            var page = Sub("Live Stats", Color.white);
            _statFps = Label(page, Color.white);
            _statLow = Label(page, Color.white);
            _statFrame = Label(page, Gray);
            _statGpu = Label(page, Gray);
            _statTarget = Label(page, Gray);
            _statMode = Label(page, Accent);
            _statHitch = Label(page, Yellow);
            _statCauses = Label(page, Yellow);
            _statGc = Label(page, Gray);
            _statLogs = Label(page, Gray);
            _statDropped = Label(page, Gray);
            _statMemory = Label(page, Gray);
            _statGame = Label(page, Gray);
            // Clears the frame and stutter histories that Refresh reads. FPS, 1% low, frame time,
            // hitches and causes then start again from new frames.
            page.CreateFunction("Reset stats", Red, delegate
            {
                _engine.Perf.Frames.Clear();
                _engine.Perf.Stutters.Clear();
            });
        }

        private void BuildAuto()
        {
            var page = Sub("Auto Tuner", Purple);
            _autoTier = Label(page, Purple);
            _autoLast = Label(page, Gray);
            // Target FPS and Reaction both reach the engine through OnAutoSettingsChanged.
            // BindEnum stores the enum value before that callback runs.
            BindEnum(page, "Target FPS", Purple, Prefs.Target, delegate { _engine.OnAutoSettingsChanged(); })
                .SetTooltip("Headset = your headset's refresh rate.");
            BindEnum(page, "Reaction", Purple, Prefs.AutoSpeed, delegate { _engine.OnAutoSettingsChanged(); })
                .SetTooltip("Gentle changes less often, Fast reacts sooner.");
            // Tiers run from 0 to TierTable.Count - 1 in steps of 1. The tooltip names indices 0
            // to 6.
            BindInt(page, "Lowest Tier", Purple, Prefs.MinTier, 1, 0, TierTable.Count - 1, _engine.OnAutoSettingsChanged)
                .SetTooltip("0 Potato, 1 Performance, 2 Low, 3 Balanced, 4 Quality, 5 Ultra, 6 Extreme");
            BindInt(page, "Highest Tier", Purple, Prefs.MaxTier, 1, 0, TierTable.Count - 1, _engine.OnAutoSettingsChanged)
                .SetTooltip("0 Potato, 1 Performance, 2 Low, 3 Balanced, 4 Quality, 5 Ultra, 6 Extreme");
            BindBool(page, "Lock Resolution", Purple, Prefs.LockResolution, _engine.OnAutoSettingsChanged)
                .SetTooltip("Keep your Custom render scale and MSAA; Auto only changes effects (no resolution hitches).");
            BindBool(page, "Lock Foveation", Purple, Prefs.LockFoveation, _engine.OnAutoSettingsChanged);
            // Writes -1, a value outside the 0-based tier range, to LastAutoTier, then tells the
            // engine that the Auto settings changed.
            page.CreateFunction("Forget Learned Tier", Red, delegate
            {
                Prefs.LastAutoTier.Value = -1;
                _engine.OnAutoSettingsChanged();
                _engine.Notify("Auto will re-learn from your settings.");
            });
        }

        private void BuildGraphics()
        {
            var page = Sub("Custom Graphics", Accent);
            // A label-style button that carries a tooltip; clicking it does nothing.
            page.CreateFunction("Used by Custom mode", Gray, delegate { }).SetTooltip("Auto also keeps these when Lock Resolution/Foveation is on.");
            // Render scale steps by 5 between the profile's own limits. Every Custom control
            // reports to the engine through OnCustomChanged.
            BindInt(page, "Render Scale %", Accent, Prefs.RenderScale, 5, GraphicsProfile.MinRenderScale, GraphicsProfile.MaxRenderScale, _engine.OnCustomChanged)
                .SetTooltip("Above 100 = supersampling: sharper, heavier.");

            // MSAA is stored as a sample count but shown as an MsaaOption, so it is bound here by
            // hand rather than through BindEnum. ToMsaa maps the stored int to a choice and
            // FromMsaa maps it back.
            var msaa = page.CreateEnum("MSAA", Accent, ToMsaa(Prefs.Msaa.Value), delegate(Enum v)
            {
                Prefs.Msaa.Value = FromMsaa((MsaaOption)v);
                _engine.OnCustomChanged();
            });
            // Hand-written syncer, so SyncAll also updates MSAA after a profile copy, a slot load
            // or a reset.
            _syncers.Add(() => SetEnum(msaa, ToMsaa(Prefs.Msaa.Value)));

            BindEnum(page, "SMAA", Accent, Prefs.Smaa, delegate { _engine.OnCustomChanged(); });
            BindEnum(page, "Shadows", Accent, Prefs.Shadows, delegate { _engine.OnCustomChanged(); });
            BindInt(page, "Shadow Cascades", Accent, Prefs.ShadowCascades, 1, 1, 4, _engine.OnCustomChanged);
            BindEnum(page, "Ambient Occlusion", Accent, Prefs.Hbao, delegate { _engine.OnCustomChanged(); });
            BindEnum(page, "Reflections", Accent, Prefs.Ssr, delegate { _engine.OnCustomChanged(); });
            BindEnum(page, "Volumetrics", Accent, Prefs.Volumetrics, delegate { _engine.OnCustomChanged(); });
            BindEnum(page, "Bloom", Accent, Prefs.Bloom, delegate { _engine.OnCustomChanged(); });
            // Detail Distance steps by 25 between the profile's LOD limits.
            BindInt(page, "Detail Distance %", Accent, Prefs.LodBias, 25, GraphicsProfile.MinLodBias, GraphicsProfile.MaxLodBias, _engine.OnCustomChanged);
            BindEnum(page, "Foveation", Accent, Prefs.FoveationLevel, delegate { _engine.OnCustomChanged(); })
                .SetTooltip("Full detail in the centre, less at the edges. Big FPS win on NVIDIA RTX.");
            // Sharpness runs from 0 to 1 in steps of 0.05.
            BindFloat(page, "Texture Sharpness", Accent, Prefs.TextureSharpness, 0.05f, 0.0f, 1.0f, _engine.OnCustomChanged)
                .SetTooltip("Crisper surfaces at a distance. 0.3-0.5 looks best in VR.");
            BindBool(page, "16x Anisotropic", Accent, Prefs.Anisotropic, _engine.OnCustomChanged);

            // Does nothing if RefreshOriginal returns null. Otherwise the captured game settings
            // become the Custom profile, through a with copy that keeps the current Texture
            // Sharpness and Anisotropic values. SyncAll then pulls the new values into every
            // Custom control before the engine is told.
            page.CreateFunction("Copy My Game Settings", Yellow, delegate
            {
                if (_engine.Graphics.RefreshOriginal() == null) return;
                Prefs.SetCustomProfile(_engine.Graphics.Original with { TextureSharpness = Prefs.TextureSharpness.Value, Anisotropic16x = Prefs.Anisotropic.Value });
                SyncAll();
                _engine.OnCustomChanged();
                _engine.Notify("Custom = your BONELAB settings");
            });

            // Applied is null while the game controls graphics, so there is nothing to copy.
            page.CreateFunction("Copy What's Active Now", Yellow, delegate
            {
                if (_engine.Graphics.Applied == null)
                {
                    _engine.Notify("The game is in control (Quality Mode Off)");
                    return;
                }
                // ActiveBase is copied when it is set; otherwise the applied profile is copied.
                Prefs.SetCustomProfile(_engine.ActiveBase ?? _engine.Graphics.Applied);
                SyncAll();
                _engine.OnCustomChanged();
                _engine.Notify("Custom = the active settings");
            });

            // Three pairs of save and load buttons, numbered 1 to 3.
            for (int slot = 1; slot <= 3; slot++)
            {
                // The loop variable is copied because a C# for variable is shared by every
                // closure. Without the copy, every button would see the value 4 left once the loop
                // ends.
                int s = slot;
                page.CreateFunction("Save to Slot " + s, Green, delegate
                {
                    // A slot holds the serialized Custom profile; saving overwrites whatever the
                    // slot held before.
                    Prefs.Slot(s).Value = Prefs.CustomProfile().Serialize();
                    Prefs.SaveSoon();
                    _engine.Notify("Saved Custom to slot " + s);
                });
                page.CreateFunction("Load Slot " + s, Green, delegate
                {
                    // A slot that does not parse, including one never saved, is reported as empty,
                    // and the Custom profile is left alone.
                    if (!GraphicsProfile.TryParse(Prefs.Slot(s).Value, out var p))
                    {
                        _engine.Notify("Slot " + s + " is empty");
                        return;
                    }
                    // Loading follows the same order as the copy buttons: set the profile, sync
                    // the controls, then notify the engine.
                    Prefs.SetCustomProfile(p);
                    SyncAll();
                    _engine.OnCustomChanged();
                    _engine.Notify("Loaded slot " + s);
                });
            }
        }

        private void BuildExtras()
        {
            var page = Sub("Shadows & Reflections", Blue);
            _extrasState = Label(page, Blue);
            _extrasDetail = Label(page, Gray);
            _extrasLast = Label(page, Gray);

            // Every control on this page reports to the engine through OnRealismChanged.
            BindBool(page, "Sharp Shadows", Blue, Prefs.SharpShadows, _engine.OnRealismChanged)
                .SetTooltip("Crisper shadow edges in every quality mode (a 4096 shadow map). Little or no frame cost.");
            BindBool(page, "Far Shadows", Blue, Prefs.FarShadows, _engine.OnRealismChanged)
                .SetTooltip("Shadows reach 50 m instead of 25 m in the lighter modes. Also uses the sharp shadow map.");
            BindEnum(page, "Ambient Shadows", Blue, Prefs.AmbientShadows, delegate { _engine.OnRealismChanged(); })
                .SetTooltip("Soft shadows where objects meet the floor and walls. Lite is subtle, Full is the game's normal strength. Roughly 1 to 2.5 ms a frame.");
            // Strength runs from 0.5 to 2 in steps of 0.1.
            BindFloat(page, "Ambient Strength", Blue, Prefs.AmbientStrength, 0.1f, 0.5f, 2.0f, _engine.OnRealismChanged)
                .SetTooltip("How dark the ambient shadows are. 1 is the tuned value.");
            BindEnum(page, "Reflections", Blue, Prefs.ExtraReflections, delegate { _engine.OnRealismChanged(); })
                .SetTooltip("Reflections on shiny floors and metal. Lite is the game's low level, Full its medium. Roughly 1 to 2 ms a frame.");
            BindBool(page, "Smart Budget", Green, Prefs.SmartBudget, _engine.OnRealismChanged)
                .SetTooltip("When frames are being missed, ambient shadows pause first and reflections second. They come back when there is headroom.");
            // Only shows a fixed text dialog; it reads no live measurements.
            page.CreateFunction("What Does It Cost?", Gray, delegate
            {
                Menu.DisplayDialog("Cost per frame",
                    "Measured on the desktop view at a headset-like resolution, not in a headset:\n" +
                    "Sharp / Far Shadows: 0 to 0.5 ms\n" +
                    "Ambient Shadows: 1 to 2.5 ms\n" +
                    "Reflections: 1 to 2 ms\n" +
                    "A 90 Hz frame has 11 ms, a 120 Hz frame 8 ms. With Smart Budget on they pause when frames are missed.",
                    null, null, null);
            });
        }

        private void BuildSmoothness()
        {
            var page = Sub("Smoothness", Green);
            _smoothGc = Label(page, Gray);
            // Twin of the root Smoothing control. This one calls OnSmoothingChanged without
            // sending a notification.
            BindEnum(page, "Smoothing", Green, Prefs.Smoothing, delegate { OnSmoothingChanged(); });
            // Each Toggle saves and calls ApplySmoothing, so these switches take effect through
            // the engine.
            Toggle(page, "CPU Priority Boost", Prefs.CpuBoost, "Higher priority, no Windows power throttling, 1 ms timer.");
            Toggle(page, "Smart Game GC", Prefs.SmartGc, "Smaller GC pauses; full collections moved to loading screens.");
            Toggle(page, "Low-Latency Mod GC", Prefs.ModGc, "Mods' .NET garbage collector avoids long pauses.");
            Toggle(page, "Smooth Streaming", Prefs.SmoothStreaming, "Spawning and texture uploads spread over frames; full speed while loading.");
            Toggle(page, "Clean Memory On Load", Prefs.CleanOnLoad, "Collect garbage during loading screens.");
            Toggle(page, "Log Spam Shield", Prefs.LogShield, "Repeated game log messages stop costing frame time.");
            Toggle(page, "Broken Script Guard", Prefs.ScriptGuard,
                "Finds scripts that throw an error every frame and silences their error spam.");
            Toggle(page, "Switch Off Broken Scripts", Prefs.SwitchOffBroken,
                "Off by default. Also switches the broken script off. Never touches your player rig or the game's systems.");
            // Runs CleanMemory and then ReleaseUnusedAssets, both tagged 'request'.
            page.CreateFunction("Clean Memory Now", Yellow, delegate
            {
                _engine.Smooth.CleanMemory("request");
                _engine.Smooth.ReleaseUnusedAssets("request");
            }).SetTooltip("Collects garbage and drops assets nothing uses. Causes a short pause: use it while standing still.");
        }

        private void BuildCleaner()
        {
            var page = Sub("Smart Cleaner", Teal);
            _cleanState = Label(page, Teal);
            _cleanTotals = Label(page, Gray);
            _cleanLast = Label(page, Gray);
            _cleanGame = Label(page, Gray);

            // Cleaner settings only call SaveSoon; no engine method is called when they change.
            BindBool(page, "Smart Cleaner", Teal, Prefs.Cleaner, Prefs.SaveSoon)
                .SetTooltip("Removes spawned guns, props and NPCs you have not used for a while, then frees their memory. Never what you hold, holster or stand next to, and never what the level placed.");
            // Minutes run from 10 to 60 in steps of 5.
            BindInt(page, "Unused For (minutes)", Teal, Prefs.CleanerMinutes, 5, 10, 60, Prefs.SaveSoon)
                .SetTooltip("How long an item must go unused. Loose magazines and dead NPCs go four times sooner. Time with the game paused or the headset off does not count.");
            BindBool(page, "Only When Not Looking", Teal, Prefs.CleanUnseenOnly, Prefs.SaveSoon)
                .SetTooltip("Items are only removed while out of your view, so nothing vanishes in front of you.");
            BindBool(page, "Far Items Go Sooner", Teal, Prefs.CleanFarSooner, Prefs.SaveSoon)
                .SetTooltip("Unused items more than 40 m away were left behind: they are removed after half the time.");
            BindBool(page, "Free Their Memory", Teal, Prefs.ReclaimMemory, Prefs.SaveSoon)
                .SetTooltip("Also destroys the spare copies the game keeps and unloads models, textures and sounds nothing uses. They load again when needed.");
            BindBool(page, "Include Map Items", Red, Prefs.CleanMapItems, Prefs.SaveSoon)
                .SetTooltip("Off by default. Also removes unused items the level itself placed, which can be part of the map or its story.");
            // Runs an immediate pass and reports BoostMinutes. Refresh writes the same number into
            // this button's own label.
            _cleanNow = page.CreateFunction("Clean Now", Yellow, delegate
            {
                _engine.Cleaner.CleanNow();
                _engine.Notify("Cleaning what you have not used for " + _engine.Cleaner.BoostMinutes().ToString("0.#") + " min");
            });
            // The tooltip is set through the stored field. Refresh later changes the button's text
            // but leaves its tooltip alone.
            _cleanNow.SetTooltip("Right now, removes what has gone unused for a quarter of the time above (still never what you hold or look at).");
        }

        private void BuildLook()
        {
            var page = Sub("Look & Color", Orange);
            BindEnum(page, "Preset", Orange, Prefs.Look, delegate { OnLookChanged(); });
            // Strength reapplies the look without switching the preset, unlike the sliders below.
            BindFloat(page, "Strength", Orange, Prefs.LookStrength, 0.1f, 0f, 1f, delegate
            {
                Prefs.SaveSoon();
                _engine.Look.Apply();
            });
            // Moving any manual colour slider, or changing the tonemapper, sets the preset to
            // Custom through SwitchLookToCustom. Exposure runs from -1 to 1; the next four run
            // from -50 to 50.
            BindFloat(page, "Exposure", Orange, Prefs.Exposure, 0.05f, -1f, 1f, SwitchLookToCustom);
            BindFloat(page, "Contrast", Orange, Prefs.Contrast, 2f, -50f, 50f, SwitchLookToCustom);
            BindFloat(page, "Saturation", Orange, Prefs.Saturation, 2f, -50f, 50f, SwitchLookToCustom);
            BindFloat(page, "Temperature", Orange, Prefs.Temperature, 2f, -50f, 50f, SwitchLookToCustom);
            BindFloat(page, "Tint", Orange, Prefs.Tint, 2f, -50f, 50f, SwitchLookToCustom);
            // Vignette runs from 0 to 0.5 in steps of 0.02.
            BindFloat(page, "Vignette", Orange, Prefs.Vignette, 0.02f, 0f, 0.5f, SwitchLookToCustom);
            BindEnum(page, "Tonemapper", Orange, Prefs.Tonemap, delegate { SwitchLookToCustom(); })
                .SetTooltip("Keep the level's tonemapping, or force Neutral / ACES (filmic).");

            _sharpenState = Label(page, Gray);
            // Not bound to a preference. The toggle starts from Sharpen.Wanted, and its clicks go
            // to OnSharpenToggled, which runs the confirmation trial.
            _sharpenToggle = page.CreateBool("Sharpen (experimental)", Orange, _engine.Sharpen.Wanted, OnSharpenToggled);
            _sharpenToggle.SetTooltip("Sharpens the picture with the upscaler built into the game's renderer. Costs a little GPU time. You are asked to confirm it looks right; otherwise it switches itself off.");
            // Keeps the toggle in line with Sharpen.Wanted. The check avoids writing a value that
            // has not changed.
            _syncers.Add(() =>
            {
                if (_sharpenToggle.Value != _engine.Sharpen.Wanted) _sharpenToggle.Value = _engine.Sharpen.Wanted;
            });
            // Strength runs from 0.3 to 1 in steps of 0.1 and is reapplied at once.
            BindFloat(page, "Sharpen Strength", Orange, Prefs.SharpenStrength, 0.1f, 0.3f, 1.0f, delegate
            {
                Prefs.SaveSoon();
                _engine.Sharpen.Apply();
            }).SetTooltip("Too high makes fine detail shimmer. 0.7-0.9 is a good range.");
        }

        private void BuildLagFinder()
        {
            var page = Sub("Lag Finder", Red);
            _lagState = Label(page, Gray);
            // Start receives the Deep Scan setting and returns how many callbacks it will time. A
            // result of 0 gets its own notice.
            page.CreateFunction("Start", Green, delegate
            {
                int n = LagFinder.Start(Prefs.LagFinderDeep.Value);
                _engine.Notify(n == 0 ? "Lag Finder: no mod update loops found" : "Lag Finder timing " + n + " mod callbacks");
            }).SetTooltip("Play normally for a minute, then check the list.");
            page.CreateFunction("Stop", Red, LagFinder.Stop);
            page.CreateFunction("Reset Numbers", Yellow, delegate { LagFinder.Ledger.Reset(); });
            // Deep Scan only saves; the tooltip tells the player to press Start again for it to
            // take effect.
            BindBool(page, "Deep Scan", Red, Prefs.LagFinderDeep, Prefs.SaveSoon).SetTooltip("Also time mods' Harmony patches and their own scripts. Press Start again after changing.");
            page.CreateFunction("Save Report File", Yellow, delegate
            {
                // The report goes into a RealView folder under MelonLoader's UserData directory.
                // WriteReport returns the path, which is logged.
                var path = LagFinder.WriteReport(Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "RealView"));
                Log.Msg("Lag report written to " + path);
                _engine.Notify("Report saved in UserData/RealView");
            });
            // Ten blank rows for the ranked mods. The copied index ties each row to a rank, and
            // the details dialog looks that rank up again when the row is clicked.
            for (int i = 0; i < LagRows; i++)
            {
                int index = i;
                _lagRows.Add(page.CreateFunction(string.Empty, Color.white, delegate { ShowLagDetails(index); }));
            }
        }

        private void BuildShield()
        {
            var page = Sub("Log Shield", Yellow);
            _shieldBlocked = Label(page, Yellow);
            _shieldRate = Label(page, Gray);
            _guardState = Label(page, Accent);
            // Each broken-script row opens details for the script at that position in
            // ScriptGuard.Scripts when clicked.
            for (int i = 0; i < BrokenRows; i++)
            {
                int index = i;
                _brokenRows.Add(page.CreateFunction(string.Empty, Gray, delegate { ShowBrokenDetails(index); }));
            }
            page.CreateFunction("Turn Broken Scripts Back On", Green, delegate
            {
                // RestoreSwitchedOff returns how many scripts it turned back on; a result of 0
                // gets its own notice.
                int n = ScriptGuard.RestoreSwitchedOff();
                _engine.Notify(n == 0 ? "No scripts are switched off" : "Turned " + n + " script(s) back on");
            });
            // Header row for the spam lines; clicking it does nothing.
            page.CreateFunction("Most repeated messages:", Gray, delegate { });
            // Spam rows are plain labels with no click action.
            for (int i = 0; i < SpamRows; i++) _spamRows.Add(Label(page, Gray));
        }

        private void BuildHud()
        {
            var page = Sub("HUD", Teal);
            // Position is the twin of the root Performance HUD control. Size below only saves, and
            // runs from 0.5 to 2.5 in steps of 0.1.
            BindEnum(page, "Position", Teal, Prefs.Hud, delegate { OnSimpleChanged(); });
            BindEnum(page, "Detail", Teal, Prefs.HudInfo, delegate { OnSimpleChanged(); });
            BindFloat(page, "Size", Teal, Prefs.HudScale, 0.1f, 0.5f, 2.5f, Prefs.SaveSoon);
        }

        private void BuildTools()
        {
            var page = Sub("Tools", Gray);
            BindBool(page, "Notifications", Gray, Prefs.Notifications, Prefs.SaveSoon);
            BindBool(page, "Memory Guard", Gray, Prefs.MemoryGuard, Prefs.SaveSoon)
                .SetTooltip("Warns before Windows runs out of memory (the usual cause of BONELAB crashes on 16 GB PCs) and explains the last crash.");
            // Refresh gives this the same memory text and colour as the Live Stats memory line.
            _memoryState = Label(page, Gray);
            // Its text is the last-session summary. Clicking opens the full details, or the
            // summary again when the details are empty.
            _lastSession = page.CreateFunction("…", Gray, delegate
            {
                var details = SessionWatch.LastSessionDetails;
                Menu.DisplayDialog("Last session", details.Length > 0 ? details : SessionWatch.LastSessionSummary, null, null, null);
            });
            // Sets Mode to Off, syncs both Quality Mode controls, saves, then reapplies graphics.
            page.CreateFunction("Give Graphics Back To Game", Yellow, delegate
            {
                Prefs.Mode.Value = QualityMode.Off;
                SyncAll();
                Prefs.SaveSoon();
                _engine.ApplyGraphicsMode(true);
            });
            page.CreateFunction("Write Diagnostics To Log", Gray, WriteDiagnostics);
            // Reset runs only through the dialog's confirm action; opening the dialog changes
            // nothing.
            page.CreateFunction("Reset RealView Settings", Red, delegate
            {
                Menu.DisplayDialog("Reset RealView?", "All RealView settings go back to defaults.", null, ResetAll, null);
            });
            // Version line; clicking it does nothing.
            page.CreateFunction("RealView " + RealViewMod.Version + " · Made By Robin", Accent, delegate { });
        }

        // ------------------------------------------------------------------
        // Display

        private void Refresh()
        {
            // Refresh reads everything from the engine and static services on each call. It keeps
            // no state of its own beyond the label texts.
            var perf = _engine.Perf;
            // The target rate comes from the frame interval: 0.0111 s gives 90, and 0.00833 s
            // gives 120.
            float target = 1f / perf.TargetInterval;
            float fps = perf.Frames.AverageFps(1f);
            float low = perf.Frames.PercentileLowFps(1f, 10f);
            // Unscaled time, so a paused game or a changed time scale does not shift the hitch
            // windows below.
            float now = Time.unscaledTime;

            // Before the engine has started, the status line shows a waiting message instead of an
            // FPS of 0.
            _status.ElementName = _engine.Started
                ? fps.ToString("0") + " FPS · " + _engine.ModeLabel()
                : "Waiting for the game…";
            // The status line and the FPS line share one colour rule; see ColorFor.
            _status.ElementColor = ColorFor(fps, target);

            Set(_statFps, "FPS " + fps.ToString("0.0") + " / " + target.ToString("0"), ColorFor(fps, target));
            // The 1% low uses the same thresholds against the same target.
            Set(_statLow, "1% low " + low.ToString("0"), ColorFor(low, target));
            // The budget is the frame interval in ms: 1/90 s shows as 11.1.
            Set(_statFrame, "Frame " + perf.Frames.AverageMs(1f).ToString("0.0") + " ms (budget " + (perf.TargetInterval * 1000f).ToString("0.0") + ")");
            // Without a GPU reading, the line says why instead of showing 0.
            Set(_statGpu, perf.GpuKnown ? "GPU " + perf.GpuMs.ToString("0.0") + " ms" : "GPU time not reported by headset");
            // Hz is the headset's refresh rate, so there is a separate PC FPS line above.
            Set(_statTarget, "Refresh " + perf.RefreshRate.ToString("0") + " Hz" + (perf.RefreshFromHeadset ? "" : " (assumed)"));
            Set(_statMode, _engine.ModeLabel());
            // Hitches per minute, counted over the last 60 seconds.
            Set(_statHitch, "Hitches/min " + perf.Stutters.PerMinute(now, 60f).ToString("0"));
            // The top three stutter causes in the last 60 seconds, ordered by count, each shown as
            // its description and count. With none, the line says so.
            var top = perf.Stutters.Count(now, 60f).OrderByDescending(kv => kv.Value).Take(3)
                .Select(kv => StutterClassifier.Describe(kv.Key) + " " + kv.Value);
            Set(_statCauses, "Causes: " + (top.Any() ? string.Join(", ", top) : "none"));
            Set(_statGc, "GC: " + _engine.Smooth.GcStatus + ", last " + _engine.Smooth.LastGcMs.ToString("0") + " ms");
            Set(_statLogs, "Game logs " + LogShield.LogsPerSecond.ToString("0.#") + "/s, " + LogShield.Blocked.ToString("N0") + " blocked");
            Set(_statDropped, "Dropped frames " + perf.DroppedFrames.ToString("N0"));
            var mem = _engine.Memory;
            // Memory colour: Critical is red, Low is yellow, and anything else is gray.
            var memCol = mem.Level == MemoryLevel.Critical ? Red : mem.Level == MemoryLevel.Low ? Yellow : Gray;
            // The same text and colour go to the Live Stats line and to the Tools page.
            Set(_statMemory, Prefs.MemoryGuard.Value ? mem.Status : "Memory Guard off", memCol);
            Set(_memoryState, Prefs.MemoryGuard.Value ? mem.Status : "Memory Guard off", memCol);
            Set(_lastSession, "Last session: " + SessionWatch.LastSessionSummary);
            Set(_statGame, mem.GameStatus);
            var cleaner = _engine.Cleaner;
            // Cleaner colour: a broken cleaner shows red even when enabled; otherwise enabled is
            // teal and off is gray.
            Set(_cleanState, cleaner.Status, cleaner.Broken ? Red : Prefs.Cleaner.Value ? Teal : Gray);
            Set(_cleanTotals, cleaner.Totals);
            Set(_cleanLast, cleaner.LastAction);
            Set(_cleanGame, mem.GameStatus);
            Set(_cleanNow, "Clean Now (unused " + cleaner.BoostMinutes().ToString("0.#") + "+ min)");
            // Sharpen status turns yellow while its trial waits for confirmation.
            Set(_sharpenState, _engine.Sharpen.Status, _engine.Sharpen.OnTrial ? Yellow : Gray);
            var extrasLine = _engine.ExtrasStatus();
            // The extras line is blue when it starts with 'On' and yellow when it contains
            // 'aused', which matches both 'Paused' and 'paused'. Anything else is gray.
            Set(_extrasState, extrasLine, extrasLine.StartsWith("On", System.StringComparison.Ordinal) ? Blue : extrasLine.Contains("aused") ? Yellow : Gray);
            // Blank while graphics are not being managed.
            Set(_extrasDetail, _engine.Graphics.Managing ? "Now: " + _engine.Graphics.TuningStatus : "");
            Set(_extrasLast, string.IsNullOrEmpty(_engine.LastExtrasChange) ? "" : "Budget: " + _engine.LastExtrasChange);

            var gov = _engine.Governor;
            // Governor is null whenever Auto is not the active mode, so the tier line names the
            // current mode instead.
            Set(_autoTier, gov != null ? "Tier " + gov.Tier + ": " + TierTable.Name(gov.Tier) + (gov.CpuLimited ? " · CPU-limited" : "") : "Auto is not the active mode (" + Prefs.Mode.Value + ")", Purple);
            Set(_autoLast, string.IsNullOrEmpty(_engine.LastAutoChange) ? "No changes yet" : _engine.LastAutoChange);

            Set(_smoothGc, "GC: " + _engine.Smooth.GcStatus);
            // The lag and shield rows are refreshed on every Refresh, even when another tracked
            // page is open.
            RefreshLag();
            RefreshShield();
        }

        private void RefreshShield()
        {
            Set(_shieldBlocked, "Blocked " + LogShield.Blocked.ToString("N0") + " of " + LogShield.Seen.ToString("N0") + " log lines");
            // Adds '(errors-only mode)' whenever FilterFallback is set.
            Set(_shieldRate, "Game logs now " + LogShield.LogsPerSecond.ToString("0.#") + "/s" + (LogShield.FilterFallback ? " (errors-only mode)" : ""));

            var scripts = ScriptGuard.Scripts;
            int disabled = ScriptGuard.SwitchedOffCount;
            // 'Guard off' takes priority over the count, so a disabled guard never shows its
            // earlier findings.
            Set(_guardState,
                !ScriptGuard.Enabled ? "Broken Script Guard is off"
                : scripts.Count == 0 ? "No broken scripts found"
                : "Broken scripts: " + scripts.Count + " found, " + disabled + " switched off");

            // Rows past the number of found scripts are blanked: with 2 scripts, rows 3 to 5 show
            // nothing.
            for (int i = 0; i < _brokenRows.Count; i++)
            {
                if (i >= scripts.Count)
                {
                    Set(_brokenRows[i], string.Empty);
                    continue;
                }
                var s = scripts[i];
                // Switched off takes priority over protected, and anything else is only silenced.
                // Script and object names are cut to 16 characters by Short.
                string state = s.SwitchedOff ? "off" : s.Protected ? "kept (player/game)" : "silenced";
                Set(_brokenRows[i], Short(s.Script, 16) + " · " + Short(s.Object, 16) + " · " + state,
                    s.SwitchedOff ? Red : Yellow);
            }

            // Asks for at most SpamRows entries and blanks every row beyond what comes back.
            var top = LogShield.TopSpam(SpamRows);
            for (int i = 0; i < _spamRows.Count; i++)
            {
                Set(_spamRows[i], i < top.Count ? top[i].Total.ToString("N0") + "× " + Short(top[i].Key, 34) : string.Empty);
            }
        }

        private void RefreshLag()
        {
            // Active but not yet Running means callbacks are still being prepared. Only the
            // pending count is shown, and the rows keep their old text.
            if (LagFinder.Active && !LagFinder.Running)
            {
                Set(_lagState, "Preparing… " + LagFinder.PendingCount + " left");
                return;
            }
            // Nothing measured and not running: show the hint and clear every row.
            if (!LagFinder.Running && LagFinder.Ledger.Frames == 0)
            {
                Set(_lagState, "Press Start, then play for a minute");
                foreach (var row in _lagRows) Set(row, string.Empty);
                return;
            }
            // After Stop, the rows below still come from the ledger, so the last results stay on
            // screen.
            Set(_lagState, LagFinder.Running
                ? "Running " + LagFinder.Seconds.ToString("0") + " s · " + LagFinder.PatchedCount + " callbacks · mods " + LagFinder.Ledger.LastFrameMs.ToString("0.00") + " ms"
                : "Stopped (last results below)");

            var mods = LagFinder.Ledger.RankMods();
            // Each mod's average is compared with the frame budget in ms.
            float budgetMs = _engine.Perf.TargetInterval * 1000f;
            for (int i = 0; i < _lagRows.Count; i++)
            {
                if (i >= mods.Count)
                {
                    Set(_lagRows[i], string.Empty);
                    continue;
                }
                var m = mods[i];
                // Share of the budget: at 90 Hz (11.1 ms), a 2 ms mod is 0.18 and shows red, 0.8
                // ms is 0.072 and shows yellow, and 0.3 ms is 0.027 and shows green. A zero budget
                // gives a share of 0, which shows green.
                float share = budgetMs > 0 ? (float)(m.AverageMs / budgetMs) : 0f;
                var col = share > 0.15f ? Red : share > 0.05f ? Yellow : Green;
                Set(_lagRows[i], (i + 1) + ". " + Short(m.Mod, 18) + " " + m.AverageMs.ToString("0.00") + " ms · peak " + m.PeakMs.ToString("0.0"), col);
            }
        }

        private void ShowLagDetails(int index)
        {
            // Ranks the mods again at click time, so the dialog shows whichever mod now holds this
            // rank. A row past the end does nothing.
            var mods = LagFinder.Ledger.RankMods();
            if (index >= mods.Count) return;
            var m = mods[index];
            var text = new System.Text.StringBuilder();
            // First line: average, peak, allocation per frame and log rate for the mod.
            text.Append("Avg " + m.AverageMs.ToString("0.00") + " ms, peak " + m.PeakMs.ToString("0.0") + " ms, " + m.AllocKbPerFrame.ToString("0.0") + " KB/frame, logs " + LagFinder.LogLinesPerSecond(m.Mod).ToString("0.#") + "/s\n");
            // Up to four of the mod's costliest sites follow, one per line; TrimEnd removes the
            // last newline.
            foreach (var s in LagFinder.Ledger.RankSites(m.Mod).Take(4))
            {
                text.Append(Short(s.Site, 40) + ": " + s.AverageMs.ToString("0.00") + " ms\n");
            }
            Menu.DisplayDialog(m.Mod, text.ToString().TrimEnd(), null, null, null);
        }

        private void ShowBrokenDetails(int index)
        {
            // Looks the script up by index at click time; if the list has shrunk, no dialog opens.
            var scripts = ScriptGuard.Scripts;
            if (index >= scripts.Count) return;
            var s = scripts[index];
            // Same priority as the row text: switched off, then protected, then silenced.
            string what = s.SwitchedOff ? "Switched off (Turn Broken Scripts Back On undoes this)."
                : s.Protected ? "Left running: it belongs to your player or the game. Its errors are silenced."
                : "Left running; its errors are silenced. Turn on Switch Off Broken Scripts to disable it.";
            // The title is cut to 28 characters, the object to 40 and the error to 90.
            Menu.DisplayDialog(Short(s.Script, 28), "On " + Short(s.Object, 40) + "\n" + Short(s.Error, 90) + "\n" + s.Errors.ToString("N0") + "+ errors\n" + what, null, null, null);
        }

        // ------------------------------------------------------------------
        // Actions that react to changed settings

        private void OnSmoothingChanged()
        {
            // Save, then pull the value into both Smoothing controls, then have the engine apply
            // it.
            Prefs.SaveSoon();
            SyncAll();
            _engine.ApplySmoothing();
        }

        private void OnLookChanged()
        {
            // Same order for the Look preset, which also has two controls.
            Prefs.SaveSoon();
            SyncAll();
            _engine.Look.Apply();
        }

        private void OnSharpenToggled(bool on)
        {
            // Switching off needs no confirmation.
            if (!on)
            {
                _engine.Sharpen.SwitchOff();
                return;
            }
            // The trial starts before the dialog opens, so the picture is already sharpened while
            // the question is shown.
            _engine.Sharpen.StartTrial();
            Menu.DisplayDialog("Sharpen is on",
                "Does the picture look right in BOTH eyes? Press Yes to keep it. "
                + "If you do nothing it switches itself off in 20 seconds.",
                null,
                delegate
                {
                    // Confirm returns whether Sharpen was kept; when it returns false, the notice
                    // tells the player to switch it on again. SyncAll then sets the toggle from
                    // Sharpen.Wanted.
                    bool kept = _engine.Sharpen.Confirm();
                    SyncAll();
                    _engine.Notify(kept ? "Sharpen kept on" : "Too late: Sharpen is off. Switch it on again to keep it.");
                },
                delegate
                {
                    // Declining switches Sharpen off, and SyncAll then clears the toggle.
                    _engine.Sharpen.SwitchOff();
                    SyncAll();
                });
        }

        /// <summary>
        /// Used by the HUD controls: save and sync their twins; no engine method is called.
        /// </summary>
        private void OnSimpleChanged()
        {
            Prefs.SaveSoon();
            SyncAll();
        }

        private void SwitchLookToCustom()
        {
            // Only a preset change needs SyncAll, to show Custom in both Preset controls; the
            // slider values are already stored.
            if (Prefs.Look.Value != LookPreset.Custom)
            {
                Prefs.Look.Value = LookPreset.Custom;
                SyncAll();
            }
            // Save and reapply on every move, whether or not the preset changed.
            Prefs.SaveSoon();
            _engine.Look.Apply();
        }

        // ------------------------------------------------------------------
        // BoneLib element helpers (stored value is the source of truth)

        private EnumElement BindEnum<T>(Page page, string name, Color color, MelonLoader.MelonPreferences_Entry<T> entry, Action<T> changed) where T : struct, Enum
        {
            // The control's callback writes the stored entry first and then runs changed with the
            // new value, so changed always sees the entry already updated.
            var element = page.CreateEnum(name, color, entry.Value, delegate(Enum v)
            {
                entry.Value = (T)v;
                changed?.Invoke((T)v);
            });
            // Registers a syncer that pushes entry.Value back into this control.
            _syncers.Add(() => SetEnum(element, entry.Value));
            return element;
        }

        private IntElement BindInt(Page page, string name, Color color, MelonLoader.MelonPreferences_Entry<int> entry, int step, int min, int max, Action changed)
        {
            // Same store-then-notify pattern; step, min and max are handed to the control.
            var element = page.CreateInt(name, color, entry.Value, step, min, max, delegate(int v)
            {
                entry.Value = v;
                changed?.Invoke();
            });
            // Writes back only when the control differs from the entry.
            _syncers.Add(delegate { if (element.Value != entry.Value) element.Value = entry.Value; });
            return element;
        }

        private FloatElement BindFloat(Page page, string name, Color color, MelonLoader.MelonPreferences_Entry<float> entry, float step, float min, float max, Action changed)
        {
            var element = page.CreateFloat(name, color, entry.Value, step, min, max, delegate(float v)
            {
                entry.Value = v;
                changed?.Invoke();
            });
            // Floats are compared with a 0.0001 tolerance, so tiny rounding differences between
            // the control and the entry do not cause a write.
            _syncers.Add(delegate { if (Math.Abs(element.Value - entry.Value) > 0.0001f) element.Value = entry.Value; });
            return element;
        }

        private BoolElement BindBool(Page page, string name, Color color, MelonLoader.MelonPreferences_Entry<bool> entry, Action changed)
        {
            var element = page.CreateBool(name, color, entry.Value, delegate(bool v)
            {
                entry.Value = v;
                changed?.Invoke();
            });
            // Writes back only when the control differs from the entry.
            _syncers.Add(delegate { if (element.Value != entry.Value) element.Value = entry.Value; });
            return element;
        }

        private void Toggle(Page page, string name, MelonLoader.MelonPreferences_Entry<bool> entry, string tooltip)
        {
            // Every Smoothness toggle is green and reapplies smoothing after saving.
            BindBool(page, name, Green, entry, delegate
            {
                Prefs.SaveSoon();
                _engine.ApplySmoothing();
            }).SetTooltip(tooltip);
        }

        private static void SetEnum(EnumElement element, Enum value)
        {
            // Nothing to do for a null control or value, or when the selection already matches.
            if (element == null || value == null || Equals(element.Value, value))
            {
                return;
            }
            // BoneLib keeps the selection in an index field.
            var values = Enum.GetValues(value.GetType());
            // The index field is set to the value's position plus one: for the third option, at
            // position 2, it becomes 3. If the value is not in its enum type, or the field was not
            // found, only Value is set.
            int index = Array.IndexOf(values, value);
            if (index >= 0)
            {
                EnumIndexField?.SetValue(element, index + 1);
            }
            element.Value = value;
        }

        /// <summary>
        /// Looked up once by reflection. It is null if EnumElement has no private instance field of
        /// that name, and SetEnum then skips it.
        /// </summary>
        private static readonly FieldInfo EnumIndexField =
            typeof(EnumElement).GetField("_index", BindingFlags.Instance | BindingFlags.NonPublic);

        private Page Sub(string name, Color color)
        {
            // Sub-pages hang off the root with the same arguments Build passes for the root page.
            var page = _root.CreatePage(name, color, 0, true);
            Track(page);
            return page;
        }

        private void Track(Page page)
        {
            _pages.Add(page);
        }

        /// <summary>
        /// A label is a button whose click does nothing; it shows '…' until Refresh writes it.
        /// </summary>
        private static FunctionElement Label(Page page, Color color)
        {
            return page.CreateFunction("…", color, delegate { });
        }

        private void WriteDiagnostics()
        {
            // Builds one multi-line report and writes it to the log in a single Log.Msg call.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("RealView " + RealViewMod.Version + " diagnostics");
            sb.AppendLine("Mode " + _engine.ModeLabel() + ", smoothing " + Prefs.Smoothing.Value + ", look " + Prefs.Look.Value);
            sb.AppendLine("Engine: " + _engine.Graphics.Describe());
            // Null profiles are named instead of serialized: 'game control' when nothing is
            // applied, and 'not captured' when the game settings were never read.
            sb.AppendLine("Applied: " + (_engine.Graphics.Applied?.Serialize() ?? "game control"));
            sb.AppendLine("Game settings: " + (_engine.Graphics.Original?.Serialize() ?? "not captured"));
            sb.AppendLine("Refresh " + _engine.Perf.RefreshRate.ToString("0") + " Hz (headset " + _engine.Perf.RefreshFromHeadset + "), GPU " + (_engine.Perf.GpuKnown ? _engine.Perf.GpuMs.ToString("0.0") + " ms" : "n/a"));
            sb.AppendLine("GC: " + _engine.Smooth.GcStatus + ", manual collections " + _engine.Smooth.ManualCollections + ", last " + _engine.Smooth.LastGcMs.ToString("0") + " ms");
            sb.AppendLine(_engine.Memory.Describe() + " (guard " + (Prefs.MemoryGuard.Value ? "on" : "off") + ", running lighter " + _engine.Smooth.MemoryPressure + ")");
            sb.AppendLine(_engine.Memory.GameStatus + ", " + _engine.Memory.GameWorkingSetMb + " MB in RAM");
            sb.AppendLine("Smart Cleaner " + (Prefs.Cleaner.Value ? "on" : "off") + " (" + Prefs.CleanerMinutes.Value + " min, unseen only " + Prefs.CleanUnseenOnly.Value + ", free memory " + Prefs.ReclaimMemory.Value + ", map items " + Prefs.CleanMapItems.Value + "): "
                + "far sooner " + Prefs.CleanFarSooner.Value + "; " + _engine.Cleaner.Status + "; " + _engine.Cleaner.Totals
                + "; map items " + _engine.Cleaner.MapItems + " (" + _engine.Cleaner.MapSpawns + " from spawners); unloading " + (_engine.Cleaner.UnloadWorks ? "ok" : "off") + "; played " + _engine.Cleaner.PlayMinutes.ToString("0") + " min; last: " + _engine.Cleaner.LastAction);
            sb.AppendLine("Level loads seen " + _engine.Levels.Loads + " (stream " + _engine.Levels.Status + ", loading " + _engine.Smooth.Loading + "), levels scanned " + _engine.Cleaner.LevelScans);
            sb.AppendLine(_engine.Sharpen.Status + " (strength " + Prefs.SharpenStrength.Value.ToString("0.##") + ")");
            sb.AppendLine("Shadows & Reflections: " + _engine.ExtrasStatus() + " (sharp " + Prefs.SharpShadows.Value + ", far " + Prefs.FarShadows.Value
                + ", ambient " + Prefs.AmbientShadows.Value + " x" + Prefs.AmbientStrength.Value.ToString("0.##") + ", "
                + "reflections " + Prefs.ExtraReflections.Value + ", budget " + Prefs.SmartBudget.Value + "); step " + _engine.ExtrasStep + "/" + _engine.Realism.Steps + "; "
                + _engine.Graphics.TuningStatus + "; last: " + (_engine.LastExtrasChange.Length > 0 ? _engine.LastExtrasChange : "none")
                + "; base: " + (_engine.ActiveBase?.Serialize() ?? "none")
                + (_engine.Graphics.FailedSettings.Length > 0 ? "; refused so far: " + _engine.Graphics.FailedSettings : ""));
            // Newlines in the session details are replaced with spaces to keep that entry on one
            // line.
            sb.AppendLine("Last session: " + (SessionWatch.LastSessionDetails.Length > 0 ? SessionWatch.LastSessionDetails.Replace('\n', ' ') : SessionWatch.LastSessionSummary));
            // Unity's own loading, upload and maximum-delta settings, read directly from the
            // engine statics.
            sb.AppendLine("Loading priority " + Application.backgroundLoadingPriority + ", upload " + QualitySettings.asyncUploadTimeSlice + " ms / " + QualitySettings.asyncUploadBufferSize + " MB, max delta " + Time.maximumDeltaTime.ToString("0.###"));
            sb.AppendLine("Log handler " + (LogShield.HandlerActive ? "active" : "not installed") + ", blocked " + LogShield.Blocked.ToString("N0") + "/" + LogShield.Seen.ToString("N0"));
            sb.AppendLine("Broken scripts: " + ScriptGuard.Scripts.Count + " found, " + ScriptGuard.SwitchedOffCount + " switched off (switching off " + (Prefs.SwitchOffBroken.Value ? "on" : "off") + ")");
            // One indented line per broken script, using the same switched off, protected and
            // silenced priority as the menu.
            foreach (var s in ScriptGuard.Scripts)
            {
                sb.AppendLine("  " + s.Script + " on '" + s.Object + "' at " + s.Site + ": " + s.Errors.ToString("N0") + "+ errors, " + (s.SwitchedOff ? "switched off" : s.Protected ? "protected" : "silenced") + " (" + s.Error + ")");
            }
            // Hitch counts here cover the last 300 seconds, not the 60 used on the Live Stats
            // page.
            foreach (var kv in _engine.Perf.Stutters.Count(Time.unscaledTime, 300f))
            {
                sb.AppendLine("  hitches (5 min) " + StutterClassifier.Describe(kv.Key) + ": " + kv.Value);
            }
            Log.Msg(sb.ToString());
            _engine.Notify("Diagnostics written to the MelonLoader log");
        }

        private void ResetAll()
        {
            // Every entry in the 'RealView' preference category is reset to its default.
            foreach (var e in MelonLoader.MelonPreferences.GetCategory("RealView").Entries)
            {
                e.ResetToDefault();
            }
            // Seed Custom from the game's actual settings so it starts correct.
            if (_engine.Graphics.RefreshOriginal() != null)
            {
                // Custom then takes the captured game settings with sharpness fixed at 0.35 and
                // 16x anisotropic on, and is marked initialized. If capture fails, Custom keeps
                // its defaults and the flag is not set.
                Prefs.SetCustomProfile(_engine.Graphics.Original with { TextureSharpness = 0.35f, Anisotropic16x = true });
                Prefs.CustomInitialized.Value = true;
            }
            // SaveNow rather than SaveSoon, so the reset is saved at once.
            Prefs.SaveNow();
            // Sync first so every control shows the defaults. Then reapply smoothing, graphics and
            // look, and switch Sharpen off, since its toggle is not a preference entry.
            SyncAll();
            _engine.ApplySmoothing();
            _engine.ApplyGraphicsMode(true);
            _engine.Look.Apply();
            _engine.Sharpen.SwitchOff();
            _engine.Notify("RealView settings reset to defaults");
        }

        // ------------------------------------------------------------------
        // Small helpers

        private static void Set(FunctionElement element, string text, Color? color = null)
        {
            // Null-safe, and writes only on change, so repeated refreshes with the same text leave
            // the control alone. A call without a colour keeps the control's current colour.
            if (element == null) return;
            if (element.ElementName != text) element.ElementName = text;
            if (color.HasValue && element.ElementColor != color.Value) element.ElementColor = color.Value;
        }

        private static Color ColorFor(float fps, float target)
        {
            // Ratio of fps to target: with a target of 90, 88 gives 0.978 (green), 80 gives 0.889
            // (yellow) and 70 gives 0.778 (red). A target of 0 or less counts as on target.
            float ratio = target <= 0f ? 1f : fps / target;
            return ratio >= 0.97f ? Green : ratio >= 0.85f ? Yellow : Red;
        }

        private static string Short(string s, int max)
        {
            // Null becomes empty. Longer text is cut to max - 1 characters plus an ellipsis, so
            // the result is exactly max long: with max 16, a 20-character name keeps 15 characters
            // and gains '…'.
            return string.IsNullOrEmpty(s) || s.Length <= max ? s ?? string.Empty : s.Substring(0, max - 1) + "…";
        }

        private static MsaaOption ToMsaa(int v)
        {
            // Rounds down to the nearest option: 6 gives x4, 3 gives x2, and 0 or a negative count
            // gives x1.
            return v >= 8 ? MsaaOption.x8 : v >= 4 ? MsaaOption.x4 : v >= 2 ? MsaaOption.x2 : MsaaOption.x1;
        }

        private static int FromMsaa(MsaaOption o)
        {
            // Inverse of ToMsaa for the four options; any other value becomes 1.
            return o == MsaaOption.x8 ? 8 : o == MsaaOption.x4 ? 4 : o == MsaaOption.x2 ? 2 : 1;
        }

        private static Texture2D LoadLogo()
        {
            // The logo is an embedded resource; a missing one gives a null stream and no logo.
            using (var stream = typeof(RealViewMenu).Assembly.GetManifestResourceStream("RealView.icon.png"))
            {
                if (stream == null) return null;
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    // The 2x2 size is only a starting size. LoadImage replaces it with the PNG's
                    // own size on success; on failure, null is returned.
                    var tex = new Texture2D(2, 2);
                    if (tex.LoadImage(memory.ToArray()))
                    {
                        // Keep asset unloading from freeing it.
                        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        return tex;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Shared palette for labels and controls, as RGB values from 0 to 1.
        /// </summary>
        private static readonly Color Accent = new Color(0.31f, 0.82f, 1.00f);
        private static readonly Color Green = new Color(0.49f, 1.00f, 0.54f);
        private static readonly Color Yellow = new Color(1.00f, 0.83f, 0.30f);
        private static readonly Color Red = new Color(1.00f, 0.42f, 0.42f);
        private static readonly Color Purple = new Color(0.72f, 0.55f, 1.00f);
        private static readonly Color Orange = new Color(1.00f, 0.60f, 0.25f);
        private static readonly Color Gray = new Color(0.72f, 0.72f, 0.72f);
        private static readonly Color Teal = new Color(0.30f, 0.95f, 0.85f);
        private static readonly Color Blue = new Color(0.50f, 0.66f, 1.00f);
    }
}
