// Stand-in for Unity's Universal Render Pipeline (UnityEngine.Rendering.Universal) as BONELAB ships it,
// not the real pipeline: the asset, renderer data and post-processing components hold their settings,
// and nothing is rendered.

namespace UnityEngine.Rendering.Universal
{
    public static class UniversalRenderPipeline
    {
        // Host control: the pipeline asset the game renders with (the host sets it at start).
        public static UniversalRenderPipelineAsset asset { get; set; }
    }

    public enum UpscalingFilterSelection
    {
        Auto,
        Linear,
        Point,
        FSR,
    }

    public enum ColorGradingMode
    {
        LowDynamicRange,
        HighDynamicRange,
    }

    public enum LightRenderingMode
    {
        Disabled = 0,
        PerVertex = 2,
        PerPixel = 1,
    }

    public enum Downsampling
    {
        None,
        _2xBilinear,
        _4xBox,
        _4xBilinear,
    }

    // Every setting is a plain value; the game's graphics manager and the host write them.
    public class UniversalRenderPipelineAsset : ScriptableObject
    {
        private float _renderScale = 1f;
        private int _shadowCascadeCount = 1;
        private float _shadowDistance = 50f;

        // Unity keeps the render scale within 0.1..2.
        public float renderScale
        {
            get => _renderScale;
            set => _renderScale = Mathf.Clamp(value, 0.1f, 2f);
        }

        public int msaaSampleCount { get; set; } = 1;

        public UpscalingFilterSelection upscalingFilter { get; set; } = UpscalingFilterSelection.Auto;

        public bool fsrOverrideSharpness { get; set; }

        public float fsrSharpness { get; set; } = 0.92f;

        public float shadowDistance
        {
            get => _shadowDistance;
            set => _shadowDistance = Mathf.Max(0f, value);
        }

        // Unity keeps one to four cascades.
        public int shadowCascadeCount
        {
            get => _shadowCascadeCount;
            set => _shadowCascadeCount = value < 1 ? 1 : value > 4 ? 4 : value;
        }

        public int mainLightShadowmapResolution { get; set; } = 2048;

        public bool supportsMainLightShadows { get; set; } = true;

        public bool supportsAdditionalLightShadows { get; set; } = true;

        public bool supportsSoftShadows { get; set; }

        public float shadowDepthBias { get; set; } = 1f;

        public float shadowNormalBias { get; set; } = 1f;

        public LightRenderingMode additionalLightsRenderingMode { get; set; } = LightRenderingMode.PerPixel;

        public int maxAdditionalLightsCount { get; set; } = 4;

        public int additionalLightsShadowmapResolution { get; set; } = 2048;

        public bool supportsHDR { get; set; } = true;

        public ColorGradingMode colorGradingMode { get; set; } = ColorGradingMode.LowDynamicRange;

        public int colorGradingLutSize { get; set; } = 32;

        public bool supportsCameraDepthTexture { get; set; }

        public bool supportsCameraOpaqueTexture { get; set; }

        public Downsampling opaqueDownsampling { get; set; } = Downsampling._2xBilinear;

        public bool reflectionProbeBlending { get; set; }

        public bool reflectionProbeBoxProjection { get; set; }

        // Screen-space reflections: BONELAB's own additions to the pipeline asset.
        public bool enableSSR { get; set; }

        public int maxSsrSteps { get; set; }

        public int ssrMinMip { get; set; }

        public float ssrHitRadius { get; set; }

        public float ssrTemporalWeight { get; set; }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask { get; set; } = new LayerMask { value = 1 };

        public bool renderPostProcessing { get; set; }

        public bool dithering { get; set; }

        public bool stopNaN { get; set; }

        internal VolumeFrameworkUpdateMode volumeFrameworkUpdateMode = VolumeFrameworkUpdateMode.EveryFrame;

        // Host control: how many times the camera's volume stack was brought up to date.
        public int VolumeStackUpdates { get; internal set; }
    }

    public static class CameraExtensions
    {
        // The camera's URP data, added the first time it is asked for, as URP does.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var go = camera.gameObject;
            if (go == null) return null;
            var data = go.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : go.AddComponent<UniversalAdditionalCameraData>();
        }

        public static VolumeFrameworkUpdateMode GetVolumeFrameworkUpdateMode(this Camera camera)
        {
            var data = camera.GetUniversalAdditionalCameraData();
            return data != null ? data.volumeFrameworkUpdateMode : VolumeFrameworkUpdateMode.EveryFrame;
        }

        // Host control: how the camera's volumes are updated (the game's cameras may update only when told).
        public static void SetVolumeFrameworkUpdateMode(this Camera camera, VolumeFrameworkUpdateMode mode)
        {
            var data = camera.GetUniversalAdditionalCameraData();
            if (data != null) data.volumeFrameworkUpdateMode = mode;
        }

        // Nothing is blended here; the update is only counted.
        public static void UpdateVolumeStack(this Camera camera)
        {
            var data = camera.GetUniversalAdditionalCameraData();
            if (data != null) data.VolumeStackUpdates++;
        }
    }

    public class ScriptableRendererData : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<ScriptableRendererFeature> rendererFeatures = new();
    }

    public class UniversalRendererData : ScriptableRendererData
    {
    }

    public class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;

        public void SetActive(bool active) => isActive = active;
    }

    public enum TonemappingMode
    {
        None,
        Neutral,
        ACES,
    }

    public class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new(0f);

        public ClampedFloatParameter contrast = new(0f, -100f, 100f);

        public ClampedFloatParameter saturation = new(0f, -100f, 100f);
    }

    public class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new(0f, -100f, 100f);

        public ClampedFloatParameter tint = new(0f, -100f, 100f);
    }

    public class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new(TonemappingMode.None);
    }

    public class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new(0f, 0f, 1f);
    }
}
