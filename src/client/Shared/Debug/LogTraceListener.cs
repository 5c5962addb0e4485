/*
 * Forwards trace output to Log.Raw, so it is masked and bypasses the level filter.
 */
using System.Diagnostics;

namespace Shared.Debug;

public class LogTraceListener : TraceListener
{
    public override void Write(string message)
    {
        Log.Raw(message);
    }

    public override void WriteLine(string message)
    {
        Log.Raw(message);
    }
}
