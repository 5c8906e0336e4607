// Stand-in for BepInEx.Logging: log sources and the global log.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Info = 16,
        Debug = 32,
    }

    // One logged line (stand-in only: what Logger.Messages holds).
    public sealed class LogLine
    {
        public LogLevel Level { get; }
        public string Source { get; }
        public string Message { get; }

        public LogLine(LogLevel level, string source, string message)
        {
            Level = level;
            Source = source;
            Message = message;
        }

        public override string ToString() => $"[{Level,-7}:{Source,10}] {Message}";
    }

    // A named log source, as a plugin's Logger.
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data?.ToString());
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    // The global log: every source writes here.
    public static class Logger
    {
        static readonly object sync = new object();
        static readonly ManualLogSource internalSource = new ManualLogSource("BepInEx");

        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        // Stand-in only: every line with level and source, a listener hook, and console echo.
        public static List<LogLine> Messages { get; } = new List<LogLine>();
        public static event Action<LogLevel, string, string> LogEvent;
        public static bool ToConsole { get; set; }

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (sync) Sources.Add(source);
            return source;
        }

        // The loader's own messages (e.g. a config value that cannot be parsed).
        internal static void Log(LogLevel level, object data) => internalSource.Log(level, data);

        internal static void Write(LogLevel level, string source, string message)
        {
            var line = new LogLine(level, source, message);
            lock (sync)
            {
                Messages.Add(line);
                if (ToConsole) Console.WriteLine(line);
            }
            LogEvent?.Invoke(level, source, message);
        }
    }
}
