// A plain stand-in for the Unity engine, written from how this project's code uses it.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => _clock.Elapsed.TotalSeconds;

        // Game time and frame number, as of the start of the current frame.
        internal static double time { get; private set; }
        internal static int frameCount { get; private set; }

        internal static void Reset()
        {
            _clock.Restart();
            time = 0;
            frameCount = 0;
        }

        internal static void Advance()
        {
            frameCount++;
            time = _clock.Elapsed.TotalSeconds;
        }
    }
}
