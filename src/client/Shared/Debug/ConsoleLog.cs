/*
 * Writes log lines to standard output, coloured by level and optionally prefixed with a UTC
 * timestamp.
 */
using System;
using System.Runtime.CompilerServices;
using Shared.Debug.Interfaces;

namespace Shared.Debug;

public class ConsoleLog : ILogTarget
{
    public ConsoleLog(bool includeTimestamp = true, bool useDebugConsole = false)
    {
        _includeTimestamp = includeTimestamp;
        _useDebugConsole = useDebugConsole;
    }

    private static ConsoleColor TextColor(LogLevel level)
    {
        // Trace, Dump and any other level fall through to gray.
        return level switch
        {
            LogLevel.Debug => ConsoleColor.Cyan,
            LogLevel.Error => ConsoleColor.Red,
            LogLevel.Fatal => ConsoleColor.DarkRed,
            LogLevel.Info => ConsoleColor.White,
            LogLevel.Warn => ConsoleColor.Yellow,
            _ => ConsoleColor.Gray,
        };
    }

    private static void SetColor(LogLevel level)
    {
        System.Console.ForegroundColor = TextColor(level);
    }

    /// <summary>
    /// The instance lock keeps the colour change and the write of one call from interleaving with
    /// another thread's call on the same instance.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Log(DateTime time, LogLevel level, string output)
    {
        SetColor(level);
        // Times are converted to UTC and printed as "[yyyy-MM-ddTHH:mm:ss.fffZ] " before the
        // message.
        var line = (_includeTimestamp ? "[" + time.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") + "] " + output : output);
        if (!_useDebugConsole)
        {
            System.Console.WriteLine(line);
        }
    }

    private readonly bool _includeTimestamp;
    private readonly bool _useDebugConsole;
}
