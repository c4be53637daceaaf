/*
 * Registers every setting as a typed MelonPreferences entry in one category and keeps them in
 * static fields. Init must run before any field is read, because each entry starts as null until
 * Init assigns it. CustomProfile and SetCustomProfile convert between the Custom entries and a
 * GraphicsProfile, and both pass the values through Sanitized. Saving from code is deferred:
 * SaveSoon sets a deadline on Game.Clock, Tick writes the file once that deadline has passed, and
 * SaveNow writes it at once and cancels any pending deadline.
 */
using Il2CppInterop.Runtime;
using MelonLoader;
using RealView.Core;
using RealView.Game;
using UnityEngine;

namespace RealView.Settings
{
    /// <summary>
    /// MelonPreferences wiring. All settings live in the RealView category.
    /// </summary>
    internal static class Prefs
    {
        /// <summary>
        /// A value of -1 means no save is pending. Any other value is the Game.Clock time at or
        /// after which Tick writes the file.
        /// </summary>
        private static float _saveAt = -1f;
        /// <summary>
        /// Stays null until Init. The SaveToFile calls use ?. on it, so saving before Init does
        /// nothing.
        /// </summary>
        private static MelonPreferences_Category? _cat;

        // ---- shared, cross-profile ----
        public static MelonPreferences_Entry<QualityMode> Mode = null!;
        public static MelonPreferences_Entry<SmoothLevel> Smoothing = null!;
        public static MelonPreferences_Entry<bool> Notifications = null!;
        /// <summary>
        /// Stored in the file like the user settings, so the copy from game settings is only marked
        /// done once.
        /// </summary>
        public static MelonPreferences_Entry<bool> CustomInitialized = null!;

        // ---- Custom graphics ----
        public static MelonPreferences_Entry<int> RenderScale = null!;
        public static MelonPreferences_Entry<int> Msaa = null!;
        public static MelonPreferences_Entry<Level> Smaa = null!;
        public static MelonPreferences_Entry<Level> Shadows = null!;
        public static MelonPreferences_Entry<int> ShadowCascades = null!;
        public static MelonPreferences_Entry<Level> Hbao = null!;
        public static MelonPreferences_Entry<Level> Ssr = null!;
        public static MelonPreferences_Entry<Level> Volumetrics = null!;
        public static MelonPreferences_Entry<Level> Bloom = null!;
        public static MelonPreferences_Entry<int> LodBias = null!;
        public static MelonPreferences_Entry<Foveation> FoveationLevel = null!;

        public static MelonPreferences_Entry<float> TextureSharpness = null!;
        public static MelonPreferences_Entry<bool> Anisotropic = null!;

        // ---- saved profiles ----
        public static MelonPreferences_Entry<string> Slot1 = null!;
        public static MelonPreferences_Entry<string> Slot2 = null!;
        public static MelonPreferences_Entry<string> Slot3 = null!;

        // ---- Auto tuner ----
        public static MelonPreferences_Entry<TargetRate> Target = null!;
        public static MelonPreferences_Entry<Aggressiveness> AutoSpeed = null!;
        /// <summary>
        /// Together with MaxTier, a tier index; the descriptions give the range as 0 to 6. Only the
        /// raw integers are stored here.
        /// </summary>
        public static MelonPreferences_Entry<int> MinTier = null!;
        public static MelonPreferences_Entry<int> MaxTier = null!;
        public static MelonPreferences_Entry<bool> LockResolution = null!;
        public static MelonPreferences_Entry<bool> LockFoveation = null!;
        // Internal: tier the tuner settled on last session, so it starts from there.
        public static MelonPreferences_Entry<int> LastAutoTier = null!;

        // ---- performance ----
        public static MelonPreferences_Entry<bool> CpuBoost = null!;
        public static MelonPreferences_Entry<bool> SmartGc = null!;
        public static MelonPreferences_Entry<bool> ModGc = null!;
        public static MelonPreferences_Entry<bool> SmoothStreaming = null!;
        public static MelonPreferences_Entry<bool> CleanOnLoad = null!;
        public static MelonPreferences_Entry<bool> LogShield = null!;
        public static MelonPreferences_Entry<bool> ScriptGuard = null!;
        public static MelonPreferences_Entry<bool> SwitchOffBroken = null!;

        // ---- realism (what the lighter quality modes give up) ----
        public static MelonPreferences_Entry<bool> SharpShadows = null!;
        public static MelonPreferences_Entry<bool> FarShadows = null!;
        public static MelonPreferences_Entry<Extra> AmbientShadows = null!;
        public static MelonPreferences_Entry<float> AmbientStrength = null!;
        public static MelonPreferences_Entry<Extra> ExtraReflections = null!;
        public static MelonPreferences_Entry<bool> SmartBudget = null!;

