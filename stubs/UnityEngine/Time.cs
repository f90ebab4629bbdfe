// The engine's stand-in (UnityEngine): Time, Debug and Application. The host's frame loop sets the clock.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_real = Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)s_real.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_real.Elapsed.TotalSeconds;
        /// <summary>
        /// Equals time here, unlike Unity, where timeSinceLevelLoad restarts from zero when a scene
        /// loads.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        public static bool inFixedTimeStep { get; internal set; }
    }

    /// <summary>
    /// Unity also defines Assert as 1; this stub leaves that value out.
    /// </summary>
    public enum LogType { Error, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static event Action<string, LogType> Logged;
        private static void Write(LogType t, object m)
        {
            string s = m?.ToString() ?? "Null";
            Console.WriteLine("[Unity " + t + "] " + s);
            Logged?.Invoke(s, t);
        }
        public static void Log(object m) => Write(LogType.Log, m);
        public static void Log(object m, Object context) => Write(LogType.Log, m);
        public static void LogWarning(object m) => Write(LogType.Warning, m);
        public static void LogException(Exception e) => Write(LogType.Exception, e);
    }

    public enum RuntimePlatform { LinuxPlayer = 13 }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static bool isFocused { get; set; } = true;
        public static string version { get; set; } = "0.0.0";
        public static string persistentDataPath { get; internal set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "persistent");
        /// <summary>
        /// Always LinuxPlayer in this stub, whereas Unity reports the platform actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isQuitting { get; internal set; }
        public static event Action quitting;
        public static event Action onBeforeRender;
        internal static void BeforeRender() => onBeforeRender?.Invoke();
        public static void Quit() { isQuitting = true; quitting?.Invoke(); }
    }
}
