using System;
using System.Collections.Generic;
using RealView.Settings;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace RealView.Game
{
    /// <summary>
    /// This mod's sharpening, with a trial that switches itself off unless the player confirms it.
    ///
    /// Sharpening switches the render pipeline asset's upscaling filter to FidelityFX Super
    /// Resolution and overrides its sharpness with the player's strength. The options it
    /// changes are saved per pipeline asset, so switching sharpen off restores them exactly.
    /// A recheck every few seconds catches a pipeline asset that appears or changes later.
    /// </summary>
    internal sealed class SharpenController
    {
        public const float TrialSeconds = 20f;
        const float RecheckSeconds = 5f;

        /// <summary>The upscaling options as the game had them, so switching back is exact.</summary>
        sealed class Saved
        {
            public UniversalRenderPipelineAsset Asset;
            public UpscalingFilterSelection Filter;
            public bool Override;
            public float Sharpness;
        }

        /// <summary>
        /// Keyed by instance ID so each pipeline asset's original options are saved once, and a
        /// later Apply never overwrites them with this mod's own values.
        /// </summary>
        readonly Dictionary<int, Saved> _saved = new();
        float _nextCheck;
        /// <summary>
        /// Any value at or below zero means no trial; -1 is the value this class uses for that.
        /// </summary>
        float _trialUntil = -1f;

        public event Action TrialExpired;
        public bool Active { get; private set; }

        /// <summary>True while the player has turned it on but has not yet confirmed that it looks right.</summary>
        public bool OnTrial => _trialUntil > 0f;
        public bool Wanted => Prefs.Sharpen.Value || OnTrial;

        public string Status
        {
            get
            {
                if (!Wanted) return "Sharpen off";
                if (!OnTrial) return Active ? "Sharpen on" : "Sharpen waiting for the game";
                // Math.Max keeps the countdown from going negative between expiry and the next
                // Update; 12.4 s left shows as 12.
                return $"Sharpen on trial ({Math.Max(0f, _trialUntil - Clock.Now):0} s left)";
            }
        }

        public void StartTrial()
        {
            // The preference is left untouched, so the trial lives only in memory and Wanted is
            // true through OnTrial alone.
            _trialUntil = Clock.Now + TrialSeconds;
            Apply();
        }

        /// <summary>Called when the player says the picture still looks right. True while sharpening stays on.</summary>
        public bool Confirm()
        {
            // Outside a trial there is nothing to confirm: the toggle simply describes reality.
            if (!OnTrial) return Prefs.Sharpen.Value;
            _trialUntil = -1f;
            Prefs.Sharpen.Value = true;
            Prefs.SaveSoon();
            Apply();
            Log.Msg("Sharpen confirmed by the player.");
            return true;
        }

        /// <summary>Switch it off from anywhere, and make the choice stick if it was a committed one.</summary>
        public void SwitchOff()
        {
            _trialUntil = -1f;
            if (Prefs.Sharpen.Value)
            {
                Prefs.Sharpen.Value = false;
                Prefs.SaveSoon();
            }
            Apply();
        }

        /// <summary>The game may have swapped the pipeline asset (a level change), so look again.</summary>
        public void MarkDirty() => _nextCheck = 0f;

        public void Update()
        {
            var now = Clock.Now;

            // A trial that nobody answered turns itself off.
            if (OnTrial && now >= _trialUntil)
            {
                _trialUntil = -1f;
                Apply();
                Log.Msg("Sharpen was not confirmed within the trial time and has been switched off.");
                TrialExpired?.Invoke();
                // Apply has already run and pushed back the recheck, so nothing more is needed
                // this frame.
                return;
            }

            if (now < _nextCheck) return;
            // Nothing wanted and nothing to restore, so skip Apply but keep the recheck timer
            // moving.
            if (!Wanted && _saved.Count == 0)
            {
                _nextCheck = now + RecheckSeconds;
                return;
            }
            Apply();
        }

        public void OnShutdown()
        {
            // Never tear down, just step back to the game's own settings.
            _trialUntil = -1f;
            Restore();
        }

        public void Apply()
        {
            _nextCheck = Clock.Now + RecheckSeconds;

            Log.Soft(
                "Sharpen",
                () =>
                {
                    if (!Wanted)
                    {
                        Restore();
                        return;
                    }

                    var pipeline = UniversalRenderPipeline.asset;
                    if (pipeline == null)
                    {
                        // The saved entries are kept, so a later restore still reaches assets
                        // changed earlier.
                        Active = false;
                        return;
                    }

                    var id = pipeline.GetInstanceID();
                    // Saved before the writes below, so the record always holds the game's values.
                    if (!_saved.ContainsKey(id))
                    {
                        _saved[id] = new Saved
                        {
                            Asset = pipeline,
                            Filter = pipeline.upscalingFilter,
                            Override = pipeline.fsrOverrideSharpness,
                            Sharpness = pipeline.fsrSharpness,
                        };
                        Log.Msg($"Sharpen on for pipeline asset '{pipeline.name}' (was {pipeline.upscalingFilter}).");
                    }

                    // Out-of-range preferences are pinned to 0 to 1, so 1.3 becomes 1.
                    var strength = Mathf.Clamp(Prefs.SharpenStrength.Value, 0f, 1f);
                    // Each option is written only when it differs, so a recheck on an unchanged
                    // asset writes nothing.
                    if (pipeline.upscalingFilter != UpscalingFilterSelection.FSR)
                        pipeline.upscalingFilter = UpscalingFilterSelection.FSR;
                    if (!pipeline.fsrOverrideSharpness) pipeline.fsrOverrideSharpness = true;
                    if (Math.Abs(pipeline.fsrSharpness - strength) > 0.001f)
                        pipeline.fsrSharpness = strength;
                    Active = true;
                });
        }

        void Restore()
        {
            foreach (var saved in _saved.Values)
            {
                try
                {
                    var pipeline = saved.Asset;
                    // An asset destroyed since it was saved compares equal to null in Unity and is
                    // skipped.
                    if (pipeline == null) continue;
                    pipeline.upscalingFilter = saved.Filter;
                    pipeline.fsrOverrideSharpness = saved.Override;
                    pipeline.fsrSharpness = saved.Sharpness;
                }
                catch (Exception ex) { Log.WarnOnce("sharpen-restore",
                    "Could not restore a pipeline asset's upscaling setting: " + ex.Message); }
            }
            // Cleared after restoring, so the next Apply saves fresh originals.
            _saved.Clear();
            Active = false;
        }
    }
}
