/*
 * Converts a Google Calendar API event into a plain event object with an id, text fields, start
 * and end times and an all-day flag. FromGoogleEvent copies the text fields as they are. For each
 * time it uses the event's timed value when one exists, and otherwise parses the date-only string
 * with a format read from PropertyKeys, using the invariant culture.
 */
using System.Globalization;
using App.Singletons;
using GoogleData = Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class CalendarEvent
    {
        private string _id;
        private System.DateTime _startTime;
        private System.DateTime _endTime;
        private string _summary;
        private string _description;
        private string _location;
        private bool _isAllDay;

        public CalendarEvent()
        {
        }

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public System.DateTime StartTime
        {
            get { return _startTime; }
            set { _startTime = value; }
        }

        public System.DateTime EndTime
        {
            get { return _endTime; }
            set { _endTime = value; }
        }

        public string Summary
        {
            get { return _summary; }
            set { _summary = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public string Location
        {
            get { return _location; }
            set { _location = value; }
        }

        public bool IsAllDay
        {
            get { return _isAllDay; }
            set { _isAllDay = value; }
        }

        /// <summary>
        /// Expects googleEvent, Start and End to be non-null. If a date string does not match the
        /// format, ParseExact throws FormatException.
        /// </summary>
        public static CalendarEvent FromGoogleEvent(GoogleData.Event googleEvent)
        {
            var evt = new CalendarEvent
            {
                Id = googleEvent.Id,
                Summary = googleEvent.Summary,
                Description = googleEvent.Description,
                Location = googleEvent.Location
            };

            System.DateTime? startDateTime = googleEvent.Start.DateTime;

            // Only the start decides the all-day flag. An event with no start DateTime counts as
            // all-day even if End carries one.
            evt.IsAllDay = !startDateTime.HasValue;
            // A date parsed by ParseExact without styles has DateTimeKind.Unspecified.
            evt.StartTime = startDateTime.HasValue
                ? startDateTime.Value
                : System.DateTime.ParseExact(googleEvent.Start.Date, PropertyKeys.GetString(242), CultureInfo.InvariantCulture);

            System.DateTime? endDateTime = googleEvent.End.DateTime;

            // The end falls back to its own date string and does not check IsAllDay.
            evt.EndTime = endDateTime.HasValue
                ? endDateTime.Value
                : System.DateTime.ParseExact(googleEvent.End.Date, PropertyKeys.GetString(242), CultureInfo.InvariantCulture);

            return evt;
        }
    }
}
