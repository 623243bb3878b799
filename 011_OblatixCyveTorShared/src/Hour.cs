using System;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// One clock hour of a day. Adding or subtracting whole hours moves across days.
    /// </summary>
    public partial struct Hour : IEquatable<Hour>, IComparable<Hour>
    {
        public Hour(Date date, int hourOfDay)
        {
            if (hourOfDay < 0 || hourOfDay > 23)
                throw new ArgumentOutOfRangeException(nameof(hourOfDay));
            Date = date;
            HourOfDay = hourOfDay;
        }

        /// <summary>
        /// The hour holding the given time.
        /// </summary>
        public Hour(DateTime time)
            : this(new Date(time), time.Hour)
        {
        }

        public Date Date { get; }
        public int HourOfDay { get; }

        public DateTime StartDateTime => Date.DateTime.AddHours(HourOfDay);
        public DateTime EndDateTime => StartDateTime.AddHours(1);

        /// <summary>
        /// This hour up to and including end; none when end comes before.
        /// </summary>
        public IEnumerable<Hour> Through(Hour end)
        {
            for (var hour = this; hour <= end; hour = hour + 1)
                yield return hour;
        }

        public bool Equals(Hour other)
        {
            return Date == other.Date && HourOfDay == other.HourOfDay;
        }

        public override bool Equals(object obj)
        {
            return obj is Hour other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Date.GetHashCode() * 31 + HourOfDay;
        }

        public int CompareTo(Hour other)
        {
            return StartDateTime.CompareTo(other.StartDateTime);
        }

        public override string ToString()
        {
            return $"{Date} {HourOfDay:00}:00";
        }

        public static Hour operator +(Hour hour, int hours) => new Hour(hour.StartDateTime.AddHours(hours));
        public static Hour operator -(Hour hour, int hours) => new Hour(hour.StartDateTime.AddHours(-hours));
        public static bool operator ==(Hour left, Hour right) => left.Equals(right);
        public static bool operator !=(Hour left, Hour right) => !left.Equals(right);
        public static bool operator <(Hour left, Hour right) => left.CompareTo(right) < 0;
        public static bool operator >(Hour left, Hour right) => left.CompareTo(right) > 0;
        public static bool operator <=(Hour left, Hour right) => left.CompareTo(right) <= 0;
        public static bool operator >=(Hour left, Hour right) => left.CompareTo(right) >= 0;
    }
}
