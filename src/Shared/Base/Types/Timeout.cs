/*
 * Checks whether a span has elapsed since a reference time, with callers passing the current Time
 * on each call. Inactive always reports timed out and ForceNeverTimeout never does. Normal
 * compares elapsed time with the base timeout plus any AddTimeoutBuffer total. A true result
 * restarts timing from that call, and Reset restores the constructor's behavior with no buffer or
 * reference.
 */
namespace Shared.Base.Types
{
    /// <summary>
    /// The timeout class is used to handle time bound operations.
    /// </summary>
    public class Timeout
    {
        public enum Behavior
        {
            Inactive,

            Normal,
            
            ForceNeverTimeout
        }

        /// <summary>
        /// Reference point that elapsed time is measured from; null until ActivateTimeout or the
        /// first Normal check sets it.
        /// </summary>
        private Time? _errorTime;

        private TimePassed _addedTime = 0;

        private bool _forceTimeout;

        private readonly TimePassed _normalTimeout;

        private readonly Behavior _defaultBehavior;

        protected TimePassed CurrentTimeout => _normalTimeout + _addedTime;

        public Behavior TimeoutBehavior { get; set; }

        public Timeout(TimePassed timeout, Behavior timeoutBehavior = Behavior.Normal)
        {
            _normalTimeout = timeout;
            _defaultBehavior = timeoutBehavior;
            TimeoutBehavior = timeoutBehavior;
        }

        public void ActivateTimeout(Time newTime, Behavior behavior = Behavior.Normal)
        {
            TimeoutBehavior = behavior;
            _errorTime = newTime;
        }

        public virtual bool HasTimedOut(Time newTime)
        {
            if (TimeoutBehavior == Behavior.Inactive) return true;
            if (TimeoutBehavior == Behavior.ForceNeverTimeout) return false;

            var timeout = _normalTimeout + _addedTime;
            return InternalHasTimedOut(newTime, timeout);
        }

        private bool InternalHasTimedOut(Time newTime, TimePassed timeout)
        {
            // The first check only records newTime as the reference, so it returns false unless
            // the timeout is zero or negative.
            if (!_errorTime.HasValue)
                _errorTime = newTime;

            if (!_forceTimeout)
            {
                var timeDelta = newTime - _errorTime;
                if (!(timeDelta >= timeout))
                    return false;
            }

            _forceTimeout = false;
            // Restarting from newTime means the next true result needs another full timeout.
            // Example: timeout 5, buffer 2, reference 10: newTime 16 gives 6 < 7, so false;
            // newTime 17 gives true and moves the reference to 17.
            _errorTime = newTime;

            return true;
        }

        public void Reset()
        {
            TimeoutBehavior = _defaultBehavior;
            _addedTime = 0;
            _errorTime = null;
        }

        public void AddTimeoutBuffer(TimePassed addedTime)
        {
            _addedTime += addedTime;
        }
    }
}
