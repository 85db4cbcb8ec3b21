// Stand-in for BepInEx: BepInEx.Logging (ManualLogSource writing BepInEx-style lines to standard output).
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels exist here; BepInEx's LogLevel also has Fatal, Message, Debug and others.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        static readonly object s_lock = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string tag = level switch
            {
                LogLevel.Error => "Error  ", LogLevel.Warning => "Warning", _ => "Info   ",
            };
            string line = "[" + tag + ":" + (SourceName ?? "").PadLeft(10) + "] " + data;
            lock (s_lock) Console.Out.WriteLine(line);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger { }
}
