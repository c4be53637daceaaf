// Stand-in for BONELAB's saved graphics settings and its graphics manager (Il2CppSLZ.*.SaveData),
// not the game's code: the manager's setters write the saved settings and the stand-in renderer
// (pipeline asset, renderer features, HBAO components, QualitySettings), and nothing is drawn.
using System;
using System.Runtime.CompilerServices;
using Il2CppHorizonBasedAmbientOcclusion.Universal;
using Il2CppSLZ.Marrow.SaveData;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Il2CppSLZ.Marrow.SaveData
{
    // The project's Level is this enum (a global alias), and it reads a level above Off as "on".
    public enum SettingLevel : sbyte
    {
        Off = -1,
        Low,
        Medium,
        High,
        Ultra,
    }

    public enum FoveatedPresets
    {
        Off,
        Wide,
        Medium,
        Narrow,
    }

    public enum FoveatedRenderingMode
    {
        Fixed,
        EyeTracked,
    }

    public enum GraphicsQuality
    {
        Low,
        Medium,
        High,
        Ultra,
        Custom,
    }
}

namespace Il2CppSLZ.Bonelab.SaveData
{
    // The player's saved graphics choices; writing one changes nothing until a GraphicsManager setter applies it.
    public class GraphicsSettings : Il2CppSystem.Object
    {
        public GraphicsQuality GraphicsQuality { get; set; }
        public bool AdaptiveResolution { get; set; }
        public int RenderScale { get; set; }
        public int MSAA { get; set; }
        public SettingLevel SMAA { get; set; }
        public SettingLevel Shadows { get; set; }
        public int ShadowCascade { get; set; }
        public SettingLevel HBAO { get; set; }
        public SettingLevel SSR { get; set; }
        public SettingLevel Volumetrics { get; set; }
        public SettingLevel Bloom { get; set; }
        public int LODBias { get; set; }
        public int TextureResolution { get; set; }
        public FoveatedPresets FoveatedPresetSetting { get; set; }
        public FoveatedRenderingMode FoveatedRenderingModeSetting { get; set; }
        public int FoveatedOuterRadius { get; set; }
        public int FoveatedInnerRatio { get; set; }
        public int FoveatedSamplingAnisotropy { get; set; }
        public bool EnableFoveatedRenderingMenu { get; set; }
    }

    // The save file's settings block, of which the mod reads only the graphics part.
    public class PlayerSettings : Il2CppSystem.Object
    {
        public GraphicsSettings GraphicsSettings { get; set; }
    }

    public class DataManager : Il2CppSystem.Object
    {
        // Set up by the game at start (here: by the host).
        public static PlayerSettings Settings { get; set; }
    }

    // The game's graphics manager. Its game state is set up at start (here: by the host); every
    // setter writes the saved value and the renderer, and skips whatever is not there yet.
    // Whatever the mod hooks by name is kept out of inlining so a Harmony patch always runs.
    public static class GraphicsManager
    {
        private const int MinRenderScale = 50;
        private const int MaxRenderScale = 200;
        private const int RenderScaleStep = 10;

        public static GraphicsSettings graphicsSettings { get; set; }
        public static VolumeProfile MainVolumeProfile { get; set; }
        public static VolumeProfile CustomVolumeProfile { get; set; }
        public static Volume MainSceneVolume { get; set; }
        public static UniversalRenderPipelineAsset CustomPipelineAsset { get; set; }
        public static UniversalRendererData CustomRendererData { get; set; }

        // Indices into CustomRendererData.rendererFeatures; -1 while the game has none.
        public static int HBAOFeature { get; set; } = -1;
        public static int SSAOFeature { get; set; } = -1;
        public static int BloomFeature { get; set; } = -1;
        public static int AutoExposureFeature { get; set; } = -1;
        public static int VRSRenderFeature { get; set; } = -1;

        // Host control: the post anti-aliasing level the renderer runs with (no asset field holds it).
        public static SettingLevel ActivePostAA { get; private set; } = SettingLevel.Off;

        // Host control: the volumetric lighting level the renderer runs with.
        public static SettingLevel ActiveVolumetrics { get; private set; } = SettingLevel.Off;

        // Host control: the foveation preset the headset runs with.
        public static FoveatedPresets ActiveFoveation { get; private set; } = FoveatedPresets.Off;

        // Host control: forget every piece of game state, as before the game starts.
        public static void Reset()
        {
            graphicsSettings = null;
            MainVolumeProfile = null;
            CustomVolumeProfile = null;
            MainSceneVolume = null;
            CustomPipelineAsset = null;
            CustomRendererData = null;
            HBAOFeature = SSAOFeature = BloomFeature = AutoExposureFeature = VRSRenderFeature = -1;
            ActivePostAA = SettingLevel.Off;
            ActiveVolumetrics = SettingLevel.Off;
            ActiveFoveation = FoveatedPresets.Off;
        }

