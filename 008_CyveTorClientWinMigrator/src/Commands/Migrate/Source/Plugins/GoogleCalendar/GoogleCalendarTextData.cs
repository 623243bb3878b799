/*
 * Google calendar source settings: an integer group color, a timeline key and an array of
 * calendars to show that is null when unset.
 */
using System;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.GoogleCalendar
{
	[Serializable()]
	public class GoogleCalendarTextData
	{
		public int GroupColor { get; set; }
		public string TimelineKey { get; set; }
		public string[] CalendarsToShow { get; set; }
	}
}
