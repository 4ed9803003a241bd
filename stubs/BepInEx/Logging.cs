// Stand-in for the mod loader's logging (BepInEx.Logging): each line is printed to the console
// as "[Level: Source] message" and kept in Logger.Lines for the host.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        public static readonly List<string> Lines = new();
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level}: {SourceName}] {data}";
            lock (Logger.Lines) Logger.Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
