/*
 * Defines a settable activity record for reports and a wrapper that pairs one with a timeline
 * publish key string.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportActivityWithTimelinePublishKey
    {
        public string TimelinePublishKey { get; set; }
        public ActivityReportActivity ActivityReportActivity { get; set; }
    }

    public class ActivityReportActivity
    {
	    public int ActivityId { get; set; }
	    public string Name { get; set; }
	    public int? GroupId { get; set; }
	    public int? CommonGroupId { get; set; }
	    public int? GroupListId { get; set; }
	    public int? CommonGroupListId { get; set; }
	    /// <summary>
	    /// Nullable ids and flags can be left unset. StartTime and EndTime are non-nullable and
	    /// default to DateTimeOffset.MinValue when not assigned.
	    /// </summary>
	    public bool? IsActive { get; set; }
	    public bool? IsBillable { get; set; }
	    public System.DateTimeOffset StartTime { get; set; }
	    public System.DateTimeOffset EndTime { get; set; }
	    public string Notes { get; set; }
	    public int? RelatedActivityId { get; set; }
        public string SourceId { get; set; }
        public CyveTor.Storage.RandomSequence CurrentChangeId { get; set; }
		/// <summary>
		/// ExpandoObject whose members are added at runtime rather than declared on this class.
		/// </summary>
		public System.Dynamic.ExpandoObject Other { get; set; }
	
    }
}
