// Stands in for the Unity engine: Time, advanced by the player loop.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double skew;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int captureFramerate { get; set; }
        // Wall clock, kept at least as far on as the simulated frames.
        public static float realtimeSinceStartup => (float)(clock.Elapsed.TotalSeconds + skew);

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // Advance applies no cap to dt; Unity limits deltaTime to Time.maximumDeltaTime.
            deltaTime = dt * timeScale;
            time += deltaTime;
            smoothDeltaTime = frameCount == 1 ? deltaTime : smoothDeltaTime + (deltaTime - smoothDeltaTime) * 0.2f;
            double lag = unscaledTime - (clock.Elapsed.TotalSeconds + skew);
            if (lag > 0) skew += lag;
        }
    }
}
