using System;
using System.Globalization;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// A calendar day without a time of day.
    /// </summary>
    public partial struct Date : IEquatable<Date>, IComparable<Date>
    {
        private readonly DateTime _date;

        public Date(DateTime dateTime)
        {
            _date = DateTime.SpecifyKind(dateTime.Date, DateTimeKind.Unspecified);
        }

        public Date(int year, int month, int day)
            : this(new DateTime(year, month, day))
        {
        }

        public int Year => _date.Year;
        public int Month => _date.Month;
        public int Day => _date.Day;
        public DayOfWeek DayOfWeek => _date.DayOfWeek;

        /// <summary>
        /// Midnight at the start of the day.
        /// </summary>
        public DateTime DateTime => _date;

        public Date AddDays(int days)
        {
            return new Date(_date.AddDays(days));
        }

        public Date AddYears(int years)
        {
            return new Date(_date.AddYears(years));
        }

        public Date YearStartDate()
        {
            return new Date(_date.Year, 1, 1);
        }

        public Hour StartHour()
        {
            return new Hour(this, 0);
        }

        public bool Equals(Date other)
        {
            return _date == other._date;
        }

        public override bool Equals(object obj)
        {
            return obj is Date other && Equals(other);
        }

        public override int GetHashCode()
        {
            return _date.GetHashCode();
        }

        public int CompareTo(Date other)
        {
            return _date.CompareTo(other._date);
        }

        public override string ToString()
        {
            return _date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static bool operator ==(Date left, Date right) => left.Equals(right);
        public static bool operator !=(Date left, Date right) => !left.Equals(right);
        public static bool operator <(Date left, Date right) => left._date < right._date;
        public static bool operator >(Date left, Date right) => left._date > right._date;
        public static bool operator <=(Date left, Date right) => left._date <= right._date;
        public static bool operator >=(Date left, Date right) => left._date >= right._date;
    }
}
