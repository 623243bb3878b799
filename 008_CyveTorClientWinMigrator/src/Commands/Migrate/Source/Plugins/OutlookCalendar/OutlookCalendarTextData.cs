/*
 * Outlook source settings: a list of OutlookCalendar entries plus UseCategories, whose null value
 * keeps "not set" apart from false.
 */
using System;
using System.Collections.Generic;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.OutlookCalendar
{
    [Serializable]
	public class OutlookCalendarTextData
	{
		public List<OutlookCalendar> OutlookCalendars { get; set; }
		public bool? UseCategories { get; set; }
	}
}
