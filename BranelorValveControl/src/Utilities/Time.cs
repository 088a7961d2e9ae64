/*
 * Pairs a microsecond count with its display text. Each constructor derives one from the other
 * through Branelor.Tools.Convert.Time, and the text never changes afterwards. Equality, hashing,
 * ordering and arithmetic use only Value, so two instances built from different strings with the
 * same count are equal. The formatting methods turn Value into 100-ns ticks and build mm:ss or
 * hh:mm:ss text with up to six fractional digits, trailing zeros dropped.
 */
using System;

namespace Branelor.ValveControl.Utilities
{
    /// <summary>
    /// Duration stored as a long in microseconds. The display string is fixed at construction.
    /// </summary>
    [Serializable]
    public class Time : IComparable<Time>
    {
        #region private fields

        private readonly string timeString;
        #endregion

        #region public properties

        public static Time Zero = new Time(0L);
        public long Value { get; }
        #endregion

        #region public constructors

        public Time(string timeString)
        {
            this.timeString = timeString;
            // The text is kept exactly as passed for ToString, while Value is parsed from it.
            Value = Branelor.Tools.Convert.Time(timeString);
        }

        public Time(long value)
        {
            Value = value;
            this.timeString = Branelor.Tools.Convert.Time(value);
        }
        #endregion

        #region public methods

        public override string ToString()
        {
            return this.timeString;
        }

        #region Equals

        public override bool Equals(object obj)
        {
            var time = obj as Time;
            // A null or non-Time argument gives false, and the display string is not compared.
            return time != null && Value == time.Value;
        }

        public override int GetHashCode()
        {
            return -1937169414 + Value.GetHashCode();
        }

        public static bool operator == (Time time1, Time time2)
        {
            // Two nulls are equal, and a null left side is unequal to any instance.
            if ((object)time1 == null)
                return (object)time2 == null;

            // With a null right side, comparing a long with a null long? gives false.
            return time1.Value == time2?.Value;
        }

        public static bool operator !=(Time time1, Time time2)
        {
            if ((object)time1 == null)
                return (object)time2 != null;

            // With a null right side, the lifted comparison gives true.
            return time1.Value != time2?.Value;
        }

        #endregion

        public long AsMilliseconds()
        {
            // Truncates toward zero: 1,999 µs gives 1 ms, and -1,500 µs gives -1 ms.
            return (long) (Value * 0.001);
        }

        #region comparison

        /// <summary>
        /// Both operands must be non-null, because the ordering and arithmetic operators
        /// dereference them directly.
        /// </summary>
        public static bool operator <(Time time1, Time time2)
        {
            return time1.Value < time2.Value;
        }

        public static bool operator <=(Time time1, Time time2)
        {
            // Combines < with the value-based ==, so equal counts give true.
            return (time1 < time2) || (time1 == time2);
        }

        public static bool operator >(Time time1, Time time2)
        {
            return time1.Value > time2.Value;
        }

        public static bool operator >=(Time time1, Time time2)
        {
            return (time1 > time2) || (time1 == time2);
        }

        public static Time operator +(Time time1, Time time2)
        {
            // Returns a new instance whose text is regenerated from the summed count.
            return new Time(time1.Value + time2.Value);
        }

        public static Time operator -(Time time1, Time time2)
        {
            return new Time(time1.Value - time2.Value);
        }

        #endregion

        #region IComparable implementation

        public int CompareTo(Time other)
        {
            if (ReferenceEquals(this, other))
                return 0;

            // A null other sorts before every instance, giving 1.
            if (ReferenceEquals(other, null))
                return 1;

            return Value.CompareTo(other.Value);
        }

        #endregion

        #region formatting

