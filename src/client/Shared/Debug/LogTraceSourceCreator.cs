/*
 * Builds a TraceSource whose switch mirrors the current Log level and whose output goes to Log.
 */
using System.Diagnostics;

namespace Shared.Debug;

public static class LogTraceSourceCreator
{
    public static TraceSource CreateDefaultTraceSource(string name)
    {
        // The level is read once at creation, and any level not listed maps to Off, which silences
        // the source.
        var level = Log.Level switch
        {
            LogLevel.Debug => SourceLevels.Verbose,
            LogLevel.Trace => SourceLevels.All,
            LogLevel.Dump => SourceLevels.All,
            _ => SourceLevels.Off
        };
        return new TraceSource(name)
        {
            Switch = { Level = level },
            Listeners = { new LogTraceListener() }
        };
    }
}
