// Stand-in for the HBAO (horizon-based ambient occlusion) volume component BONELAB uses, not the real
// effect: it holds its settings in parameters and draws nothing.
using UnityEngine.Rendering;

namespace Il2CppHorizonBasedAmbientOcclusion.Universal
{
    public class HBAO : VolumeComponent
    {
        public enum Quality
        {
            Lowest,
            Low,
            Medium,
            High,
            Highest,
        }

        public enum Resolution
        {
            Full,
            Half,
        }

        public enum BlurType
        {
            None,
            Narrow,
            Medium,
            Wide,
        }

        public VolumeParameter<Quality> quality = new(Quality.Medium);

        public VolumeParameter<Resolution> resolution = new(Resolution.Full);

        public VolumeParameter<BlurType> blurType = new(BlurType.None);

        // 2 is the game's own strength: the self-test puts 2 back when it is done tuning.
        public FloatParameter intensity = new(2f);

        public float GetAoIntensity() => intensity.value;

        public void SetAoIntensity(float value)
        {
            intensity.overrideState = true;
            intensity.value = value;
        }

        public Quality GetQuality() => quality.value;

        public void SetQuality(Quality value)
        {
            quality.overrideState = true;
            quality.value = value;
        }

        public Resolution GetResolution() => resolution.value;

        public BlurType GetBlurType() => blurType.value;
    }
}
