/*
 * Extends RetryTimer so that each timeout roughly doubles the limit until it reaches the
 * threshold. For example, timeout 5 and threshold 12 grow the limit 5, 10, 12, then stay at 12.
 */
using System;

namespace Shared.Base.Types;

public class RetryTimerIncreasing : RetryTimer
{
    private readonly TimePassed _threshold;
    
    public RetryTimerIncreasing(TimePassed timeout, TimePassed threshold, Behavior behavior = Behavior.Normal) : base(timeout, behavior)
    {
        _threshold = threshold;

        // A threshold below the timeout could never be reached, so construction is refused.
        if (threshold < timeout)
        {
            throw new InvalidOperationException("Threshold can't be lower than timeout");
        }
    }

    public override bool HasTimedOut(Time newTime)
    {
        var hasTimedOutNow = base.HasTimedOut(newTime);

        if (hasTimedOutNow && CurrentTimeLimit <= _threshold)
        {
            // Adding min(limit, threshold - limit) gives a new limit of min(2 * limit, threshold).
            var delta = CurrentTimeLimit.Min(_threshold - CurrentTimeLimit);
            AddTimeoutBuffer(delta);
        }
        
        return hasTimedOutNow;
    }
}
