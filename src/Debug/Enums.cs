/*
 * Operating system kinds and log severities, with LogLevel numbered from Dump at 0 through Fatal
 * at 6.
 */
namespace Shared.Debug
{
    public enum OperatingSystem
    {
        Osx,
        Windows,
        Linux
    }

    public enum LogLevel
    {
        Dump,
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
