/*
 * Holds one calendar's id, title, integer color and event array as plain get/set properties over
 * private fields, storing any value given, including null, without checks.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class CalendarGroup
	{
		public string Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public string Title
		{
			get { return _title; }
			set { _title = value; }
		}

		public int Color
		{
			get { return _color; }
			set { _color = value; }
		}

	    public CalendarEvent[] CalendarEvents
	    {
	        get { return _calendarEvents; }
            set { _calendarEvents = value; }
	    }
        
        private string _id;
        private string _title;
	    private int _color;
        private CalendarEvent[] _calendarEvents;
    }
}