        // ---- memory safety ----
        public static MelonPreferences_Entry<bool> MemoryGuard = null!;

        // ---- Smart Cleaner ----
        public static MelonPreferences_Entry<bool> Cleaner = null!;
        public static MelonPreferences_Entry<int> CleanerMinutes = null!;
        public static MelonPreferences_Entry<bool> CleanUnseenOnly = null!;
        public static MelonPreferences_Entry<bool> CleanMapItems = null!;
        public static MelonPreferences_Entry<bool> CleanFarSooner = null!;
        public static MelonPreferences_Entry<bool> ReclaimMemory = null!;

        // ---- detail ----
        public static MelonPreferences_Entry<bool> Sharpen = null!;
        public static MelonPreferences_Entry<float> SharpenStrength = null!;
        public static MelonPreferences_Entry<LookPreset> Look = null!;

        // ---- look ----
        public static MelonPreferences_Entry<float> LookStrength = null!;
        public static MelonPreferences_Entry<float> Exposure = null!;
        public static MelonPreferences_Entry<float> Contrast = null!;
        public static MelonPreferences_Entry<float> Saturation = null!;
        public static MelonPreferences_Entry<float> Temperature = null!;
        public static MelonPreferences_Entry<float> Tint = null!;
        public static MelonPreferences_Entry<float> Vignette = null!;
        public static MelonPreferences_Entry<Tonemapper> Tonemap = null!;

        // ---- HUD ----
        public static MelonPreferences_Entry<HudMode> Hud = null!;
        public static MelonPreferences_Entry<HudDetail> HudInfo = null!;
        public static MelonPreferences_Entry<float> HudScale = null!;

        // ---- Lag Finder ----
        public static MelonPreferences_Entry<bool> LagFinderDeep = null!;

