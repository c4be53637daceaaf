using System;
using System.Collections.Generic;
using RealView.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;
using Il2CppSLZ.Bonelab.SaveData;
using Il2CppSLZ.Marrow.SaveData;

namespace RealView.Game;

internal sealed partial class GraphicsController
{
    /// <summary>
    /// What the player had when RealView started touching graphics, so that switching RealView off
    /// really is the game's setup again and not merely the settings that were missing at the time.
    /// </summary>
    public GraphicsProfile? Original { get; private set; }

    /// <summary>The profile currently handed to the renderer; null while handing back.</summary>
    public GraphicsProfile? Applied => _applied;
    public bool Managing => _applied != null;
    public bool Captured => Original != null;
    public GraphicsTuning Tuning => _tuning;
    public string FailedSettings => _failed.Count == 0 ? "" : string.Join(", ", _failed);
    public int AoComponents => _aoComponents;

    private GraphicsProfile? _applied;
    private bool _applying;

    // The game re-applies its graphics block on many occasions. What it wrote is collected here
    // and answered at most once a second from Update.
    private readonly HashSet<string> _pendingFields = new();
    private bool _pendingFull;
    private float _nextReapplyAt;
    private int _gameApplyCount;
    private float _gameApplyWindow;

    // Fine tuning is kept apart from the profile; Update re-asserts it every TuneCheckSeconds.
    private GraphicsTuning _tuning = GraphicsTuning.None;
    private GraphicsTuning _tuned = GraphicsTuning.None;
    private float _nextTuneAt;
    private bool _aoUnavailable;
    private int _aoComponents;
    /// <summary>Raised shadow distances, remembered per pipeline asset, for putting back what the game had.</summary>
    private readonly Dictionary<int, (UniversalRenderPipelineAsset Asset, float Game, float Ours)> _shadowRaised = new();
    // A level load is checked a moment later, once the game is done re-reading its settings.
    private float _levelCheckAt = -1f;


    /// <summary>Applies a profile, with the game's current graphics read again as the original first.</summary>
    /// <param name="tuning">The fine tuning on top of the profile; null for none.</param>
    public void Apply(GraphicsProfile profile, GraphicsTuning? tuning = null)
    {
        _tuning = tuning ?? GraphicsTuning.None;
        _retriesLeft = MaxRetries;
        var game = ReadGame();
        // A failed read keeps the previous original rather than losing it.
        if (game != null) Original = game;
        if (!Managing)
        {
            // Captured only when first taking over. A later Apply would otherwise record our own
            // forced 16x as the player's.
            _originalAniso = QualitySettings.anisotropicFiltering;
            _anisoCaptured = true;
            ClearPending();       // the whole profile is applied now, anything pending inside it too
            ApplyFrom(profile, null);
            return;
        }
        // Already applied: anything the player or the game changed meanwhile becomes the basis,
        // and the profile is framed against that.
        ApplyFrom(profile, TakeBasis(game));
    }

    public void Release()
    {
        if (!Managing) return;
        _tuning = GraphicsTuning.None;
        // ApplyTuning returns at once when nothing is managed, so it has to run while _applied is
        // still set; moving it below the next line would leave any raised shadow distance in
        // place.
        ApplyTuning();            // the shadow distance goes back first, while the game's own is still there
        _applied = null;
        ClearPending();
        _failed.Clear();
        _retryAt = -1f;
        _levelCheckAt = -1f;
        // The game's own settings as they are right now become the original to hand back.
        RefreshOriginal();
        // While this is set, the OnGame hooks ignore the game's reaction to our own writes.
        _applying = true;
        var saved = SavedValues.Read();
        try
        {
            if (_anisoCaptured)
                Set("Anisotropic", null, () =>
                {
                    QualitySettings.anisotropicFiltering = _originalAniso;
                    Texture.SetGlobalAnisotropicFilteringLimits(-1, -1);
                });
            Set("Restore", null, GraphicsManager.RefreshQualitySettings);
            // Textures are left out here because the sweep to zero follows.
            if (Original != null) ApplySettings(Original, null, includeTextures: false);
            _failed.Clear();                     // nothing retries once RealView is no longer wanted
            // Put the texture biases the sharpness pass changed back.
            StartTextureSweep(0);
        }
        finally
        {
            // Runs in finally, so the saved values read before the writes come back even if a
            // write throws.
            saved?.Restore();
            _applying = false;
        }
    }