        public string ToMinuteSecondString(bool addUnit)
        {
            // One microsecond is ten ticks; for example, 1,500,000 µs becomes 15,000,000 ticks, or
            // 1.5 s.
            var timespan = TimeSpan.FromTicks(Value * 10L);

            string timeSpanString;

            // TotalMinutes is fractional, so any positive duration takes this branch. For example,
            // 5 s gives 0.083 minutes, minute text "00" and the result "00:05". Only zero or
            // negative values reach the later branches.
            if (timespan.TotalMinutes > 0)
            {
                // Minutes past an hour are not wrapped, so 90 minutes gives "90". Values below 10
                // get a leading zero.
                string minuteString = ((int)timespan.TotalMinutes) > 9 ? ((int)timespan.TotalMinutes).ToString() : "0" + ((int)timespan.TotalMinutes).ToString();

                // only secons and no subseconds
                if (timespan.Ticks % TimeSpan.TicksPerSecond == 0)
                    timeSpanString = minuteString + ":" + timespan.ToString(@"ss");
                else
                    timeSpanString = minuteString + ":" + timespan.ToString(@"ss\.FFFFFF");
            }
            else if ((timespan.Seconds >= 0) && (timespan.Ticks % TimeSpan.TicksPerSecond == 0))
            {
                // Zero gives "00:00".
                timeSpanString = "00:" + ((timespan.Seconds > 9) ? timespan.Seconds.ToString() : "0" + timespan.Seconds.ToString());
            }
            else if (timespan.Seconds > 0)
            {
                timeSpanString = "00:" + timespan.ToString(@"ss\.FFFFFF");
            }
            else
            {
                timeSpanString = "00:" + timespan.ToString(@"ss\.FFFFFF");
            }


            // Example: 1,500,000 µs with addUnit gives "00:01.5 [mm:ss]".
            return timeSpanString + (addUnit ? " [mm:ss]" : "");
        }

        public string ToHourMinuteSecondString(bool addUnit)
        {
            var timespan = TimeSpan.FromTicks(Value * 10L);

            string timeSpanString;

            // From 24 hours on, TotalHours replaces the hour component, which restarts at 0 each
            // day; 25.5 hours gives "25:30:00".
            if (timespan.TotalHours >= 24 )  // special case of more than 24 hours in a Duration
            {
                string hourString  = ((int)timespan.TotalHours)      > 9 ? ((int)timespan.TotalHours).ToString() :      "0" + ((int)timespan.TotalHours).ToString();

                // only secons and no subseconds
                if (timespan.Ticks % TimeSpan.TicksPerSecond == 0)
                    timeSpanString = hourString + ":" + timespan.ToString(@"mm\:ss");
                else
                    timeSpanString = hourString + ":" + timespan.ToString(@"mm\:ss\.FFFFFF");

            } else if (timespan.Hours > 0)
            {
                // only secons and no subseconds
                if (timespan.Ticks % TimeSpan.TicksPerSecond == 0)
                    timeSpanString = timespan.ToString(@"hh\:mm\:ss");
                else
                    timeSpanString = timespan.ToString(@"hh\:mm\:ss\.FFFFFF");

            }
            else if (timespan.Minutes > 0)
            {

                // only secons and no subseconds
                if (timespan.Ticks % TimeSpan.TicksPerSecond == 0)
                    timeSpanString = "00:" + timespan.ToString(@"mm\:ss");
                else
                    timeSpanString = "00:" + timespan.ToString(@"mm\:ss\.FFFFFF"); 
            }
            else if ( (timespan.Seconds >= 0) && (timespan.Ticks % TimeSpan.TicksPerSecond == 0) ) 
            {
                // Whole seconds under a minute: 5 s gives "00:00:05", and zero gives "00:00:00".
                timeSpanString = "00:00:" + ((timespan.Seconds > 9) ? timespan.Seconds.ToString() : "0" + timespan.Seconds.ToString()); 
            } else if (timespan.Seconds > 0)
            {
                timeSpanString = "00:00:" + timespan.ToString(@"ss\.FFFFFF");
            }
            else
            {
                timeSpanString = "00:00:" + timespan.ToString(@"ss\.FFFFFF");
            }


            // Example: 3,723,000,000 µs (1 h 2 min 3 s) takes the Hours branch and gives
            // "01:02:03".
            return timeSpanString + (addUnit ? " [hh:mm:ss]" : "");
        }
        #endregion
        #endregion
    }
}
