using System;
using CyveTor.Storage;

namespace Shared.Storage.Reporting
{
	/// <summary>
	/// One report of one timeline: how far the timeline's changes are applied (subscription
	/// position) and the report's own timestamp for optimistic concurrency.
	/// </summary>
	public class Report
	{
		public Report(string reportName, string timelineKey, string timelinePublishKey, string subscriptionKey, RandomSequence subscriptionPosition, RandomSequence timestamp, DateTime updatedUtcTime)
		{
			ReportName = reportName;
			TimelineKey = timelineKey;
			TimelinePublishKey = timelinePublishKey;
			SubscriptionKey = subscriptionKey;
			SubscriptionPosition = subscriptionPosition;
			Timestamp = timestamp;
			UpdatedUtcTime = updatedUtcTime;
		}

		public string ReportName { get; }
		public string TimelineKey { get; }
		public string TimelinePublishKey { get; }
		public string SubscriptionKey { get; }
		public RandomSequence SubscriptionPosition { get; }
		public RandomSequence Timestamp { get; }
		public DateTime UpdatedUtcTime { get; }
	}
}
