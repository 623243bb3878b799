/*
 * Saved timeline selection of a timesheet, with each selected timeline held as a string.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
	public class SourceTimelineSelectViewSave
	{
		public string[] SelectedTimelines { get; set; }
	}
}
