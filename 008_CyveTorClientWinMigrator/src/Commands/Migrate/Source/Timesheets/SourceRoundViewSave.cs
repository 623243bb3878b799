/*
 * Saved rounding settings for a timesheet, combining the shared RoundingOption enum with an
 * integer precision and on/off flags.
 */
using Oblatix.CyveTor.Shared.TimeSheet;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
	public class SourceRoundViewSave
	{
		public bool EnableRounding { get; set; }

		public int RoundingPrecision { get; set; }

		public RoundingOption RoundingOption { get; set; }

		public bool NeverRoundToZero { get; set; }
	}
}
