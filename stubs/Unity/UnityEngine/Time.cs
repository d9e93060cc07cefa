// Stands in for UnityEngine.Time (frame and fixed-step clocks).
namespace UnityEngine
{
    /// <summary>The frame clock. EngineHost advances it once a frame and once per fixed step.</summary>
    public static class Time
    {
        internal static float frameDelta;
        internal static float frameUnscaledDelta;
        internal static double frameTime;
        internal static double frameUnscaledTime;
        internal static double fixedTimeValue;
        internal static bool inFixedStep;

        /// <summary>Seconds of game time the current frame covers (fixedDeltaTime inside FixedUpdate).</summary>
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;

        /// <summary>Real seconds the current frame covers, not scaled by timeScale.</summary>
        public static float unscaledDeltaTime => inFixedStep ? fixedUnscaledDeltaTime : frameUnscaledDelta;

        /// <summary>Game seconds since the start (the fixed clock inside FixedUpdate).</summary>
        public static float time => (float)timeAsDouble;

        /// <summary>Game seconds since the start, in double precision.</summary>
        public static double timeAsDouble => inFixedStep ? fixedTimeValue : frameTime;

        /// <summary>Real seconds since the start at the beginning of this frame.</summary>
        public static float unscaledTime => (float)frameUnscaledTime;

        /// <summary>Length of one fixed step in game seconds (default 0.02).</summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;

        /// <summary>Length of one fixed step in real seconds.</summary>
        internal static float fixedUnscaledDeltaTime => timeScale > 0f ? fixedDeltaTime / timeScale : fixedDeltaTime;

        /// <summary>Largest deltaTime a single frame may report (default 1/3 s).</summary>
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        /// <summary>Multiplier from real time to game time.</summary>
        public static float timeScale { get; set; } = 1f;

        /// <summary>Frames begun since the start.</summary>
        public static int frameCount { get; internal set; }

        /// <summary>Real seconds since boot, read now (a virtual clock when EngineHost.FixedFrameTime is set).</summary>
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        /// <summary>Real seconds since boot, read now, in double precision.</summary>
        public static double realtimeSinceStartupAsDouble => EngineHost.ReadRealClock();

        /// <summary>Puts every clock back to zero (EngineHost.Boot and Shutdown).</summary>
        internal static void Reset()
        {
            frameDelta = 0f;
            frameUnscaledDelta = 0f;
            frameTime = 0d;
            frameUnscaledTime = 0d;
            fixedTimeValue = 0d;
            inFixedStep = false;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 1f / 3f;
            timeScale = 1f;
            frameCount = 0;
        }
    }
}
