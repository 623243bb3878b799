using System;
using System.Linq;
using ClientPlugins.Timelines.GoogleCalendar;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Xunit;

namespace Backend.Tests.Plugins
{
    public class GoogleCalendarPluginTests
    {
        private static readonly DateTime Day = new DateTime(2026, 4, 2);

        static GoogleCalendarPluginTests()
        {
            GoogleCalendars.Add(new CalendarListEntry { Id = "work@example.com", Summary = "Work", BackgroundColor = "#336699" },
                Event("w1", "Planning", "Room 2", Day.AddHours(9), Day.AddHours(10)),
                Event("w2", "Next week", null, Day.AddDays(7), Day.AddDays(7).AddHours(1)));
            GoogleCalendars.Add(new CalendarListEntry { Id = "home@example.com", Summary = "Home", BackgroundColor = "#ff0000" },
                Event("h1", "Dentist", null, Day.AddHours(17), Day.AddHours(18)));
        }

        private static Event Event(string id, string summary, string location, DateTime start, DateTime end)
        {
            return new Event { Id = id, Summary = summary, Location = location, Start = new EventDateTime { DateTime = start }, End = new EventDateTime { DateTime = end } };
        }

        private static GoogleCalendarTimeline CreateTimeline(CalendarPluginsHost host)
        {
            var timeline = (GoogleCalendarTimeline)host.Registry.CreateTimeline(GoogleCalendarLoaderPlugin.TimelineTypeName, "google-1");
            timeline.CalendarsToShow = new[] { "work@example.com", "home@example.com" };
            return timeline;
        }

        [Fact]
        public void DayViewShowsOneGroupPerCalendar()
        {
            var host = new CalendarPluginsHost();

            var loaded = CalendarPluginsHost.LoadDay(host.Registry.DayViewLoaders[GoogleCalendarLoaderPlugin.SourceTypeName], CreateTimeline(host), Day);

            Assert.Null(loaded.Value);
            var activities = loaded.Key.Activities.ToArray();
            Assert.Equal(new[] { "w1", "h1" }, activities.Select(a => a.Key));
            Assert.Equal("Planning (Room 2)", activities[0].Text);
            Assert.Equal(new[] { "Work", "Home" }, activities.Select(a => a.GroupKeys.Single().DisplayName));
            Assert.Equal(unchecked((int)0xFFFF0000), activities[1].GroupKeys.Single().Color.Argb);
            Assert.Equal(Day, activities[0].StartTime);
        }

        [Fact]
        public void ActivityFetcherReturnsTheEventsOfTheDateRange()
        {
            var host = new CalendarPluginsHost();

            var activities = host.Registry.ActivityFetchers[GoogleCalendarLoaderPlugin.SourceTypeName]
                .Enumerate(CreateTimeline(host), 20260402, 20260403, null, false).ToArray();

            Assert.Equal(new[] { "Planning (Room 2)", "Dentist" }, activities.Select(a => a.Text));
        }

        [Fact]
        public void CalendarTheAccountLacksGivesTheErrorInTheLoadResult()
        {
            var host = new CalendarPluginsHost();
            var timeline = CreateTimeline(host);
            timeline.CalendarsToShow = new[] { "gone@example.com" };

            var loaded = CalendarPluginsHost.LoadDay(host.Registry.DayViewLoaders[GoogleCalendarLoaderPlugin.SourceTypeName], timeline, Day);

            Assert.Null(loaded.Key);
            Assert.IsType<Google.GoogleApiException>(loaded.Value);
        }
    }
}
