/*
 * Builds a single global post-processing volume that survives scene loads and drives it from the
 * saved look preferences. Apply takes the chosen preset's numbers from ValuesFor and creates the
 * volume on first use through EnsureVolume. It then clamps each number into its parameter's range,
 * writes it as an override, and asks cameras that update only on request to rebuild their volume
 * stacks. Disable and the Off path only switch the volume off, so the same object and profile are
 * reused later. OnLevelLoaded re-picks the layer because the new scene's main camera may read a
 * different volume layer mask.
 */
using Il2CppInterop.Runtime;
using RealView.Settings;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace RealView.Game
{
    /// <summary>
    /// Holds one preset's settings; Vignette also acts as the on/off switch, since Apply turns the
    /// vignette effect off at or below 0.001.
    /// </summary>
    internal readonly struct LookValues
    {
        public readonly float Exposure;
        public readonly float Contrast;
        public readonly float Saturation;
        public readonly float Temperature;
        public readonly float Tint;
        public readonly float Vignette;
        public readonly Tonemapper Tonemap;

        public LookValues(float exposure, float contrast, float saturation, float temperature,
            float tint, float vignette, Tonemapper tonemap)
        {
            Exposure = exposure; Contrast = contrast; Saturation = saturation;
            Temperature = temperature; Tint = tint; Vignette = vignette; Tonemap = tonemap;
        }
    }

    /// <summary>
    /// One global volume of its own, above BONELAB's.
    ///
    /// It uses URP's stock ColorAdjustments, WhiteBalance, Tonemapping and Vignette,
    /// and it touches nothing of the game's own volume or its settings.
    /// </summary>
    internal sealed class LookController
    {
        // Higher priority wins the blend.
        const float Priority = 500f;

        GameObject _go;
        Volume _volume;
        /// <summary>
        /// These point into the profile's four components and are only set once EnsureVolume has
        /// run.
        /// </summary>
        ColorAdjustments _color;
        WhiteBalance _white;
        Tonemapping _tonemap;
        Vignette _vignette;

        public bool Active => _volume != null && _volume.enabled;

        /// <summary>
        /// Fixed presets are constants, but Custom reads the six sliders and the tonemapper from
        /// Prefs on each call. Off and any unknown preset fall to default, which is all zeros plus
        /// the enum's default tonemapper.
        /// </summary>
        public static LookValues ValuesFor(LookPreset preset) => preset switch
        {
            LookPreset.Natural => new LookValues(0.05f, 12f, 6f, 0f, 0f, 0f, Tonemapper.Keep),
            LookPreset.Vivid => new LookValues(0.10f, 18f, 22f, 2f, 0f, 0f, Tonemapper.Keep),
            LookPreset.Cinematic => new LookValues(0.00f, 16f, -8f, 4f, 2f, 0.22f, Tonemapper.ACES),
            LookPreset.Warm => new LookValues(0.05f, 10f, 8f, 18f, 3f, 0.10f, Tonemapper.Keep),
            LookPreset.Cool => new LookValues(0.00f, 10f, 0f, -16f, -2f, 0.10f, Tonemapper.Keep),
            LookPreset.Custom => new LookValues(Prefs.Exposure.Value, Prefs.Contrast.Value,
                Prefs.Saturation.Value, Prefs.Temperature.Value, Prefs.Tint.Value,
                Prefs.Vignette.Value, Prefs.Tonemap.Value),
            _ => default,
        };

        public void Apply()
        {
            var preset = Prefs.Look.Value;
            // A strength of zero or below counts as off, so an enabled volume never has weight 0;
            // cameras are still refreshed so the change shows at once.
            if (preset == LookPreset.Off || Prefs.LookStrength.Value <= 0f)
            {
                if (_volume != null) _volume.enabled = false;
                RefreshCameras();
                return;
            }

            Log.Try("Look", () =>
            {
                EnsureVolume();
                var look = ValuesFor(preset);
                // Strength is also the blend weight: 0.5 applies the overrides at half strength
                // over the game's look, and anything above 1 is capped at 1.
                _volume.weight = Mathf.Clamp01(Prefs.LookStrength.Value);

                Set(_color.postExposure, Mathf.Clamp(look.Exposure, -2f, 2f));
                Set(_color.contrast, Mathf.Clamp(look.Contrast, -100f, 100f));
                Set(_color.saturation, Mathf.Clamp(look.Saturation, -100f, 100f));
                Set(_white.temperature, Mathf.Clamp(look.Temperature, -100f, 100f));
                Set(_white.tint, Mathf.Clamp(look.Tint, -100f, 100f));
                Set(_vignette.intensity, Mathf.Clamp(look.Vignette, 0f, 1f));
                // With a vignette of 0, as in Natural and Vivid, the component is switched off
                // outright rather than left active at zero intensity.
                _vignette.active = look.Vignette > 0.001f;

                // Keep releases both the mode override and the component, so the game's own
                // tonemapping shows through; any tonemapper other than ACES maps to Neutral.
                if (look.Tonemap == Tonemapper.Keep)
                {
                    _tonemap.mode.overrideState = false;
                    _tonemap.active = false;
                }
                else
                {
                    _tonemap.active = true;
                    _tonemap.mode.overrideState = true;
                    _tonemap.mode.value = look.Tonemap == Tonemapper.ACES
                        ? TonemappingMode.ACES : TonemappingMode.Neutral;
                }

                _volume.enabled = true;
                RefreshCameras();
            });
        }

        public void Disable()
        {
            if (_volume != null) _volume.enabled = false;
            RefreshCameras();
        }

        /// <summary>Re-picks the layer for the new level's camera and reapplies the look.</summary>
        public void OnLevelLoaded()
        {
            // Until the first Apply has built the object there is nothing to move, and this early
            // return keeps a level load alone from creating the volume.
            if (_go == null) return;
            Log.Soft("Look layer", () => { _go.layer = PickLayer(); });
            Apply();
        }

        void EnsureVolume()
        {
            // WasCollected catches a wrapper whose native object is gone, so a destroyed volume is
            // rebuilt instead of reused.
            if (_volume != null && !_volume.WasCollected) return;

            _go = new GameObject("RealView Look");
            // DontDestroyOnLoad keeps one volume across levels, and DontSave keeps the object and
            // its profile out of saved scenes.
            Object.DontDestroyOnLoad(_go);
            _go.hideFlags = HideFlags.DontSave;
            _go.layer = PickLayer();

            _volume = _go.AddComponent<Volume>();
            _volume.isGlobal = true;
            _volume.priority = Priority;

            var profile = ScriptableObject.CreateInstance(Il2CppType.Of<VolumeProfile>()).Cast<VolumeProfile>();
            profile.hideFlags = HideFlags.DontSave;
            _volume.sharedProfile = profile;

            // Adding with false leaves every parameter un-overridden, so only the values that Set
            // writes take part in the blend.
            _color = profile.Add(Il2CppType.Of<ColorAdjustments>(), false).Cast<ColorAdjustments>();
            _white = profile.Add(Il2CppType.Of<WhiteBalance>(), false).Cast<WhiteBalance>();
            _tonemap = profile.Add(Il2CppType.Of<Tonemapping>(), false).Cast<Tonemapping>();
            _vignette = profile.Add(Il2CppType.Of<Vignette>(), false).Cast<Vignette>();

            Log.Msg($"Look volume created on layer {_go.layer}.");
        }

        /// <summary>
        /// Both overloads set overrideState before the value, because a parameter without it is
        /// ignored by the volume blend.
        /// </summary>
        static void Set(ClampedFloatParameter p, float value)
        { p.overrideState = true; p.value = value; }
        static void Set(FloatParameter p, float value)
        { p.overrideState = true; p.value = value; }

        /// <summary>The camera's own volume layer mask names the layer that camera reads.</summary>
        static int PickLayer()
        {
            try
            {
                var cam = Camera.main;
                if (cam != null)
                {
                    var data = cam.GetUniversalAdditionalCameraData();
                    var mask = data != null ? data.volumeLayerMask.value : 0;
                    // A mask that already includes layer 0 skips the search and goes to the
                    // fallback; otherwise the lowest set bit wins, e.g. mask 0x80 gives layer 7.
                    if (mask != 0 && (mask & 1) == 0)
                        for (int i = 0; i < 32; i++)
                            if ((mask & (1 << i)) != 0) return i;
                }
                // Fall back to wherever the game's own volume lives.
                var main = Il2CppSLZ.Bonelab.SaveData.GraphicsManager.MainSceneVolume;
                if (main != null) return main.gameObject.layer;
            }
            catch { }
            // This is reached when there is no camera mask to use and no game volume, or after any
            // exception the empty catch swallows.
            return 0; // Default
        }

        /// <summary>
        /// Cameras only re-read the volumes that apply to them on demand
        /// (ViaScripting vs EveryFrame), so toggling a profile needs an update or the
        /// change waits for whatever moves the camera next.
        /// </summary>
        static void RefreshCameras()
        {
            Log.Soft("Look refresh", () =>
            {
                foreach (var cam in Camera.allCameras)
                    if (cam != null
                        && cam.GetVolumeFrameworkUpdateMode()
                            == VolumeFrameworkUpdateMode.ViaScripting)
                        cam.UpdateVolumeStack();
            });
        }
    }
}
