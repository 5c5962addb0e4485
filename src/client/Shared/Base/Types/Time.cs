/*
 * Represents a moment as seconds elapsed since StartTime, a UTC instant captured when the type is
 * initialised. Values only compare meaningfully within one process. Subtracting two Times yields a
 * TimePassed, and the implicit conversion from double lets callers build a Time from any number of
 * seconds.
 */
using System;

namespace Shared.Base.Types;

public struct Time
{
    private static readonly DateTime StartTime = DateTime.UtcNow;
    internal readonly double SecondsSinceStart;

    private Time(double secondsSinceStart = 1)
    {
        SecondsSinceStart = secondsSinceStart;
    }

    /// <summary>
    /// Maps the offset back to an absolute UTC instant.
    /// </summary>
    public DateTimeOffset ToDateTimeOffset()
    {
        return new DateTimeOffset(StartTime.AddSeconds(SecondsSinceStart), TimeSpan.Zero);
    }

    public static Time GetTimeInSecondsSinceStart()
    {
        return new Time((DateTime.UtcNow - StartTime).TotalSeconds);
    }

    public override string ToString()
    {
        return $"[time:{SecondsSinceStart}]";
    }

    /// <summary>
    /// Advances by exactly one second.
    /// </summary>
    public static Time operator ++(Time currentTime)
    {
        return new Time(currentTime.SecondsSinceStart + 1.0);
    }

    public static implicit operator Time(double seconds)
    {
        return new Time(seconds);
    }

    public static TimePassed operator +(Time lhs, Time rhs)
    {
        return lhs.SecondsSinceStart + rhs.SecondsSinceStart;
    }

    public static TimePassed operator -(Time lhs, Time rhs)
    {
        return lhs.SecondsSinceStart - rhs.SecondsSinceStart;
    }

    public static bool operator >=(Time lhs, Time rhs)
    {
        return lhs.SecondsSinceStart >= rhs.SecondsSinceStart;
    }

    public static bool operator <=(Time lhs, Time rhs)
    {
        return lhs.SecondsSinceStart <= rhs.SecondsSinceStart;
    }

    /// <summary>
    /// Doubles a 5 s base per attempt, capped at 120 s, then picks a random value between half and
    /// all of it. Attempt 3 gives 20 s, so the result is 10 to 20 s. Attempt 0 gives 2.5 s.
    /// </summary>
    public static TimeSpan ComputeBackoff(int attempt)
    {
        var delaySec = Math.Min(5 * Math.Pow(2, attempt - 1), 120);
        var jitter = delaySec / 2 + System.Random.Shared.NextDouble() * delaySec / 2;
        return TimeSpan.FromSeconds(jitter);
    }
}
