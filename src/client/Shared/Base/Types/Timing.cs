/*
 * Measures wall-clock UTC duration from construction to Stop and formats it as seconds with two
 * decimals.
 */
using System;

namespace Shared.Base.Types;

public class Timing
{
    private readonly DateTime _start;
    private DateTime _end;

    public Timing()
    {
        _start = DateTime.UtcNow;
    }

    /// <summary>
    /// Must run before DiffString. Until then _end holds DateTime's default value, not a real end
    /// time.
    /// </summary>
    public void Stop()
    {
        _end = DateTime.UtcNow;
    }

    /// <summary>
    ///     Returns the difference between the start & end in the format "0.00"
    /// </summary>
    public string DiffString()
    {
        return TimeDiffString(_start, _end);
    }

    private static double TimeDiff(DateTime start, DateTime now)
    {
        var difference = now - start;
        var seconds = difference.TotalSeconds;
        // Rounding to 2 places before the 0.00 format: 1.236 s becomes 1.24 and is shown as
        // "1.24".
        return Math.Round(seconds, 2);
    }

    private static string TimeDiffString(DateTime start, DateTime now)
    {
        return $"{TimeDiff(start, now):0.00}";
    }
}
