// Stand-in for Unity's quality, XR, subsystem and garbage-collector settings, not the engine's:
// each setting is plain state that the game and the mod read and write.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnisotropicFiltering
    {
        Disable,
        Enable,
        ForceEnable,
    }

    public static class QualitySettings
    {
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;

        public static int asyncUploadTimeSlice { get; set; } = 2;

        public static int asyncUploadBufferSize { get; set; } = 16;

        public static bool asyncUploadPersistentBuffer { get; set; } = true;

        public static float lodBias { get; set; } = 1f;

        public static int vSyncCount { get; set; }
    }

    public static class SubsystemManager
    {
        // Host control: the engine's running subsystems; the headset's display is there from the start.
        public static List<object> Instances { get; } = new() { new XR.XRDisplaySubsystem() };

        public static void GetInstances<T>(Il2CppSystem.Collections.Generic.List<T> instances)
        {
            instances.Clear();
            foreach (var subsystem in Instances)
                if (subsystem is T match) instances.Add(match);
        }
    }
}

namespace UnityEngine.XR
{
    public class XRDisplaySubsystem : Il2CppSystem.Object
    {
        // Host control: whether the headset's display is running.
        public bool running { get; set; } = true;

        // Host control: the headset's refresh rate in Hz.
        public float refreshRate { get; set; } = 90f;

        public bool TryGetDisplayRefreshRate(out float refreshRate)
        {
            refreshRate = this.refreshRate;
            return running;
        }

        // The compositor's count of refreshes that showed an old frame because the new one was late.
        private int _droppedFrames;

        // Host control: the game delivered a frame that took this many seconds. Each refresh it
        // took beyond its own (with a tenth of one as slack for timing jitter) was dropped.
        public void FrameDelivered(float seconds)
        {
            if (!running || refreshRate <= 0f) return;
            int refreshes = (int)System.Math.Ceiling(seconds * refreshRate - 0.1f);
            if (refreshes > 1) _droppedFrames += refreshes - 1;
        }

        public bool TryGetDroppedFrameCount(out int droppedFrameCount)
        {
            droppedFrameCount = _droppedFrames;
            return running;
        }

        // No GPU here, so there is no GPU time to report.
        public bool TryGetAppGPUTimeLastFrame(out float gpuTimeLastFrame)
        {
            gpuTimeLastFrame = 0f;
            return false;
        }
    }

    public static class XRSettings
    {
        public static float eyeTextureResolutionScale { get; set; } = 1f;
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode
        {
            Disabled = 0,
            Enabled = 1,
            Manual = 2,
        }

        public static Mode GCMode { get; set; } = Mode.Enabled;

        // Host control: whether the game was built with the incremental collector.
        public static bool isIncremental { get; set; }

        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3_000_000UL;
    }
}