        public static void Init()
        {
            // The first argument is the category key that groups every entry in the preferences
            // file. The second argument is only its display title.
            _cat = MelonPreferences.CreateCategory("RealView", "RealView (Made By Evteno)");
            // The id string passed to E is the key the value is saved under. If the file already
            // holds a value for that id, that value replaces the default given here.
            Mode = E<QualityMode>("Mode", QualityMode.Auto,
                "Off = the game's own settings. Auto = hold your headset's refresh rate. "
                + "Performance/Balanced/Quality/Ultra/Extreme = fixed presets. Custom = the values below.");
            Smoothing = E<SmoothLevel>("Smoothing", SmoothLevel.Smooth,
                "Stutter and lag fixes. Off / Smooth (recommended) / Max (strongest, trades a little load speed for smoothness).");
            Notifications = E<bool>("Notifications", true,
                "Show a small notification when the Auto tuner changes quality or a broken script is found.");
            CustomInitialized = E<bool>("CustomInitialized", false,
                "Internal: the Custom values below were copied from your game settings.");

            RenderScale = E<int>("RenderScale", 100,
                "Custom: render scale in percent (50-200). Above 100 is supersampling (sharper, heavier).");
            // The id "MSAA" differs from the field name Msaa, so renaming the field alone does not
            // touch saved values.
            Msaa = E<int>("MSAA", 4, "Custom: MSAA samples (1, 2, 4, 8).");
            Smaa = E<Level>("SMAA", Level.Low, "Custom: post anti-aliasing quality.");
            Shadows = E<Level>("Shadows", Level.Medium,
                "Custom: shadow quality.");
            ShadowCascades = E<int>("ShadowCascades", 2,
                "Custom: shadow cascades (1-4). More = sharper shadows further away, more CPU and GPU.");
            // Saved under "AmbientOcclusion" even though the field is Hbao. Changing this string
            // would leave the old saved value unread.
            Hbao = E<Level>("AmbientOcclusion", Level.Low,
                "Custom: HBAO ambient occlusion (contact shadows).");
            // Saved under "Reflections" even though the field is Ssr.
            Ssr = E<Level>("Reflections", Level.Off,
                "Custom: screen-space reflections.");
            Volumetrics = E<Level>("Volumetrics", Level.Low, "Custom: volumetric lighting and fog.");
            Bloom = E<Level>("Bloom", Level.Medium, "Custom: bloom glow.");
            // A percentage, so the default of 150 keeps detail one and a half times as far. The 50
            // to 400 range exists only in this text; the stored value reaches a GraphicsProfile
            // only through Sanitized in CustomProfile.
            LodBias = E<int>("LODBias", 150,
                "Custom: level-of-detail distance in percent (50-400). Higher keeps full detail further away.");
            FoveationLevel = E<Foveation>("Foveation", Foveation.Wide,
                "Custom: foveated rendering. Off / Wide / Medium / Narrow (more savings, blurrier edges).");

            // A float from 0 to 1 by its description, carried into
            // GraphicsProfile.TextureSharpness through CustomProfile.
            TextureSharpness = E<float>("TextureSharpness", 0.35f,
                "Texture sharpness 0-1 (negative mip bias). Makes surfaces crisper at a distance.");
            Anisotropic = E<bool>("Anisotropic16x", true,
                "Force 16x anisotropic filtering: sharp floors and walls at angles, very cheap.");

            // The three slots are read through Slot(index), which maps 1 and 2 to Slot1 and Slot2
            // and every other index to Slot3.
            Slot1 = E<string>("Slot1", "", "Saved custom profile 1.");
            Slot2 = E<string>("Slot2", "", "Saved custom profile 2.");
            Slot3 = E<string>("Slot3", "", "Saved custom profile 3.");

            Target = E<TargetRate>("AutoTarget", TargetRate.Headset,
                "Frame rate the Auto tuner holds. Headset = your headset's refresh rate.");
            AutoSpeed = E<Aggressiveness>("AutoSpeed", Aggressiveness.Normal,
                "How quickly Auto reacts. Gentle changes less often, Fast reacts sooner.");
            MinTier = E<int>("AutoMinTier", 0,
                "Lowest tier Auto may use (0 Potato ... 6 Extreme).");
            MaxTier = E<int>("AutoMaxTier", 5,
                "Highest tier Auto may use (0 Potato ... 6 Extreme).");
            LockResolution = E<bool>("AutoLockResolution", false,
                "Auto keeps your Custom render scale and MSAA (no resolution changes, so no reallocation hitch).");
            LockFoveation = E<bool>("AutoLockFoveation", false,
                "Auto keeps your Custom foveation setting.");
            // The id is "AutoLastTier", not the field name.
            LastAutoTier = E<int>("AutoLastTier", -1,
                "Internal: the tier Auto settled on last session (it starts from here).");

            // Win32 offers a call for each of the three actions this text names: SetPriority,
            // SetPowerThrottling, and BeginTimerPeriod.
            CpuBoost = E<bool>("CpuBoost", true,
                "Raise BONELAB's process priority, stop Windows power throttling it, and use a 1 ms timer.");
            SmartGc = E<bool>("SmartGC", true,
                "Tune the game's garbage collector so it pauses less, and move collections to loading screens and pauses.");
            ModGc = E<bool>("ModGC", true,
                "Low-latency garbage collection for mods (.NET side).");
            SmoothStreaming = E<bool>("SmoothStreaming", true,
                "Spread asset loading and texture uploads over frames during gameplay (fewer spawn hitches) and go full speed on loading screens.");
            CleanOnLoad = E<bool>("CleanMemoryOnLoad", true,
                "Clean memory during loading screens so gameplay starts with a clean heap.");
            LogShield = E<bool>("LogSpamShield", true,
                "Stop repeated game log messages and their stack traces from eating frame time.");
            ScriptGuard = E<bool>("BrokenScriptGuard", true,
                "Find scripts that throw an error every frame (for example a broken modded gun), report them and stop their error spam.");
            SwitchOffBroken = E<bool>("SwitchOffBrokenScripts", false,
                "Optional: also switch the broken script itself off. Never touches your player rig or the game's own systems. Log Shield page can turn them back on.");

            // The descriptions are joined with +, so each one stays a single string in the file.
            SharpShadows = E<bool>("ExtraSharpShadows", false,
                "Shadows & Reflections: a 4096 shadow map in every quality mode (crisper shadow edges). "
                + "Little or no frame cost. Has no effect while Quality Mode is Off.");
            FarShadows = E<bool>("ExtraFarShadows", false,
                "Shadows & Reflections: shadows reach 50 m instead of 25 m in the lighter modes (uses the sharp shadow map).");
            AmbientShadows = E<Extra>("ExtraAmbientShadows", Extra.Off,
                "Shadows & Reflections: soft contact shadows where objects meet (the game's own ambient occlusion). "
                + "Off / Lite (subtle) / Full (the game's normal strength). Only added where the quality mode has none. "
                + "Roughly 1 to 2.5 ms a frame.");
            // The 0.5 to 2 range is only stated in this text. Realism copies the value as it is,
            // without clamping.
            AmbientStrength = E<float>("ExtraAmbientStrength", 1f,
                "Shadows & Reflections: how dark the ambient shadows are (0.5-2).");
            // The entry field is ExtraReflections, but Realism hands it on as
            // RealismSettings.Reflections.
            ExtraReflections = E<Extra>("ExtraReflections", Extra.Off,
                "Shadows & Reflections: reflections on shiny floors and metal (the game's own screen-space reflections). "
                + "Off / Lite (the game's low level) / Full (its medium level). Only added where the quality mode has none. "
                + "Roughly 1 to 2 ms a frame.");
            SmartBudget = E<bool>("ExtraSmartBudget", true,
                "Shadows & Reflections: when frames are being missed, pause ambient shadows first and reflections second, and bring them back when there is headroom again.");

            MemoryGuard = E<bool>("MemoryGuard", true,
                "Watch Windows memory: warn in the headset (naming the programs using it) before "
                + "BONELAB runs out, make the Smart Cleaner work faster while memory is low, run "
                + "lighter when it is almost gone, and explain at the next launch why the last session crashed.");

            Cleaner = E<bool>("SmartCleaner", true,
                "Remove spawned items (guns, props, NPCs, magazines) you have not held, holstered or stood next to for a while, so a long session stops growing. Items the level placed are never removed.");
            // Whole minutes with a default of 20. By the description, loose magazines and dead
            // NPCs go after a quarter of that, 5 minutes.
            CleanerMinutes = E<int>("SmartCleanerMinutes", 20,
                "Minutes an item must go unused before the Smart Cleaner removes it (10-60). Loose magazines and dead NPCs go four times sooner. Low memory shortens the wait.");
            CleanUnseenOnly = E<bool>("SmartCleanerUnseenOnly", true,
                "Only remove items while you are not looking at them, so nothing vanishes in front of you.");
            CleanMapItems = E<bool>("SmartCleanerMapItems", false,
                "Also remove items the level itself placed. Off by default: they can be part of the map or its story.");
            CleanFarSooner = E<bool>("SmartCleanerFarSooner", true,
                "Unused items more than 40 m away from you are removed after half the time: they were left behind, not put down.");
            ReclaimMemory = E<bool>("SmartCleanerReclaimMemory", true,
                "After items are removed, also destroy the spare copies the game keeps and unload models, textures and sounds nothing uses any more (they load again when needed).");

            Sharpen = E<bool>("Sharpen", false,
                "Experimental: sharpen the picture with the upscaler built into the game's renderer (FSR 1.0). "
                + "Costs a little GPU time. Checked on the desktop view only, so switch it on from the menu, "
                + "which asks you to confirm it looks right in the headset.");
            // The 0.3 to 1 range is stated here only and is not enforced in this class.
            SharpenStrength = E<float>("SharpenStrength", 0.8f, "Sharpen strength (0.3-1). Too high makes fine detail shimmer.");
            Look = E<LookPreset>("Look", LookPreset.Natural,
                "Colour look: GameDefault / Natural / Vivid / Cinematic / Warm / Cool / Custom.");

            LookStrength = E<float>("LookStrength", 1f, "Strength of the colour look (0-1).");
            Exposure = E<float>("Exposure", 0f, "Custom look: exposure in stops (-1 to 1).");
            // Contrast and Saturation default to 10 and 5 rather than 0, so a new Custom look
            // starts slightly stronger than neutral.
            Contrast = E<float>("Contrast", 10f, "Custom look: contrast (-50 to 50).");
            Saturation = E<float>("Saturation", 5f, "Custom look: saturation (-50 to 50).");
            Temperature = E<float>("Temperature", 0f, "Custom look: white balance temperature (-50 to 50).");
            Tint = E<float>("Tint", 0f, "Custom look: white balance tint (-50 to 50).");
            Vignette = E<float>("Vignette", 0f, "Custom look: vignette (0-0.5).");
            // Keep leaves the level's own tonemapping, while the other two values force one.
            Tonemap = E<Tonemapper>("Tonemapper", Tonemapper.Keep,
                "Custom look: Keep the level's tonemapping, or force Neutral / ACES (filmic).");

            Hud = E<HudMode>("HUD", HudMode.Off, "Performance readout: Off / LeftWrist / RightWrist / View.");
            HudInfo = E<HudDetail>("HUDDetail", HudDetail.Full, "HUD detail: Minimal (FPS only) or Full.");
            HudScale = E<float>("HUDScale", 1f, "HUD size multiplier.");

            LagFinderDeep = E<bool>("LagFinderDeepMode", false,
                "Lag Finder also times mods' Harmony patches and their own MonoBehaviours, not just their update loops (more detail, a little more overhead while it runs).");
        }

