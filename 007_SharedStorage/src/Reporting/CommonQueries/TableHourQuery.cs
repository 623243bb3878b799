/*
 * Describes a query over an hour range, tagged by a key made of a time grouping and an hour sign.
 * The two convenience constructors build the key and forward to the key-based one. The key
 * compares and hashes by value, so equal groupings and signs give equal keys in dictionaries and
 * sets.
 */
using System;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Reporting.CommonQueries
{
	public class TableHourQuery
	{
		public TableHourQuery(ActivityReportTimeGrouping timeGrouping, string hourSign, Hour from, Hour to)
            : this(new TableHourQueryKey(timeGrouping, hourSign), from, to)
		{			
		}

        /// <summary>
        /// A null tuple throws NullReferenceException while the arguments for the key-based
        /// constructor are being read.
        /// </summary>
        public TableHourQuery(
            ActivityReportTimeGrouping timeGrouping, 
            string hourSign,
            Tuple<Hour, Hour> range)
            : this(new TableHourQueryKey(timeGrouping, hourSign), range.Item1, range.Item2)
        {
        }

        public TableHourQuery(TableHourQueryKey key, Hour from, Hour to)
		{
            Key = key;
			From = from;
			To = to;
		}

        public TableHourQueryKey Key { get; private set; }

        public Hour From { get; private set; }

		public Hour To { get; private set; }
	}

    public class TableHourQueryKey
    {
        public const string NoSign = "";
        public const string MinusSign = "-";

        public TableHourQueryKey(ActivityReportTimeGrouping timeGrouping, string hourSign)
        {
            TimeGrouping = timeGrouping;
            HourSign = hourSign;
        }

        public ActivityReportTimeGrouping TimeGrouping { get; }

        public string HourSign { get; }

        /// <summary>
        /// The static string.Equals compares ordinally and treats two null signs as equal.
        /// </summary>
        protected bool Equals(TableHourQueryKey other)
        {
            return other != null && TimeGrouping == other.TimeGrouping && string.Equals(HourSign, other.HourSign);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplies the grouping's integer value by 397 and XORs in the sign's hash, a
                // null sign adding 0; for example, grouping value 2 with a null sign gives 794.
                // Unchecked lets large products wrap instead of throwing.
                return ((int)TimeGrouping * 397) ^ (HourSign != null ? HourSign.GetHashCode() : 0);
            }
        }

        public override bool Equals(object obj)
        {
            // An object that is not a TableHourQueryKey becomes null through the as cast and so
            // compares unequal.
            return Equals(obj as TableHourQueryKey);
        }
    }
}