    /// <summary>Keeps the game's saved graphics values as they are now and puts them back when disposed.</summary>
    internal static IDisposable HoldSavedSettings()
        => new SavedHold(SavedValues.Read());

    private sealed class SavedHold : IDisposable
    {
        private readonly SavedValues? _saved;
        /// <summary>
        /// A null value makes disposing do nothing.
        /// </summary>
        public SavedHold(SavedValues? saved) => _saved = saved;
        public void Dispose() => _saved?.Restore();
    }

    /// <summary>
    /// The game applied its whole graphics block, which overwrites the renderer.
    /// </summary>
    public void OnGameApplied()
    {
        if (_applying || !Managing) return;
        _pendingFull = true;
        CountGameApply();
    }

    /// <summary>The foveation block re-applies alone in places.</summary>
    public void OnGameFoveationApplied()
    {
        if (_applying || !Managing) return;
        _pendingFields.Add(nameof(GraphicsProfile.Foveation));
        CountGameApply();
    }

    /// <summary>A mod switching individual features: the profile becomes the basis again there.</summary>
    public void OnGameFeaturesChecked()
    {
        if (_applying || !Managing) return;
        foreach (var f in EffectFields) _pendingFields.Add(f);
        CountGameApply();
    }

    public void OnGameMenuChanged()
    {
        if (_applying || !Managing) return;
        var game = ReadGame();
        // When the game cannot be read, the whole profile is reasserted rather than guessing which
        // fields changed.
        if (game == null) { _pendingFull = true; return; }
        var diff = Original?.Diff(game);
        if (diff is { Count: > 0 })
            foreach (var f in diff) _pendingFields.Add(f);
        else                                        // a different road down to the same values
            _pendingFull = true;
        // Stored so the next menu change is diffed against this state and not the earlier one.
        Original = game;
    }

    /// <summary>
    /// A scene load re-reads the game's settings on its own time, so the level is checked
    /// shortly afterwards.
    /// </summary>
    public void OnLevelLoaded()
    {
        if (!Managing) return;
        // A quarter second gives the scene time to finish re-reading the game's settings.
        _levelCheckAt = Time.unscaledTime + 0.25f;
        _retriesLeft = MaxRetries;          // a level's worth of patience is starting over
    }

    /// <summary>A new avatar brings new textures, which take the sharpness too.</summary>
    public void OnAvatarChanged()
    {
        if (Managing && _applied!.TextureSharpness > 0) StartTextureSweep(_applied.TextureSharpness);
    }

    public void Update()
    {
        bool pending = _pendingFull || _pendingFields.Count > 0;
        // -1 means no retry is due. Unscaled time keeps a paused or slowed game from stalling
        // retries.
        bool retry = _retryAt > 0 && Time.unscaledTime >= _retryAt;
        if (retry)
        {
            _retryAt = -1f;
            // A retry is only counted while there is something refused and something managed.
            if (_failed.Count == 0 || !Managing) retry = false;
            else _retriesLeft--;
        }
        // At most one pass a second. Requests arriving in between stay pending and are merged into
        // the next pass.
        if ((pending || retry) && Time.unscaledTime >= _nextReapplyAt)
        {
            _nextReapplyAt = Time.unscaledTime + 1f;
            if (Managing)
            {
                var game = ReadGame();
                if (game != null) Original = game;
                ApplyFrom(_applied, TakeBasis(game), includeTextures: false);
            }
            else
                ClearPending();
        }
        if (_levelCheckAt > 0 && Time.unscaledTime >= _levelCheckAt)
        {
            _levelCheckAt = -1f;
            if (Managing) LevelCheck();
        }
        if (Managing && !_tuning.IsNone && Time.unscaledTime >= _nextTuneAt) ApplyTuning();
        StepTextureSweep();
    }

