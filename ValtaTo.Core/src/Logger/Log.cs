using System;

namespace ValtaTo.Core.Logger;

// Diagnostics logging for the render pipeline. Messages are tagged with a level
// and written to standard error; lower levels can be suppressed via MinimumLevel.
public static class Log
{
    public enum LogLevel
    {
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4,
    }

    // Messages with a level below this one are suppressed.
    public static LogLevel MinimumLevel { get; set; } = LogLevel.Debug;

    public static void Debug(string message) => Write(LogLevel.Debug, message);

    public static void Info(string message) => Write(LogLevel.Info, message);

    public static void Warn(string message) => Write(LogLevel.Warn, message);

    public static void Error(string message) => Write(LogLevel.Error, message);

    private static void Write(LogLevel level, string message)
    {
        // Comparison relies on enum values rising with severity, Debug 1 to Error 4.
        if (level < MinimumLevel)
        {
            return;
        }

        // Local time is used, so lines from hosts in different zones will not line up.
        var line = $"[{level}] {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}";
        Console.Error.WriteLine(line);
    }
}
