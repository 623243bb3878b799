/*
 * Saved column view options for a timesheet, with column types held as integer codes.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
	public class SourceColumnsViewSave
	{
		public bool IncludeComments { get; set; }

		public bool HideZeroResultColumns { get; set; }

		public int[] ColumnTypes { get; set; }
	}
}
