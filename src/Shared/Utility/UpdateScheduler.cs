/*
 * Raises Triggered once after a fixed interval using a one-shot System.Timers.Timer. With
 * AutoSchedule the handler arms a new timer after each firing, which gives a repeating schedule.
 * ScheduleNewUpdate replaces any pending timer and Reset cancels it, both under one lock.
 */
using System.Timers;

namespace Shared.Utility
{
    public class UpdateScheduler
    {
        public delegate void ScheduleTriggered();

        /// <summary>
        /// Milliseconds, assigned to Timer.Interval.
        /// </summary>
        private readonly int _interval;
        private readonly object _scheduleLock = new object();
        private Timer _timer;

        public UpdateScheduler(int interval, bool autoSchedule = true)
        {
            _interval = interval;
            AutoSchedule = autoSchedule;
        }

        public bool AutoSchedule { get; }

        public event ScheduleTriggered Triggered;

        public void Reset()
        {
            StopScheduledUpdate();
        }

        private void StopScheduledUpdate()
        {
            // Monitor locks are re-entrant, so ScheduleNewUpdate can call this while already
            // holding the same lock.
            lock (_scheduleLock)
            {
                if (_timer is null) return;
                _timer.Elapsed -= NotifyTriggered;
                _timer.Stop();
                _timer = null;
            }
        }

        public void ScheduleNewUpdate()
        {
            lock (_scheduleLock)
            {
                StopScheduledUpdate();
                _timer = new Timer();
                _timer.Elapsed += NotifyTriggered;
                // One-shot: the timer fires a single time, and repetition depends only on
                // AutoSchedule.
                _timer.AutoReset = false;
                _timer.Interval = _interval;
                _timer.Enabled = true;
            }
        }

        private void NotifyTriggered(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Runs on a timer thread; the next timer is armed only after handlers return, so the
            // interval counts from the end of the previous firing.
            Triggered?.Invoke();
            if (AutoSchedule)
                ScheduleNewUpdate();
        }
    }
}
