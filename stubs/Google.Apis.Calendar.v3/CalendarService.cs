// Stand-in for Google.Apis.Calendar.v3 (Google Calendar API client, not served): answers from the
// calendars and events handed to GoogleCalendars, the signed-in user's account; sign-in is not
// rebuilt.
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
	public class CalendarService
	{
		public CalendarService(BaseClientService.Initializer initializer)
		{
			ApplicationName = initializer.ApplicationName;
			CalendarList = new CalendarListResource();
			Events = new EventsResource();
		}

		public string ApplicationName { get; }

		public CalendarListResource CalendarList { get; }

		public EventsResource Events { get; }
	}

	public class CalendarListResource
	{
		public GetRequest Get(string calendarId)
		{
			return new GetRequest(calendarId);
		}

		public class GetRequest
		{
			private readonly string _calendarId;

			public GetRequest(string calendarId)
			{
				_calendarId = calendarId;
			}

			public CalendarListEntry Execute()
			{
				return GoogleCalendars.Get(_calendarId).Item1;
			}
		}
	}

	public class EventsResource
	{
		public ListRequest List(string calendarId)
		{
			return new ListRequest(calendarId);
		}

		public class ListRequest
		{
			private readonly string _calendarId;

			public ListRequest(string calendarId)
			{
				_calendarId = calendarId;
			}

			public System.DateTime? TimeMin { get; set; }

			public System.DateTime? TimeMax { get; set; }

			public bool? SingleEvents { get; set; }

			/// <summary>
			/// Events that overlap [TimeMin, TimeMax); all-day events run from their start date to
			/// their (exclusive) end date.
			/// </summary>
			public Events Execute()
			{
				var events = GoogleCalendars.Get(_calendarId).Item2
					.Where(e => TimeMax == null || Start(e) < TimeMax.Value.ToUniversalTime())
					.Where(e => TimeMin == null || End(e) > TimeMin.Value.ToUniversalTime());
				return new Events { Items = events.ToList() };
			}

			private static System.DateTime Start(Event e)
			{
				return (e.Start.DateTime ?? System.DateTime.Parse(e.Start.Date)).ToUniversalTime();
			}

			private static System.DateTime End(Event e)
			{
				return (e.End.DateTime ?? System.DateTime.Parse(e.End.Date)).ToUniversalTime();
			}
		}
	}

	public static class GoogleCalendars
	{
		private static readonly Dictionary<string, System.Tuple<CalendarListEntry, Event[]>> Calendars = new Dictionary<string, System.Tuple<CalendarListEntry, Event[]>>();

		public static void Add(CalendarListEntry calendar, params Event[] events)
		{
			lock (Calendars)
				Calendars[calendar.Id] = System.Tuple.Create(calendar, events);
		}

		/// <summary>
		/// Throws for a calendar the account does not have, as the service answers 404.
		/// </summary>
		internal static System.Tuple<CalendarListEntry, Event[]> Get(string calendarId)
		{
			lock (Calendars)
			{
				System.Tuple<CalendarListEntry, Event[]> calendar;
				if (!Calendars.TryGetValue(calendarId, out calendar))
					throw new GoogleApiException("calendar", "Not Found");
				return calendar;
			}
		}
	}
}
