using CyveTor.Storage;

namespace Shared.Storage.Reporting.Sql
{
	/// <summary>
	/// A stored report with its document id.
	/// </summary>
	public class SqlReport
	{
		public SqlReport(int reportId, bool markedForDeletion, Report report)
		{
			ReportId = reportId;
			MarkedForDeletion = markedForDeletion;
			Report = report;
		}

		public int ReportId { get; }
		public bool MarkedForDeletion { get; }
		public Report Report { get; }

		public static SqlReport CreateFromDto(ReportDto dto)
		{
			return new SqlReport(dto.ReportId, dto.MarkedForDeletion, new Report(dto.ReportName, dto.TimelineKey, dto.TimelinePublishKey, dto.SubscriptionKey,
				dto.SubscriptionPosition != null ? RandomSequence.Parse(dto.SubscriptionPosition) : null,
				dto.Timestamp != null ? RandomSequence.Parse(dto.Timestamp) : null, dto.UpdatedUtcTime));
		}
	}
}
