using System;
using System.Collections.Generic;
using System.Globalization;

namespace Shared.Storage.Timelines.ChangeLogs
{
	/// <summary>
	/// Time of an activity, kept in the activity's "time" field as "start/end" in round-trip
	/// form, so the local offset survives.
	/// </summary>
	public class ActivityTimeInterval
	{
		public const string FieldName = "time";

		private ActivityTimeInterval(DateTimeOffset start, DateTimeOffset end)
		{
			Start = start;
			End = end;
		}

		public DateTimeOffset Start { get; }
		public DateTimeOffset End { get; }
		public DateTime StartLocal => Start.DateTime;
		public DateTime EndLocal => End.DateTime;
		public DateTime StartUtc => Start.UtcDateTime;
		public DateTime EndUtc => End.UtcDateTime;

		/// <summary>
		/// Null when the end is not after the start.
		/// </summary>
		public static ActivityTimeInterval CreateValidOrNull(DateTimeOffset start, DateTimeOffset end)
		{
			return end > start ? new ActivityTimeInterval(start, end) : null;
		}

		public static ActivityTimeInterval Get(EntityValues values)
		{
			return Parse(values.GetValueOrDefault<string>(FieldName, null));
		}

		public static ActivityTimeInterval Parse(string text)
		{
			if (text == null)
				return null;
			var parts = text.Split('/');
			return new ActivityTimeInterval(
				DateTimeOffset.Parse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
				DateTimeOffset.Parse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
		}

		public KeyValuePair<string, object> CreateFieldValue()
		{
			return new KeyValuePair<string, object>(FieldName, ToString());
		}

		public override string ToString()
		{
			return Start.ToString("o", CultureInfo.InvariantCulture) + "/" + End.ToString("o", CultureInfo.InvariantCulture);
		}
	}

	public static class ActivityTimeIntervalExtensions
	{
		public static ActivityTimeInterval GetActivityTimeInterval(this EntityValues values)
		{
			return ActivityTimeInterval.Get(values);
		}
	}
}