    private void LevelCheck()
    {
        var game = ReadGame();
        if (game == null) return;
        Original = game;
        // A changed renderer means the game reset quality, so the whole profile is asserted.
        // Otherwise only the effect fields go back.
        if (!Fingerprint().Equals(_fingerprint))
            _pendingFull = true;
        else
            foreach (var f in EffectFields) _pendingFields.Add(f);
        ApplyFrom(_applied, TakeBasis(game), includeTextures: false);
        if (_applied!.TextureSharpness > 0) StartTextureSweep(_applied.TextureSharpness);
    }

    /// <summary>
    /// A dozen passes a second is fine on its own; it turning into dozens of seconds means
    /// something keeps writing graphics settings. Said once, so the log does not fill up with it.
    /// </summary>
    private void CountGameApply()
    {
        var now = Time.unscaledTime;
        // The count restarts after 10 seconds. The 30th call inside one window warns, for example
        // three applies a second kept up for ten seconds.
        if (now - _gameApplyWindow > 10f) { _gameApplyWindow = now; _gameApplyCount = 0; }
        if (++_gameApplyCount == 30)
            Log.WarnOnce("gfx-storm", "The game re-applies its graphics settings very often; RealView follows at most once a second.");
    }

    private void ClearPending()
    {
        _pendingFull = false;
        _pendingFields.Clear();
    }

    /// <summary>
    /// The game's settings as the new basis: the profile is framed against it, and the fields
    /// the game moved are released back to it. Texture sharpness is no game setting, so it is
    /// taken over from the applied profile.
    /// </summary>
    private GraphicsProfile? TakeBasis(GraphicsProfile? game)
    {
        if (_applied == null) return null;                  // pending can only belong to a managed field
        GraphicsProfile? basis;
        if (_pendingFull)
            basis = game == null ? null : game with
            {
                TextureSharpness = _applied.TextureSharpness,
                // a basis equal to the profile itself would short-circuit the very re-assertion
                // asked for here, so one setting is flipped to make the two differ
                Anisotropic16x = !_applied.Anisotropic16x,
            };
        else if (_pendingFields.Count > 0)
            basis = WithGameFields(_applied, game, _pendingFields);
        else
            return _applied;                                // already equal: ApplyFrom short-circuits
        ClearPending();
        return basis;
    }

    /// <summary>
    /// Only the named fields are taken from the game; unknown names are ignored. Without a game
    /// profile the basis comes back unchanged.
    /// </summary>
    private static GraphicsProfile WithGameFields(GraphicsProfile basis, GraphicsProfile? game, IEnumerable<string> fields)
    {
        if (game == null) return basis;
        foreach (var f in fields)
            switch (f)
            {
                case nameof(GraphicsProfile.RenderScalePercent): basis = basis with { RenderScalePercent = game.RenderScalePercent }; break;
                case nameof(GraphicsProfile.Msaa): basis = basis with { Msaa = game.Msaa }; break;
                case nameof(GraphicsProfile.Smaa): basis = basis with { Smaa = game.Smaa }; break;
                case nameof(GraphicsProfile.Shadows): basis = basis with { Shadows = game.Shadows }; break;
                case nameof(GraphicsProfile.ShadowCascades): basis = basis with { ShadowCascades = game.ShadowCascades }; break;
                case nameof(GraphicsProfile.Hbao): basis = basis with { Hbao = game.Hbao }; break;
                case nameof(GraphicsProfile.Ssr): basis = basis with { Ssr = game.Ssr }; break;
                case nameof(GraphicsProfile.Volumetrics): basis = basis with { Volumetrics = game.Volumetrics }; break;
                case nameof(GraphicsProfile.Bloom): basis = basis with { Bloom = game.Bloom }; break;
                case nameof(GraphicsProfile.LodBiasPercent): basis = basis with { LodBiasPercent = game.LodBiasPercent }; break;
                case nameof(GraphicsProfile.Foveation): basis = basis with { Foveation = game.Foveation }; break;
            }
        return basis;
    }