        private static GraphicsSettings Saved => graphicsSettings ?? DataManager.Settings?.GraphicsSettings;

        private static UniversalRenderPipelineAsset Asset
            => CustomPipelineAsset != null ? CustomPipelineAsset : null;

        private static bool IsOn(SettingLevel level) => level > SettingLevel.Off;

        // The setters: each writes the saved value and the renderer.

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetRenderscale(int percent)
        {
            var s = Saved;
            if (s != null) s.RenderScale = percent;
            var asset = Asset;
            if (asset != null) asset.renderScale = percent / 100f;
        }

        // Takes the sample count (1, 2, 4 or 8), as the mod passes it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetMSAAVariables(int samples)
        {
            var s = Saved;
            if (s != null) s.MSAA = samples;
            var asset = Asset;
            if (asset != null) asset.msaaSampleCount = samples;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetPostAAVariables(SettingLevel level)
        {
            var s = Saved;
            if (s != null) s.SMAA = level;
            ActivePostAA = level;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetShadowVariables(SettingLevel level)
        {
            var s = Saved;
            if (s != null) s.Shadows = level;
            var asset = Asset;
            if (asset == null) return;
            asset.supportsMainLightShadows = IsOn(level);
            int resolution = ShadowmapResolution(level);
            if (resolution > 0) asset.mainLightShadowmapResolution = resolution;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetShadowCascades(int cascades)
        {
            var s = Saved;
            if (s != null) s.ShadowCascade = cascades;
            var asset = Asset;
            if (asset != null) asset.shadowCascadeCount = cascades;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetHBAOVariables(SettingLevel level)
        {
            var s = Saved;
            if (s != null) s.HBAO = level;
            Feature(HBAOFeature)?.SetActive(IsOn(level));
            if (!IsOn(level)) return;
            var quality = level switch
            {
                SettingLevel.Low => HBAO.Quality.Low,
                SettingLevel.Medium => HBAO.Quality.Medium,
                SettingLevel.High => HBAO.Quality.High,
                _ => HBAO.Quality.Highest,
            };
            SetHbaoQuality(MainVolumeProfile, quality);
            SetHbaoQuality(CustomVolumeProfile, quality);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetSSRVariables(SettingLevel level)
        {
            var s = Saved;
            if (s != null) s.SSR = level;
            var asset = Asset;
            if (asset == null) return;
            asset.enableSSR = IsOn(level);
            int steps = SsrSteps(level);
            if (steps > 0) asset.maxSsrSteps = steps;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetVolumetricVariables(SettingLevel level)
        {
            var s = Saved;
            if (s != null) s.Volumetrics = level;
            ActiveVolumetrics = level;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetBloomVariables(SettingLevel level)
        {
            var s = Saved;
            if (s != null) s.Bloom = level;
            Feature(BloomFeature)?.SetActive(IsOn(level));
        }

        // The saved LOD bias is a percentage; Unity's is a factor.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetLODBias(int percent)
        {
            var s = Saved;
            if (s != null) s.LODBias = percent;
            QualitySettings.lodBias = percent / 100f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetFoveatedPreset(FoveatedPresets preset)
        {
            var s = Saved;
            if (s != null) s.FoveatedPresetSetting = preset;
            ActiveFoveation = preset;
        }

        // The game's passes that re-apply the whole saved block; each is hooked by name.

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RefreshQualitySettings() => ApplySaved();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetQualityFromPreset() => ApplySaved();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CustomSet() => ApplySaved();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InitializeCustomSettings() => ApplySaved();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetCurrentRenderer() => ApplySaved();

        // The render features again, from the saved settings.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CheckRenderfeatures()
        {
            var s = Saved;
            if (s == null) return;
            SetHBAOVariables(s.HBAO);
            SetBloomVariables(s.Bloom);
        }

        // The foveation again, from the saved settings.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetFoveatedSettings() => ApplySavedFoveation();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CustomFoveatedSet() => ApplySavedFoveation();

        // The graphics menu's buttons: each steps one saved value, stopping at the ends, and applies it.

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IncreaseRenderScale() => StepRenderScale(+RenderScaleStep);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DecreaseRenderScale() => StepRenderScale(-RenderScaleStep);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IncreaseMSAA() => StepMsaa(+1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DecreaseMSAA() => StepMsaa(-1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IncreaseAntiAliasing() => StepLevel(s => s.SMAA, +1, SetPostAAVariables);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DecreaseAntiAliasing() => StepLevel(s => s.SMAA, -1, SetPostAAVariables);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IncreaseShadowQuality() => StepLevel(s => s.Shadows, +1, SetShadowVariables);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DecreaseShadowQuality() => StepLevel(s => s.Shadows, -1, SetShadowVariables);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IncreaseShadowCascades() => StepCascades(+1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DecreaseShadowCascades() => StepCascades(-1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IncreaseAmbientOcclusion() => StepLevel(s => s.HBAO, +1, SetHBAOVariables);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DecreaseAmbientOcclusion() => StepLevel(s => s.HBAO, -1, SetHBAOVariables);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IncreaseReflections() => StepLevel(s => s.SSR, +1, SetSSRVariables);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DecreaseReflections() => StepLevel(s => s.SSR, -1, SetSSRVariables);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IncreaseVolumetrics() => StepLevel(s => s.Volumetrics, +1, SetVolumetricVariables);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DecreaseVolumetrics() => StepLevel(s => s.Volumetrics, -1, SetVolumetricVariables);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IncreaseBloom() => StepLevel(s => s.Bloom, +1, SetBloomVariables);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DecreaseBloom() => StepLevel(s => s.Bloom, -1, SetBloomVariables);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IncreaseFoveation() => StepFoveation(+1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DecreaseFoveation() => StepFoveation(-1);

        private static void ApplySaved()
        {
            var s = Saved;
            if (s == null) return;
            SetRenderscale(s.RenderScale);
            SetMSAAVariables(s.MSAA);
            SetPostAAVariables(s.SMAA);
            SetShadowVariables(s.Shadows);
            SetShadowCascades(s.ShadowCascade);
            SetHBAOVariables(s.HBAO);
            SetSSRVariables(s.SSR);
            SetVolumetricVariables(s.Volumetrics);
            SetBloomVariables(s.Bloom);
            SetLODBias(s.LODBias);
            SetFoveatedPreset(s.FoveatedPresetSetting);
        }

        private static void ApplySavedFoveation()
        {
            var s = Saved;
            if (s != null) SetFoveatedPreset(s.FoveatedPresetSetting);
        }

        private static int ShadowmapResolution(SettingLevel level) => level switch
        {
            SettingLevel.Low => 1024,
            SettingLevel.Medium => 2048,
            SettingLevel.High => 4096,
            SettingLevel.Ultra => 8192,
            _ => 0,
        };

        private static int SsrSteps(SettingLevel level) => level switch
        {
            SettingLevel.Low => 10,
            SettingLevel.Medium => 20,
            SettingLevel.High => 40,
            SettingLevel.Ultra => 64,
            _ => 0,
        };

        private static ScriptableRendererFeature Feature(int index)
        {
            var data = CustomRendererData;
            var features = data != null ? data.rendererFeatures : null;
            if (features == null || index < 0 || index >= features.Count) return null;
            var feature = features[index];
            return feature != null ? feature : null;
        }

        private static void SetHbaoQuality(VolumeProfile profile, HBAO.Quality quality)
        {
            if (profile == null || profile.components == null) return;
            foreach (var component in profile.components)
            {
                var hbao = component != null ? component.TryCast<HBAO>() : null;
                if (hbao != null) hbao.SetQuality(quality);
            }
        }

        private static void StepRenderScale(int delta)
        {
            var s = Saved;
            if (s == null) return;
            SetRenderscale(Math.Clamp(s.RenderScale + delta, MinRenderScale, MaxRenderScale));
        }

        private static readonly int[] MsaaSamples = { 1, 2, 4, 8 };

        private static void StepMsaa(int delta)
        {
            var s = Saved;
            if (s == null) return;
            int index = Array.IndexOf(MsaaSamples, s.MSAA);
            if (index < 0) index = 0;
            SetMSAAVariables(MsaaSamples[Math.Clamp(index + delta, 0, MsaaSamples.Length - 1)]);
        }

        private static void StepCascades(int delta)
        {
            var s = Saved;
            if (s == null) return;
            SetShadowCascades(Math.Clamp(s.ShadowCascade + delta, 1, 4));
        }

        private static void StepLevel(Func<GraphicsSettings, SettingLevel> read, int delta, Action<SettingLevel> apply)
        {
            var s = Saved;
            if (s == null) return;
            int next = Math.Clamp((int)read(s) + delta, (int)SettingLevel.Off, (int)SettingLevel.Ultra);
            apply((SettingLevel)next);
        }

        private static void StepFoveation(int delta)
        {
            var s = Saved;
            if (s == null) return;
            int next = Math.Clamp((int)s.FoveatedPresetSetting + delta, (int)FoveatedPresets.Off, (int)FoveatedPresets.Narrow);
            SetFoveatedPreset((FoveatedPresets)next);
        }
    }
}
