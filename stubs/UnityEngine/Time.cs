// Stand-in for UnityEngine.Time written for this build: Host.RunFrame advances it. Real time advances
// by the frames' unscaled deltas too, so that runs are repeatable.
namespace UnityEngine
{
    public static class Time
    {
        static float s_TimeScale = 1f;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float fixedUnscaledTime => unscaledTime;
        public static float fixedUnscaledDeltaTime => unscaledDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeSinceLevelLoad => time;
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static double timeAsDouble => time;
        public static int frameCount { get; private set; }
        public static int captureFramerate { get; set; }
        public static bool inFixedTimeStep => false;
        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0 ? 0 : value;
        }

        internal static void Advance(float unscaled)
        {
            frameCount++;
            unscaledDeltaTime = unscaled;
            unscaledTime += unscaled;
            deltaTime = unscaled * s_TimeScale;
            time += deltaTime;
        }
    }
}
