/*
 * Turns the calendar groups GoogleCalendarService returns for a timeline key, range and calendar
 * ids into a flat activity array. Each group yields one createGroup object, and each kept event
 * yields one createActivity object linked to that group through GroupKeys, with times cut to whole
 * days inside the range.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Common;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService)
        {
            _googleCalendarService = googleCalendarService;
        }

        /// <summary>
        /// createGroup runs once per calendar, even for a calendar with no kept events, and ToArray
        /// runs the whole query at once.
        /// </summary>
        public Oblatix.CyveTor.Plugins.Activities.Activity[] GetEvents(string timelineKey,
            Func<Oblatix.CyveTor.Plugins.Groups.Group> createGroup,
            Func<Oblatix.CyveTor.Plugins.Activities.Activity> createActivity,
            string[] calendarIds, DateTime from, DateTime to)
        {
            return (from calendarGroup in _googleCalendarService.GetCalendarEvents(timelineKey, @from, to, calendarIds)
                    let @group = createGroup()
                        .With(x => x.DisplayName = calendarGroup.Title)
                        .With(x => x.DisplayKey = x.DisplayName)
                        .With(x => x.Color = calendarGroup.Color)
                        .With(x => x.Key = calendarGroup.Id)
                    from calendarEntry in calendarGroup.CalendarEvents.Where(c => c.IsAllDay
                        ? c.StartTime.Date <= @from.Date && c.EndTime.Date >= to.Date
                        : true)
                    let activity = createActivity()
                    select activity.With(x => x.Key = calendarEntry.Id)
                        .With(x =>
                            x.Text =
                                calendarEntry.Summary +
                                (string.IsNullOrEmpty(calendarEntry.Location)
                                     ? ""
                                     : " (" + calendarEntry.Location + ")"))
                        .With(x => x.GroupKeys.Add(@group))
                        .With(x => x.Description = calendarEntry.Description)
                        .With(x => x.StartTime = calendarEntry.IsAllDay
                                                   ? @from.Date
                                                   : (calendarEntry.StartTime.Date < @from.Date
                                                          ? @from.Date
                                                          : calendarEntry.StartTime.Date))
                        .With(x => x.EndTime = calendarEntry.IsAllDay
                                                   ? to.Date
                                                   : (calendarEntry.EndTime.Date > to.Date
                                                          ? to.Date
                                                          : calendarEntry.EndTime.Date))
                        .With(x =>
                        {
                            // Kept all-day events become activities not flagged as all-day,
                            // spanning from.Date to to.Date.
                            if (calendarEntry.IsAllDay)
                                x.IsAllDay = false;
                        })).ToArray();
        }

    }
}