        /// <summary>
        /// Reads the current value of every Custom entry and returns the result of Sanitized. The
        /// entries themselves are not changed, so they may still hold raw file values until
        /// SetCustomProfile writes sanitized ones back.
        /// </summary>
        public static GraphicsProfile CustomProfile()
        {
            return new GraphicsProfile
            {
                RenderScalePercent = RenderScale.Value,
                Msaa = Msaa.Value,
                Smaa = Smaa.Value,
                Shadows = Shadows.Value,
                ShadowCascades = ShadowCascades.Value,
                Hbao = Hbao.Value,
                Ssr = Ssr.Value,
                Volumetrics = Volumetrics.Value,
                Bloom = Bloom.Value,
                LodBiasPercent = LodBias.Value,
                Foveation = FoveationLevel.Value,
                TextureSharpness = TextureSharpness.Value,
                Anisotropic16x = Anisotropic.Value
            }.Sanitized();
        }

        /// <summary>
        /// Copies the six Shadows &amp; Reflections entries with no sanitizing, so any out-of-range
        /// value in the file reaches the caller unchanged.
        /// </summary>
        public static RealismSettings Realism()
        {
            return new RealismSettings
            {
                SharpShadows = SharpShadows.Value,
                FarShadows = FarShadows.Value,
                AmbientShadows = AmbientShadows.Value,
                AmbientStrength = AmbientStrength.Value,
                Reflections = ExtraReflections.Value,
                SmartBudget = SmartBudget.Value
            };
        }

