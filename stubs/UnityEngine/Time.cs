// Stand-in for the Unity engine (not Unity's code): the frame clock. The player runs frames of
// 1/60 s; game time is scaled by timeScale, unscaled time is not.
namespace UnityEngine
{
    /// <summary>
    /// Advance steps the clocks and frame count once per call, and Reset zeroes them; unlike Unity,
    /// deltaTime here never follows the measured frame time.
    /// </summary>
    public static class Time
    {
        internal const float FrameSeconds = 1f / 60f;

        internal static double timeValue, unscaledTimeValue, levelLoadTime;
        internal static float deltaValue, unscaledDeltaValue;
        internal static float scale = 1f;
        internal static int frames;

        public static float time { get { return (float)timeValue; } }
        public static float deltaTime { get { return deltaValue; } }
        public static float unscaledTime { get { return (float)unscaledTimeValue; } }
        public static float unscaledDeltaTime { get { return unscaledDeltaValue; } }
        public static float timeSinceLevelLoad { get { return (float)(timeValue - levelLoadTime); } }
        public static int frameCount { get { return frames; } }

        public static float timeScale
        {
            get { return scale; }
            set { scale = value < 0f ? 0f : value; }
        }

        internal static void Reset()
        {
            timeValue = unscaledTimeValue = levelLoadTime = 0;
            deltaValue = unscaledDeltaValue = 0f;
            scale = 1f;
            frames = 0;
        }

        internal static void Advance()
        {
            unscaledDeltaValue = FrameSeconds;
            deltaValue = FrameSeconds * scale;
            unscaledTimeValue += unscaledDeltaValue;
            timeValue += deltaValue;
            frames++;
        }
    }
}
