/*
 * Decides whether a retry interval has elapsed, using Time values the caller passes in rather than
 * reading a clock. The limit is the base timeout plus any buffer added through AddTimeoutBuffer.
 * Under Normal behavior, a timeout moves the start point to the current time, so each elapsed
 * limit is reported once.
 */
namespace Shared.Base.Types;

public class RetryTimer
{
    public enum Behavior
    {
        Inactive,
        Normal,
        ForceNeverTimeout,
    }
    
    private readonly TimePassed _timeout;
    private TimePassed _timeLimitAddition;
    
    private readonly Behavior _defaultBehavior;

    /// <summary>
    /// Base timeout plus the accumulated buffer; Reset sets the buffer back to zero.
    /// </summary>
    protected TimePassed CurrentTimeLimit => _timeout + _timeLimitAddition;

    public Behavior TimeoutBehavior { get; set; }
    
    private Time? _resetTime;

    public RetryTimer(TimePassed timeout, Behavior timeoutBehavior = Behavior.Normal)
    {
        _timeout = timeout;
        _timeLimitAddition = new TimePassed();
        _defaultBehavior = timeoutBehavior;
        TimeoutBehavior = timeoutBehavior;
    }

    /// <summary>
    /// Sets the start point explicitly, so the next check measures from newTime instead of
    /// anchoring on its own argument.
    /// </summary>
    public void RestartTimer(Time newTime, Behavior behavior = Behavior.Normal)
    {
        TimeoutBehavior = behavior;
        _resetTime = newTime;
    }

    public virtual bool HasTimedOut(Time newTime)
    {
        // Inactive always reports a timeout and ForceNeverTimeout never does; neither touches the
        // start point.
        return TimeoutBehavior switch
        {
            Behavior.Inactive => true,
            Behavior.ForceNeverTimeout => false,
            _ => InternalHasTimedOut(newTime),
        };
    }

    private bool InternalHasTimedOut(Time newTime)
    {
        // With a 5 s limit anchored at 10, a call at 14 returns false and one at 15 returns true
        // and re-anchors at 15.
        _resetTime ??= newTime;

        var timePassed = newTime - _resetTime;

        var limit = CurrentTimeLimit;
        if (timePassed is { } time && time >= limit)
        {
            _resetTime = newTime;
            return true;
        }

        return false;
    }

    public void Reset()
    {
        TimeoutBehavior = _defaultBehavior;
        _timeLimitAddition = new TimePassed();
        _resetTime = null;
    }

    public void AddTimeoutBuffer(TimePassed addedTime)
    {
        _timeLimitAddition += addedTime;
    }
}
