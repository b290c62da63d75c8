/*
 * Records a UTC start time on construction and an end time on Stop, then reports the elapsed
 * seconds rounded to two decimals as a string.
 */
using System;
using Shared.Debug;

namespace Shared.Base.Types
{
    /// <summary>
    /// A helper class made to be added to logging
    /// </summary>
    public class Timing
    {
        private readonly DateTime _start;
        private DateTime _end;

        public Timing()
        {
            _start = DateTime.UtcNow;
        }

        public void Stop()
        {
            _end = DateTime.UtcNow;
        }

        /// <summary>
        /// Call Stop first: until then _end is still default(DateTime), and the difference comes
        /// out negative.
        /// </summary>
        public string DiffString()
        {
            return TimeDiffString(_start, _end);
        }

        private static double TimeDiff(DateTime start, DateTime now)
        {
            return Math.Round((now - start).TotalSeconds, 2);
        }

        private static string TimeDiffString(DateTime start, DateTime now)
        {
            // A gap of 1.234 seconds rounds to 1.23 and prints "1.23"; a gap of 2 seconds prints
            // "2.00".
            return $"{TimeDiff(start, now):0.00}";
        }
    }
}
