// Stand-in for the Unity engine (UnityEngine.Time): frame time, advanced by EngineLoop.Tick.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static int frameCount { get; private set; }

        /// <summary>
        /// This counts from when this class's stopwatch starts, not from player startup as Unity's
        /// value does.
        /// </summary>
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;

        internal static void Advance(float delta)
        {
            frameCount++;
            unscaledDeltaTime = delta;
            unscaledTime += delta;
        }
    }
}
