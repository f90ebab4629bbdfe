// The mod loader's stand-in (BepInEx.Logging): log sources that write to the console and to LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// There is no Fatal level (1) here, unlike BepInEx. All is still 63.
    /// </summary>
    [Flags]
    public enum LogLevel { None = 0, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    /// <summary>
    /// There is no LogFatal or LogMessage here, unlike BepInEx's ManualLogSource.
    /// </summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() { }
    }

    public static class Logger
    {
        private static readonly object s_lock = new object();
        private static StreamWriter s_file;
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();
        // Every line written, for the host and the tests to read back.
        internal static event Action<LogLevel, string, string> Written;
        public static ManualLogSource CreateLogSource(string sourceName) { var s = new ManualLogSource(sourceName); Sources.Add(s); return s; }
        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}:{source,10}] {data}";
            lock (s_lock)
            {
                if (s_file == null)
                {
                    try
                    {
                        Directory.CreateDirectory(Paths.BepInExRootPath);
                        s_file = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), false) { AutoFlush = true };
                    }
                    catch (IOException) { }
                }
                s_file?.WriteLine(line);
                Console.WriteLine(line);
            }
            Written?.Invoke(level, source, data?.ToString());
        }
    }
}
