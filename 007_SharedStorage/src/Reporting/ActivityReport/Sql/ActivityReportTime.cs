/*
 * Defines the key for summed report time, which is a time part of an hour and an optional weekday
 * paired with a common id, plus a row holding total seconds under such a key. Both key classes
 * compare by value and hash the same fields they compare, so equal keys match in dictionaries and
 * grouping. Because * binds tighter than ^, each hash is (first field hash times 397) XOR the
 * second.
 */
using System;
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    internal class ActivityReportTime
    {
        public ActivityReportTime(ActivityReportTimeKey key, int totalSeconds)
        {
            Key = key;
            TotalSeconds = totalSeconds;
        }

        public ActivityReportTimeKey Key { get; }
        public int TotalSeconds { get; }
    }

    public class ActivityReportTimeKey
    {
        public ActivityReportTimeKey(ActivityReportTimePart timePart, int commonId)
        {
            TimePart = timePart;
            CommonId = commonId;
        }

        public ActivityReportTimePart TimePart { get; }
        public int CommonId { get; }

        public override bool Equals(object obj)
        {
            return Equals(obj as ActivityReportTimeKey);
        }

        protected bool Equals(ActivityReportTimeKey other)
        {
            // The static object.Equals treats two null time parts as equal and otherwise calls the
            // part's own Equals.
            return other != null && Equals(TimePart, other.TimePart) && CommonId == other.CommonId;
        }

        public override int GetHashCode()
        {
            return (TimePart?.GetHashCode() ?? 0) * 397 ^ CommonId;
        }
    }

    public class ActivityReportTimePart
    {
        public ActivityReportTimePart(DateTime hour, int? dayOfWeek)
        {
            Hour = hour;
            DayOfWeek = dayOfWeek;
        }

        public DateTime Hour { get; }
        /// <summary>
        /// A null DayOfWeek never equals a set one, so parts built by the Day rule never match
        /// those of the Year rule.
        /// </summary>
        public int? DayOfWeek { get; }

        public override bool Equals(object obj)
        {
            return Equals(obj as ActivityReportTimePart);
        }

        protected bool Equals(ActivityReportTimePart other)
        {
            return other != null
                   && Hour == other.Hour
                   && DayOfWeek == other.DayOfWeek;
        }

        public override int GetHashCode()
        {
            return Hour.GetHashCode() * 397 ^ (DayOfWeek?.GetHashCode() ?? 0);
        }
    }
}
