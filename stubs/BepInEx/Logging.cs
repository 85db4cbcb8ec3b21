// Stand-in for BepInEx: BepInEx.Logging (ManualLogSource writing BepInEx-style lines to standard output).
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        static readonly object s_lock = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string tag = level switch
            {
                LogLevel.Fatal => "Fatal  ", LogLevel.Error => "Error  ", LogLevel.Warning => "Warning",
                LogLevel.Message => "Message", LogLevel.Debug => "Debug  ", _ => "Info   ",
            };
            string line = "[" + tag + ":" + (SourceName ?? "").PadLeft(10) + "] " + data;
            lock (s_lock) Console.Out.WriteLine(line);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
