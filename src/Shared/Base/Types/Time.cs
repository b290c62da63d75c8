/*
 * A point in time, held as seconds since StartTime. StartTime is read from DateTime.UtcNow once,
 * when the type's static fields are initialized. GetTimeInSecondsSinceStart returns the current
 * offset. Doubles convert implicitly, and adding or subtracting two Times yields a TimePassed.
 */
using System;

namespace Shared.Base.Types
{
    public struct Time
    {
        private static readonly DateTime StartTime = DateTime.UtcNow;

        internal readonly double SecondsSinceStart;
        
        /// <summary>
        /// The default of 1 applies only to calls that omit the argument; default(Time) still holds
        /// 0.
        /// </summary>
        private Time(double secondsSinceStart = 1)
        {
            SecondsSinceStart = secondsSinceStart;
        }

        public override string ToString()
        {
            return $"[time:{SecondsSinceStart}]";
        }

        public static Time GetTimeInSecondsSinceStart()
        {
            return new Time((DateTime.UtcNow - StartTime).TotalSeconds);
        }

        public static Time operator ++(Time currentTime)
        {
            return new Time(currentTime.SecondsSinceStart+1);
        }

        public static implicit operator Time(double seconds)
        {
            return new Time(seconds);
        }

        public static TimePassed operator +(Time lhs, Time rhs)
        {
            // Adds the raw offsets: Times of 3 and 4 give a TimePassed of 7.
            return (TimePassed) (lhs.SecondsSinceStart + rhs.SecondsSinceStart);
        }

        public static TimePassed operator -(Time lhs, Time rhs)
        {
            // Example: Time 12.5 minus Time 10 gives a TimePassed of 2.5.
            return (TimePassed)(lhs.SecondsSinceStart - rhs.SecondsSinceStart);
        }
        
        public static bool operator >=(Time lhs, Time rhs)
        {
            return lhs.SecondsSinceStart >= rhs.SecondsSinceStart;
        }

        public static bool operator <=(Time lhs, Time rhs)
        {
            return lhs.SecondsSinceStart <= rhs.SecondsSinceStart;
        }
    }
}
