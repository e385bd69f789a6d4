// Stand-in for UnityEngine.Time: frame times advanced by the stand-in's player loop.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static float s_TimeScale = 1f;

        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Simply deltaTime here. Unity returns a smoothed average over recent frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedTime { get; internal set; }
        /// <summary>
        /// Equals fixedTime here. In Unity the two differ once timeScale is not 1.
        /// </summary>
        public static float fixedUnscaledTime => fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = value < 0 ? 0 : value; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;
        public static float timeSinceLevelLoad => time - LevelLoadTime;
        public static double timeSinceLevelLoadAsDouble => timeSinceLevelLoad;
        public static bool inFixedTimeStep { get; internal set; }
        public static float captureDeltaTime { get; set; }
        public static int captureFramerate { get; set; }

        internal static float LevelLoadTime;
    }
}
