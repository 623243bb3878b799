/*
 * Saved timesheet definition that bundles the date range, column, timeline selection and rounding
 * view saves with a filter string, a display format flag and a name.
 */
using Oblatix.CyveTor.Shared.TimeSheet;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
	public class SourceTimeSheet
	{
		public SourceDateRangeViewSave DateRangeViewSave { get; set; }

		/// <summary>
		/// Uses the shared TotalType enum directly, not a source-side view save class like the
		/// other settings.
		/// </summary>
		public TotalType TotalByViewSave { get; set; }

		public SourceColumnsViewSave ColumnsViewSave { get; set; }

		public SourceTimelineSelectViewSave TimelineSelectViewSave { get; set; }

		public SourceRoundViewSave RoundViewSave { get; set; }

		public string Filter { get; set; }

		public bool UseTimeFormat { get; set; }

		public string Name { get; set; }

		public string NameTranslationKey { get; set; }
	}
}
