// Stand-in for Unity's cameras, renderers, lights and colliders, not the engine's: components that
// hold their settings, with nothing drawn or simulated.
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private static Camera _main;

        // Host control: the camera the player sees through; Unity finds it by its MainCamera tag.
        // Like Unity's, it is null while that camera is gone, switched off or inactive.
        public static Camera main
        {
            get => _main != null && _main.enabled && _main.gameObject.activeInHierarchy ? _main : null;
            set => _main = value;
        }

        public static Il2CppReferenceArray<Camera> allCameras
            => new(Live.OfType<Camera>().Where(c => c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy).ToArray());

        public bool allowHDR { get; set; } = true;

        // Settable so the host can say whether a headset renders both eyes.
        public bool stereoEnabled { get; set; } = true;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft,
    }

    public class Light : Behaviour
    {
        public LightShadows shadows { get; set; }
    }

    public class ReflectionProbe : Behaviour
    {
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        // World-space box around the collider; the host places it, as there is no physics here.
        public Bounds bounds { get; set; }
    }
}
