/*
 * Static front end for logging: the level methods capture the caller's file, member and line, drop
 * messages below the threshold, format them and pass them to the configurable Logger target. Every
 * line, Raw output included, has its JSON password and spaKey string values masked before it
 * reaches the target. Setting Level recomputes the IsXEnabled flags and raises OnLogLevelChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Shared.Debug.Interfaces;

namespace Shared.Debug;

public static class Log
{
    public delegate void LogLevelChanged(LogLevel logLevel);
    public static LogLevelChanged OnLogLevelChanged;
    private static LogLevel _threshold = LogLevel.Debug;
    private static readonly Dictionary<string, string> SourceFileDictionary = new Dictionary<string, string>();

    /// <summary>
    /// Defaults to console output; assign a CompositeLogger or FileLog to change where lines go.
    /// </summary>
    public static ILogTarget Logger { get; set; } = new ConsoleLog();

    public static LogLevel Level
    {
        get => _threshold;
        set
        {
            _threshold = value;
            // The cached flags let callers skip building costly messages, and they stay correct
            // only when the level is changed through this property.
            IsDebugEnabled = WillLogLevel(LogLevel.Debug);
            IsTraceEnabled = WillLogLevel(LogLevel.Trace);
            IsDumpEnabled = WillLogLevel(LogLevel.Dump);
            NotifyOnLogLevelChanged(value);
        }
    }

    private static bool WillLogLevel(LogLevel level)
    {
        // A level is emitted when its enum value is at least the threshold.
        return level >= _threshold;
    }

    public static bool IsDumpEnabled { get; private set; } = WillLogLevel(LogLevel.Dump);
    public static bool IsTraceEnabled { get; private set; } = WillLogLevel(LogLevel.Trace);
    public static bool IsDebugEnabled { get; private set; } = WillLogLevel(LogLevel.Debug);

    private static void OutputLog(LogLevel level, string message, string sourceFile, string memberName, int lineNumber)
    {
        if (!WillLogLevel(level))
        {
            return;
        }

        string line;
        // Above Debug the line is just "Info : message"; at Debug or below it carries the caller
        // location, for example "Warn : [FileLog - Log:211] message".
        if (_threshold > LogLevel.Debug)
        {
            line = $"{level} : {message}";
        }
        else
        {
            var file = SourceFileDictionary.ContainsKey(sourceFile) ? SourceFileDictionary[sourceFile] : null;
            if (file == null)
            {
                // Only the file name without extension from the caller's path is shown.
                var path = Path.GetFullPath(sourceFile).TrimEnd(Path.DirectorySeparatorChar);
                file = Path.GetFileNameWithoutExtension(path);
                if (SourceFileDictionary.ContainsKey(sourceFile))
                {
                    SourceFileDictionary[sourceFile] = file;
                }
            }
            line = $"{level} : [{file} - {memberName}:{lineNumber}] {message}";
        }
        InternalLog(level, line);
    }

    public static void Trace(string message,
        [CallerFilePath] string sourceFile = "",
        [CallerMemberName] string memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        OutputLog(LogLevel.Trace, message, sourceFile, memberName, lineNumber);
    }

    public static void Dump(string message,
        [CallerFilePath] string sourceFile = "",
        [CallerMemberName] string memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        OutputLog(LogLevel.Dump, message, sourceFile, memberName, lineNumber);
    }

    public static void Debug(string message,
        [CallerFilePath] string sourceFile = "",
        [CallerMemberName] string memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        OutputLog(LogLevel.Debug, message, sourceFile, memberName, lineNumber);
    }

    public static void Info(string message,
        [CallerFilePath] string sourceFile = "",
        [CallerMemberName] string memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        OutputLog(LogLevel.Info, message, sourceFile, memberName, lineNumber);
    }

    public static void Warn(string message,
        [CallerFilePath] string sourceFile = "",
        [CallerMemberName] string memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        OutputLog(LogLevel.Warn, message, sourceFile, memberName, lineNumber);
    }

    public static void Error(string message,
        [CallerFilePath] string sourceFile = "",
        [CallerMemberName] string memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        OutputLog(LogLevel.Error, message, sourceFile, memberName, lineNumber);
    }

    public static void Fatal(string message,
        [CallerFilePath] string sourceFile = "",
        [CallerMemberName] string memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        OutputLog(LogLevel.Fatal, message, sourceFile, memberName, lineNumber);
    }

    /// <summary>
    /// Raw output skips the threshold check and the location prefix, and is tagged with the current
    /// threshold as its level.
    /// </summary>
    public static void Raw(string output)
    {
        InternalLog(_threshold, output);
    }

    private static void InternalLog(LogLevel level, string outputString)
    {
        // The timestamp is taken in UTC here, not when the caller built the message.
        Logger.Log(DateTime.UtcNow, level, MaskJsonValue(outputString));
    }

    // Pretty printer of logs are showing the passwords.
    private static string MaskJsonValue(this string outputString)
    {
        // Masks "password" first and then "spaKey"; each pass returns its input unchanged when its
        // key is absent.
        return MaskJsonValue(MaskJsonValue(outputString, "password"), "spaKey");
    }

    private static string MaskJsonValue(this string outputString, string key)
    {
        // A cheap case-insensitive check for key": skips the regex for most lines, and null input
        // comes back as null.
        if (outputString?.Contains($"{key}\":", StringComparison.CurrentCultureIgnoreCase) != true) return outputString;
        // Matches the quoted string after key": and allows escaped characters, so {"Password":
        // "a\"b"} becomes {"Password": "******"}; values that are not strings, such as numbers,
        // stay unmasked.
        var regex = "(?<=" + key + "\":\\s*\")[^\"\\\\]*(?:\\\\.[^\"\\\\]*)*(?=\")";
        var finder = new Regex(regex, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        outputString = finder.Replace(outputString, "******");
        return outputString;
    }


    private static void NotifyOnLogLevelChanged(LogLevel logLevel)
    {
        // Handlers run synchronously on the thread that set Level.
        OnLogLevelChanged?.Invoke(logLevel);
    }
}
