using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Reads calendars and their events from Google Calendar, one API client per timeline.
    /// </summary>
    public class GoogleCalendarService
    {
        private readonly PluginContext _pluginContext;
        private readonly Dictionary<string, CalendarService> _services = new Dictionary<string, CalendarService>();

        public GoogleCalendarService(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        /// <summary>
        /// One group per calendar id, in the given order, with the events that overlap [from, to).
        /// </summary>
        public IEnumerable<CalendarGroup> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            var service = GetService(timelineKey);
            foreach (var calendarId in calendarIds ?? new string[0])
            {
                var calendar = service.CalendarList.Get(calendarId).Execute();

                var request = service.Events.List(calendarId);
                request.TimeMin = from;
                request.TimeMax = to;
                request.SingleEvents = true;

                yield return new CalendarGroup
                {
                    Id = calendar.Id,
                    Title = calendar.Summary,
                    Color = ToColor(calendar.BackgroundColor),
                    CalendarEvents = (request.Execute().Items ?? new Google.Apis.Calendar.v3.Data.Event[0]).Select(CalendarEvent.FromGoogleEvent).ToArray()
                };
            }
        }

        private CalendarService GetService(string timelineKey)
        {
            lock (_services)
            {
                CalendarService service;
                if (!_services.TryGetValue(timelineKey, out service))
                {
                    service = new CalendarService(new BaseClientService.Initializer { ApplicationName = _pluginContext.Descriptor.Name });
                    _services.Add(timelineKey, service);
                }
                return service;
            }
        }

        private static int ToColor(string rgb)
        {
            if (string.IsNullOrEmpty(rgb))
                return 0;
            var value = int.Parse(rgb.TrimStart('#'), NumberStyles.HexNumber);
            return ColorHelper.RgbValuesToColor((value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF).ToArgb();
        }
    }
}
