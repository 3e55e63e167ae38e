// Stand-in for BepInEx's logging: a named log source whose lines go to the console and to
// Logger.Lines (stand-in-only: every line written, as "[Level:Source] message", for a test to read
// and clear).
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

public static class Logger
{
    public static readonly List<string> Lines = new();
}

public partial class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void Log(LogLevel level, object data)
    {
        string line = $"[{level}:{SourceName}] {data}";
        Console.WriteLine(line);
        lock (Logger.Lines) Logger.Lines.Add(line);
    }

    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
}
