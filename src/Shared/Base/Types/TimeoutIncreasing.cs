/*
 * Extends the base Timeout so that a check which times out, while CurrentTimeout is at most the
 * threshold, passes an extra buffer to AddTimeoutBuffer.
 */
using System;
using Shared.Debug;

namespace Shared.Base.Types
{
    public class TimeoutIncreasing : Timeout
    {
        private readonly TimePassed _threshold;

        public TimeoutIncreasing(TimePassed timeout, TimePassed threshold, Behavior behavior = Behavior.Normal) : base(timeout, behavior)
        {
            _threshold = threshold;
            // The field is assigned first, but construction still fails when the threshold is
            // below the timeout.
            if (threshold < timeout)
                throw new InvalidOperationException("Threshold cant be lower than timeout");
        }

        public override bool HasTimedOut(Time newTime)
        {
            var hasTimedOut = base.HasTimedOut(newTime);
            if (hasTimedOut && CurrentTimeout <= _threshold)
            {
                // The buffer is CurrentTimeout.Min of the gap still left up to the threshold.
                var delta = CurrentTimeout.Min(_threshold - CurrentTimeout);
                AddTimeoutBuffer(delta);
            }
                

            return hasTimedOut;
        }
    }
}