        public static void SetCustomProfile(GraphicsProfile p)
        {
            // Sanitizing before writing means the stored entries hold the same values
            // CustomProfile would hand out.
            p = p.Sanitized();
            RenderScale.Value = p.RenderScalePercent;
            Msaa.Value = p.Msaa;
            Smaa.Value = p.Smaa;
            Shadows.Value = p.Shadows;
            ShadowCascades.Value = p.ShadowCascades;
            Hbao.Value = p.Hbao;
            Ssr.Value = p.Ssr;
            Volumetrics.Value = p.Volumetrics;
            Bloom.Value = p.Bloom;
            LodBias.Value = p.LodBiasPercent;
            FoveationLevel.Value = p.Foveation;
            TextureSharpness.Value = p.TextureSharpness;
            Anisotropic.Value = p.Anisotropic16x;
            // All 13 Custom entries are written, then a deferred save is asked for. This way
            // repeated calls in quick succession cause one file write instead of one per call.
            SaveSoon();
        }

        public static MelonPreferences_Entry<string> Slot(int index)
        {
            // Any index other than 1 or 2 returns Slot3, including 0, negative numbers and 4. For
            // example, Slot(0) gives Slot3.
            return index == 1 ? Slot1 : index == 2 ? Slot2 : Slot3;
        }

        /// <summary>Preferences changed in code are saved after a short delay, not on every change.</summary>
        public static void SaveSoon()
        {
            // Each call moves the deadline to 2 seconds after now, so a burst of changes saves
            // once, 2 seconds after the last. For example, calls at 10.0 and 11.5 give a save at
            // 13.5.
            _saveAt = Game.Clock.Now + 2.0f;
        }

        /// <summary>
        /// Writes nothing unless called repeatedly, because the deferred save only happens when
        /// Tick finds the deadline passed.
        /// </summary>
        public static void Tick()
        {
            // Returns at once while no save is pending (-1) or the deadline is still in the
            // future.
            if (_saveAt < 0f || Game.Clock.Now < _saveAt) return;
            // The deadline is cleared before writing. If SaveToFile throws, the save is not tried
            // again on later ticks until SaveSoon is called once more.
            _saveAt = -1f;
            // Passing false keeps MelonPreferences from logging a message on every save.
            _cat?.SaveToFile(false);
        }

        public static void SaveNow()
        {
            // Clears any pending deadline, since the file is written right away and a later Tick
            // would only write it again.
            _saveAt = -1f;
            _cat?.SaveToFile(false);
        }

        private static MelonPreferences_Entry<T> E<T>(string id, T value, string description)
        {
            // The id serves as both the entry's key and its display name. The ! assumes Init has
            // created _cat first; called before that, this throws a NullReferenceException.
            return _cat!.CreateEntry(id, value, id, description);
        }
    }
}
