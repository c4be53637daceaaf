// Stand-in for Unity's frame clock (UnityEngine.Time), not the engine's: the host moves it each frame.
namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        // Game time, as Unity keeps it: each frame's step is capped at maximumDeltaTime.
        public static float time { get; private set; }

        public static float deltaTime { get; private set; }

        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        // Host control: one frame has passed, lasting this many seconds of the real clock.
        public static void Advance(float seconds)
        {
            if (seconds < 0f) seconds = 0f;
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            deltaTime = seconds < maximumDeltaTime ? seconds : maximumDeltaTime;
            time += deltaTime;
        }
    }
}
