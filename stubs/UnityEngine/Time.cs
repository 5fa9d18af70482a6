// Part of the stand-in for the Unity engine (not Unity): one clock that advances a fixed 1/60 s per frame, without sleeping.
namespace UnityEngine
{
    public static class Time
    {
        public const float FrameStep = 1f / 60f;

        static int s_FrameCount;
        static double s_Unscaled;
        static double s_Scaled;
        static float s_TimeScale = 1f;
        static float s_DeltaTime;
        static float s_UnscaledDeltaTime;

        public static int frameCount { get { return s_FrameCount; } }
        public static float time { get { return (float)s_Scaled; } }
        public static float deltaTime { get { return s_DeltaTime; } }
        public static float unscaledTime { get { return (float)s_Unscaled; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        /// <summary>
        /// Unity's realtimeSinceStartup follows the wall clock and moves on during a frame. Here it
        /// is the unscaled frame clock, so it stays fixed within a frame and grows by exactly 1/60
        /// s per frame.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)s_Unscaled; } }
        public static double realtimeSinceStartupAsDouble { get { return s_Unscaled; } }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = value < 0f ? 0f : value; }
        }

        internal static void AdvanceFrame()
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = FrameStep;
            s_DeltaTime = FrameStep * s_TimeScale;
            s_Unscaled += FrameStep;
            s_Scaled += (double)FrameStep * s_TimeScale;
        }

        internal static void Reset()
        {
            s_FrameCount = 0;
            s_Unscaled = 0;
            s_Scaled = 0;
            s_TimeScale = 1f;
            s_DeltaTime = 0f;
            s_UnscaledDeltaTime = 0f;
        }
    }
}