    private void ApplyFrom(GraphicsProfile? profile, GraphicsProfile? current, bool includeTextures = true)
    {
        // Nothing is applied before the game's original has been read. Without it there would be
        // nothing to hand back.
        if (profile == null || !Captured) return;
        // Sanitized before comparing, because ReadGame also returns sanitized profiles and the two
        // must compare equal.
        profile = profile.Sanitized();
        // A retry over fields the game refused goes through even with nothing new to apply.
        if (current != null && current.Equals(profile) && _failed.Count == 0)
        {
            _applied = profile;       // resync the version meanwhile
            ApplyTuning();            // the shadow distance is not part of a profile
            return;
        }

        _applying = true;
        var saved = SavedValues.Read();
        try
        {
            saved?.Stage(profile);
            ApplySettings(profile, current, includeTextures);
            _applied = profile;
            // remember it so a quality reset can be told apart from an actual change
            Log.Soft("Fingerprint", () => _fingerprint = Fingerprint());
        }
        finally
        {
            saved?.Restore();
            _applying = false;
        }

        // A retry is scheduled only while retries are left. Apply and OnLevelLoaded reset the
        // count.
        if (_failed.Count > 0)
        {
            if (_retriesLeft > 0)
                _retryAt = Time.unscaledTime + RetrySeconds;
            else
                Log.WarnOnce("gfx-gave-up", "The game still refuses: " + FailedSettings + ". They are tried again on the next level.");
        }

        ApplyTuning();
    }

    /// <summary>
    /// Applies the fine tuning (ambient shadow strength, shadow distance) on top of the profile,
    /// and takes it back out the moment it is handed back, zeroed or lowered. The game may overwrite it,
    /// so <see cref="Update"/> re-asserts it every <see cref="TuneCheckSeconds"/>.
    /// </summary>
    private void ApplyTuning()
    {
        // Scheduled before the early returns, so Update does not call this every frame while
        // nothing is managed.
        _nextTuneAt = Time.unscaledTime + TuneCheckSeconds;
        if (!Managing) return;
        var want = _tuning ?? GraphicsTuning.None;
        var had = _tuned;
        // Nothing was tuned and nothing is wanted, so there is nothing to put back or set.
        if (want.IsNone && had.IsNone) return;
        _tuned = want;
        var profile = _applied;
        Log.Soft("Graphics tuning", () =>
        {
            // Ambient shadows: off comes first.
            if (had.AoIntensity > 0 && want.AoIntensity <= 0) RestoreAo();
            // Shadow distance, put back only where we raised it and the game's value has not
            // moved since.
            if (had.ShadowDistance > 0 && want.ShadowDistance < had.ShadowDistance)
            {
                // An asset whose distance is no longer within 0.5 of ours was moved by the game
                // since, so it keeps the game's newer value.
                foreach (var (raised, game, ours) in _shadowRaised.Values)
                    if (raised != null && Math.Abs(raised.shadowDistance - ours) < 0.5f)
                        raised.shadowDistance = game;
                // All entries are dropped, restored or not, so a later raise records the game's
                // value afresh.
                _shadowRaised.Clear();
            }
            // Managing guarantees _applied here. The strength is only tuned while the profile
            // keeps ambient occlusion switched on.
            if (want.AoIntensity > 0 && profile!.Hbao > Level.Off) TuneAo(want);
            var asset = GraphicsManager.CustomPipelineAsset;
            // The distance is only ever raised, never lowered. The 0.5 margin keeps float noise
            // from counting as a difference.
            if (asset != null && want.ShadowDistance > 0 && asset.shadowDistance < want.ShadowDistance - 0.5f)
            {
                var id = asset.GetInstanceID();
                // When an asset we already raised is raised again and still holds our value, the
                // game value remembered the first time is kept. Otherwise our own value would be
                // recorded as the game's. Example: game 50, ours 80, then 120 is wanted: the entry
                // keeps 50, not 80.
                var game = _shadowRaised.TryGetValue(id, out var kept) && Math.Abs(asset.shadowDistance - kept.Ours) < 0.5f
                    ? kept.Game : asset.shadowDistance;
                _shadowRaised[id] = (asset, game, want.ShadowDistance);
                asset.shadowDistance = want.ShadowDistance;
            }
        });
    }

