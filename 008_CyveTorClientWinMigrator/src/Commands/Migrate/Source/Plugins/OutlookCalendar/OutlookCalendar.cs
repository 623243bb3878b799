/*
 * One Outlook calendar entry with a name, an integer color and a calendar id, used as a list
 * element of OutlookCalendarTextData.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.OutlookCalendar
{
	[System.Serializable()]
	public class OutlookCalendar
	{		
		public string Name { get; set; }
		public int Color { get; set; }
		public string OutlookCalendarId { get; set; }
	}
}
