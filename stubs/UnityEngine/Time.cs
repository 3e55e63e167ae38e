// Stand-in for UnityEngine.Time, Screen, Cursor and Resources: settable host state.
// EngineLoop.RunFrame advances the clocks by deltaTime / unscaledDeltaTime.
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        private static float _deltaTime;
        // The frame and fixed clocks, kept in double so long runs don't drift.
        internal static double frameClock, fixedClock;
        // True while EngineLoop runs FixedUpdate: time and deltaTime then read the fixed clock, as in Unity.
        internal static bool inFixedStep;

        public static float deltaTime
        {
            get => inFixedStep ? fixedDeltaTime : _deltaTime;
            set => _deltaTime = value;
        }

        public static float time
        {
            get => (float)(inFixedStep ? fixedClock : frameClock);
            set => frameClock = value;
        }

        public static float fixedTime
        {
            get => (float)fixedClock;
            set => fixedClock = value;
        }

        public static float fixedDeltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static double unscaledTimeAsDouble { get; set; }
        public static float unscaledTime
        {
            get => (float)unscaledTimeAsDouble;
            set => unscaledTimeAsDouble = value;
        }
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }

        // 50 fixed steps a second and 50 frames a second, so a frame runs one fixed step.
        internal static void Reset()
        {
            frameClock = fixedClock = 0;
            _deltaTime = unscaledDeltaTime = fixedDeltaTime = 0.02f;
            unscaledTimeAsDouble = 0;
            realtimeSinceStartup = 0f;
            frameCount = 0;
            inFixedStep = false;
        }

        static Time() => Reset();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        // Every live object of the type, inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}