    private void TuneAo(GraphicsTuning want)
    {
        // After one failure this is never tried again for the life of this controller.
        if (_aoUnavailable) return;
        try
        {
            _aoComponents = AoTuner.Apply(want.AoIntensity);
        }
        catch (Exception e)
        {
            _aoUnavailable = true;
            Log.WarnOnce("gfx-ao-tune", $"The ambient shadow strength cannot be set here ({e.GetType().Name}: {e.Message}); the game's own setting is used.");
        }
    }

    private void RestoreAo()
    {
        try { AoTuner.Restore(); }
        catch (Exception e) { Log.WarnOnce("gfx-ao-restore", "Could not put the ambient shadow strength back: " + e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>
    /// Applies the fields that differ from <paramref name="current"/> (all of them without one),
    /// plus every field a previous pass refused. A field that throws is remembered and retried
    /// by <see cref="Update"/>.
    /// </summary>
    private void ApplySettings(GraphicsProfile p, GraphicsProfile? current, bool includeTextures)
    {
        // With no current profile, the diff is null and every field counts as changed.
        var changed = current == null ? null : p.Diff(current);
        // Fields that a previous pass refused get pushed regardless of what changed.
        var again = _failed.Count > 0 ? new HashSet<string>(_failed) : null;
        _failed.Clear();
        bool Pending(string name) => changed == null || changed.Contains(name) || (again != null && again.Contains(name));

        if (Pending(nameof(GraphicsProfile.Volumetrics))) Set("Volumetrics", nameof(GraphicsProfile.Volumetrics), () => GraphicsManager.SetVolumetricVariables(ToGame(p.Volumetrics)));
        if (Pending(nameof(GraphicsProfile.Ssr))) Set("Reflections", nameof(GraphicsProfile.Ssr), () => GraphicsManager.SetSSRVariables(ToGame(p.Ssr)));
        if (Pending(nameof(GraphicsProfile.Hbao))) Set("Ambient occlusion", nameof(GraphicsProfile.Hbao), () => GraphicsManager.SetHBAOVariables(ToGame(p.Hbao)));
        if (Pending(nameof(GraphicsProfile.Bloom))) Set("Bloom", nameof(GraphicsProfile.Bloom), () => GraphicsManager.SetBloomVariables(ToGame(p.Bloom)));
        if (Pending(nameof(GraphicsProfile.Smaa))) Set("SMAA", nameof(GraphicsProfile.Smaa), () => GraphicsManager.SetPostAAVariables(ToGame(p.Smaa)));
        if (Pending(nameof(GraphicsProfile.Shadows))) Set("Shadows", nameof(GraphicsProfile.Shadows), () => GraphicsManager.SetShadowVariables(ToGame(p.Shadows)));
        if (Pending(nameof(GraphicsProfile.ShadowCascades))) Set("Shadow cascades", nameof(GraphicsProfile.ShadowCascades), () => GraphicsManager.SetShadowCascades(p.ShadowCascades));
        if (Pending(nameof(GraphicsProfile.LodBiasPercent))) Set("LOD bias", nameof(GraphicsProfile.LodBiasPercent), () => GraphicsManager.SetLODBias(p.LodBiasPercent));
        if (Pending(nameof(GraphicsProfile.Foveation))) Set("Foveation", nameof(GraphicsProfile.Foveation), () => GraphicsManager.SetFoveatedPreset(ToGame(p.Foveation)));
        if (Pending(nameof(GraphicsProfile.Anisotropic16x))) Set("Anisotropic", nameof(GraphicsProfile.Anisotropic16x), () => ApplyAniso(p.Anisotropic16x));
        if (Pending(nameof(GraphicsProfile.Msaa))) Set("MSAA", nameof(GraphicsProfile.Msaa), () => GraphicsManager.SetMSAAVariables(p.Msaa));
        if (Pending(nameof(GraphicsProfile.RenderScalePercent))) Set("Render scale", nameof(GraphicsProfile.RenderScalePercent), () => GraphicsManager.SetRenderscale(p.RenderScalePercent));
        // Reasserting passes false, so a once-a-second pass does not restart the texture sweep.
        if (includeTextures && Pending(nameof(GraphicsProfile.TextureSharpness)))
            StartTextureSweep(p.TextureSharpness);

        if (again != null)
        {
            // What remains failed before and went through this time.
            again.ExceptWith(_failed);          // still failing this time around
            if (again.Count > 0) Log.Msg("Applied on a second try: " + string.Join(", ", again));
        }
    }

    private static GraphicsProfile? ReadGame()
    {
        GraphicsProfile? result = null;
        Log.Soft("Read game settings", () =>
        {
            var g = GameSettings;
            if (g == null) return;
            result = new GraphicsProfile
            {
                RenderScalePercent = g.RenderScale,
                Msaa = g.MSAA,
                Smaa = g.SMAA,
                Shadows = g.Shadows,
                ShadowCascades = g.ShadowCascade,
                Hbao = g.HBAO,
                Ssr = g.SSR,
                Volumetrics = g.Volumetrics,
                Bloom = g.Bloom,
                LodBiasPercent = g.LODBias,
                Foveation = FromGame(g.FoveatedPresetSetting),
                // neither of these is a game setting
                TextureSharpness = 0,
                Anisotropic16x = false,
            }.Sanitized();
        });
        return result;
    }


    /// <summary>
    /// What the renderer currently runs with, so that a quality reset by the game can be told
    /// apart from an actual change.
    /// </summary>
    private static (float, int, int, float, float) Fingerprint()
    {
        // Without a pipeline asset its three entries read 0, so the fingerprint still compares.
        var c = GraphicsManager.CustomPipelineAsset;
        return (
            c != null ? c.renderScale : 0,
            c != null ? c.msaaSampleCount : 0,
            c != null ? c.shadowCascadeCount : 0,
            QualitySettings.lodBias,
            XRSettings.eyeTextureResolutionScale);
    }

    private void ApplyAniso(bool on)
    {
        if (on)
        {
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
            Texture.SetGlobalAnisotropicFilteringLimits(16, 16);
            return;
        }
        // Without a captured original, the filtering is left as it is.
        if (_anisoCaptured)
        {
            QualitySettings.anisotropicFiltering = _originalAniso;
            Texture.SetGlobalAnisotropicFilteringLimits(-1, -1);
        }
    }

    public string Describe()
    {
        var s = "";
        Log.Soft("Describe", () =>
        {
            var c = GraphicsManager.CustomPipelineAsset;
            s = $"URP render scale {(c != null ? c.renderScale : 0):0.00}, MSAA {(c != null ? c.msaaSampleCount : 0)}, " +
                $"shadow distance {(c != null ? c.shadowDistance : 0):0}, cascades {(c != null ? c.shadowCascadeCount : 0)}, " +
                $"eye scale {XRSettings.eyeTextureResolutionScale:0.00}, LOD bias {QualitySettings.lodBias:0.00}, aniso {QualitySettings.anisotropicFiltering}, {TuningStatus}" +
                (_failed.Count > 0 ? ", refused so far: " + FailedSettings : "");
        });
        return s;
    }

    public string TuningStatus
    {
        get
        {
            // Reports what was actually applied, not what was last asked for.
            var t = _tuned;
            if (!Managing || t.IsNone) return "no fine tuning";
            var parts = new List<string>();
            if (t.AoIntensity > 0)
                parts.Add(_aoUnavailable ? "ambient shadow strength not available" : $"ambient shadows at strength {t.AoIntensity:0.0#}");
            if (t.ShadowDistance > 0) parts.Add($"shadows to {t.ShadowDistance:0} m");
            return string.Join(", ", parts);
        }
    }
}
