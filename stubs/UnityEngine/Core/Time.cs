// Plain stand-in for the Unity engine: Time, advanced by the host's frames, so runs repeat.
namespace UnityEngine
{
    public static class Time
    {
        static float scaledDelta, fixedDelta = 0.02f;
        static bool inFixedStep;

        /// <summary>
        /// During a fixed step this keeps the frame's value, unlike Unity, where time read inside
        /// FixedUpdate gives fixedTime.
        /// </summary>
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// This advances only by the host's frame seconds, unlike Unity's wall clock.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        /// <summary>Inside FixedUpdate Unity reports the fixed step as the frame's delta.</summary>
        public static float deltaTime => inFixedStep ? fixedDelta : scaledDelta;

        public static float fixedDeltaTime
        {
            get => fixedDelta;
            set => fixedDelta = Mathf.Max(value, 0.0001f);
        }

        internal static void Reset()
        {
            time = unscaledTime = realtimeSinceStartup = unscaledDeltaTime = fixedTime = scaledDelta = 0f;
            frameCount = 0;
            timeScale = 1f;
            maximumDeltaTime = 1f / 3f;
            fixedDelta = 0.02f;
            inFixedStep = false;
        }

        internal static void BeginFrame(float seconds)
        {
            realtimeSinceStartup += seconds;
            unscaledTime += seconds;
            unscaledDeltaTime = seconds;
            scaledDelta = Mathf.Min(seconds, maximumDeltaTime) * timeScale;
            time += scaledDelta;
        }

        internal static void BeginFixedStep()
        {
            fixedTime += fixedDelta;
            inFixedStep = true;
        }

        internal static void EndFixedStep() => inFixedStep = false;

        internal static void EndFrame() => frameCount++;
    }
}
