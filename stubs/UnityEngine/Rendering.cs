// Stand-in for Unity's volume framework (UnityEngine.Rendering), not the real one: volumes,
// profiles and their components hold their values; nothing is blended or rendered.
using System;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8,
    }

    public enum VolumeFrameworkUpdateMode
    {
        EveryFrame = 0,
        ViaScripting = 1,
        UsePipelineSettings = 2,
    }

    public class Volume : Behaviour
    {
        private VolumeProfile _profile;

        public bool isGlobal { get; set; } = true;

        public float priority { get; set; }

        public float weight { get; set; } = 1f;

        public VolumeProfile sharedProfile { get; set; }

        // The volume's own profile; until one is given it runs on the shared one.
        public VolumeProfile profile
        {
            get => _profile ?? sharedProfile;
            set => _profile = value;
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<VolumeComponent> components = new();

        // Creates a component of the given type, adds it to this profile and returns it;
        // with overrides every one of its parameters starts overridden.
        public VolumeComponent Add(Il2CppSystem.Type type, bool overrides = false)
        {
            var component = (VolumeComponent)CreateInstance(type);
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }

        // Host control: the typed form, for the host building the game's profiles.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
            => (T)Add(Il2CppSystem.Type.From(typeof(T)), overrides);
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        internal void SetAllOverridesTo(bool state)
        {
            foreach (var field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (field.GetValue(this) is VolumeParameter parameter)
                    parameter.overrideState = state;
        }
    }

    public abstract class VolumeParameter : Il2CppSystem.Object
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value = default, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }

        // Read by the self-test's dump, which leaves out parameters shown as not overridden.
        public override string ToString() => $"{value} ({overrideState})";
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public readonly float min;
        public readonly float max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false)
            : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value
        {
            get => m_Value;
            set => m_Value = Mathf.Clamp(value, min, max);
        }
    }
}
