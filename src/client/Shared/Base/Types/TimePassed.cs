/*
 * Holds a duration in seconds as a double. The implicit conversion from double lets arithmetic
 * results and literals become TimePassed directly, which is how the operators below build their
 * return values.
 */
namespace Shared.Base.Types;

public struct TimePassed
{
    private readonly double _seconds;

    private TimePassed(double seconds)
    {
        _seconds = seconds;
    }

    /// <summary>
    /// On equal values the argument is returned; the two are interchangeable since both hold the
    /// same seconds.
    /// </summary>
    public TimePassed Min(TimePassed other)
    {
        if (this < other)
        {
            return this;
        }

        return other;
    }

    public override string ToString()
    {
        return $"delta:{_seconds}";
    }

    public static TimePassed operator +(TimePassed start, TimePassed passed)
    {
        return start._seconds + passed._seconds;
    }
    
    public static TimePassed operator -(TimePassed start, TimePassed passed)
    {
        return start._seconds - passed._seconds;
    }

    /// <summary>
    /// Declared here rather than on Time because it needs the private seconds field. Time 10 plus
    /// 2.5 gives Time 12.5.
    /// </summary>
    public static Time operator +(Time start, TimePassed passed)
    {
        return start.SecondsSinceStart + passed._seconds;
    }

    public static implicit operator TimePassed(double seconds)
    {
        return new TimePassed(seconds);
    }

    public static bool operator >=(TimePassed lhs, TimePassed rhs)
    {
        return lhs._seconds >= rhs._seconds;
    }

    public static bool operator <=(TimePassed lhs, TimePassed rhs)
    {
        return lhs._seconds <= rhs._seconds;
    }

    public static bool operator >(TimePassed lhs, TimePassed rhs)
    {
        return lhs._seconds > rhs._seconds;
    }

    public static bool operator <(TimePassed lhs, TimePassed rhs)
    {
        return lhs._seconds < rhs._seconds;
    }
}
