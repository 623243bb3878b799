// Stand-in for Google.Apis.Calendar.v3 (Google Calendar API client, not served): the event data types.
using System.Collections.Generic;

namespace Google.Apis.Calendar.v3.Data
{
	public class Event
	{
		public string Id { get; set; }

		public string Summary { get; set; }

		public string Description { get; set; }

		public string Location { get; set; }

		public EventDateTime Start { get; set; }

		public EventDateTime End { get; set; }
	}

	public class EventDateTime
	{
		/// <summary>
		/// Set for timed events.
		/// </summary>
		public System.DateTime? DateTime { get; set; }

		/// <summary>
		/// Set for all-day events, as "yyyy-mm-dd".
		/// </summary>
		public string Date { get; set; }
	}

	public class Events
	{
		public IList<Event> Items { get; set; }
	}

	public class CalendarListEntry
	{
		public string Id { get; set; }

		public string Summary { get; set; }

		/// <summary>
		/// "#rrggbb".
		/// </summary>
		public string BackgroundColor { get; set; }
	}
}
