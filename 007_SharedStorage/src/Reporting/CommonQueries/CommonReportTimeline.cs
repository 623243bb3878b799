/*
 * Plain data holder for one timeline in a report, with its two keys, device, schema, owner and
 * environment id.
 */
namespace Shared.Storage.Reporting.CommonQueries
{
	public class CommonReportTimeline
	{
		public string TimelineKey { get; set; }

		public string TimelinePublishKey { get; set; }

		public string DeviceName { get; set; }

		public string SchemaName { get; set; }

		public CommonReportUser Owner { get; set; }

        public string EnvironmentId { get; set; }
	}
}
