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
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float smoothDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)s_real.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_real.Elapsed.TotalSeconds;
        public static float timeSinceLevelLoad => time;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static bool inFixedTimeStep { get; internal set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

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
        public static void LogWarning(object m, Object context) => Write(LogType.Warning, m);
        public static void LogError(object m) => Write(LogType.Error, m);
        public static void LogError(object m, Object context) => Write(LogType.Error, m);
        public static void LogException(Exception e) => Write(LogType.Exception, e);
        public static void LogException(Exception e, Object context) => Write(LogType.Exception, e);
        public static void LogFormat(string f, params object[] a) => Write(LogType.Log, string.Format(f, a));
        public static void LogWarningFormat(string f, params object[] a) => Write(LogType.Warning, string.Format(f, a));
        public static void LogErrorFormat(string f, params object[] a) => Write(LogType.Error, string.Format(f, a));
        public static void Assert(bool c) { if (!c) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool c, object m) { if (!c) Write(LogType.Assert, m); }
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d) { }
        public static void DrawRay(Vector3 a, Vector3 d) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float t) { }
        public static bool isDebugBuild => false;
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1, WindowsEditor = 7, LinuxEditor = 16, OSXEditor = 0 }
    public enum SystemLanguage { English = 10, Polish = 30, German = 15, Unknown = 43 }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode { get; set; } = true;
        public static bool isFocused { get; set; } = true;
        public static bool runInBackground { get; set; } = true;
        public static string version { get; set; } = "0.0.0";
        public static string unityVersion => "stand-in";
        public static string productName { get; set; } = "Valheim";
        public static string dataPath => AppContext.BaseDirectory;
        public static string persistentDataPath { get; internal set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "persistent");
        public static string streamingAssetsPath => System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string temporaryCachePath => System.IO.Path.GetTempPath();
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static int targetFrameRate { get; set; } = -1;
        public static bool isQuitting { get; internal set; }
        public static event Action quitting;
        public static event Action onBeforeRender;
        internal static void BeforeRender() => onBeforeRender?.Invoke();
        public static event Action<string, string, LogType> logMessageReceived;
        public static void Quit() { isQuitting = true; quitting?.Invoke(); }
        public static void Quit(int code) => Quit();
        public static void OpenURL(string url) { }
        internal static void RaiseLog(string msg, LogType t) => logMessageReceived?.Invoke(msg, "", t);
    }
}
