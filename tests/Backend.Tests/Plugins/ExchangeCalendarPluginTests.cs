using System;
using System.Linq;
using System.ServiceModel.Security;
using ClientPlugins.Timelines.ExchangeCalendar;
using Oblatix.CyveTor.Client.Exchange365WebService;
using Oblatix.CyveTor.Common.Servers.Repositories;
using Autofac;
using Xunit;

namespace Backend.Tests.Plugins
{
    public class ExchangeCalendarPluginTests
    {
        private static readonly DateTime Day = new DateTime(2026, 3, 10);

        static ExchangeCalendarPluginTests()
        {
            Exchange365Mailboxes.Add("ann@example.com", "s3cret",
                Item("1", "Standup", "Room 1", new[] { "Work", "Daily" }, Day.AddHours(-1), Day.AddHours(1)),
                Item("2", "Review", null, null, Day.AddHours(14), Day.AddHours(15)),
                Item("3", "Holiday", null, null, Day, Day.AddDays(1), true),
                Item("4", "Tomorrow", null, null, Day.AddDays(1).AddHours(9), Day.AddDays(1).AddHours(10)));
        }

        private static CalendarItemType Item(string id, string subject, string location, string[] categories, DateTime start, DateTime end, bool allDay = false)
        {
            return new CalendarItemType { ItemId = new ItemIdType { Id = id }, Subject = subject, Location = location, Categories = categories, Start = start.ToUniversalTime(), End = end.ToUniversalTime(), IsAllDayEvent = allDay };
        }

        private static ExchangeCalendarTimeline CreateTimeline(CalendarPluginsHost host, string password)
        {
            var timeline = (ExchangeCalendarTimeline)host.Registry.CreateTimeline(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "exchange-1");
            timeline.Username = "ann@example.com";
            timeline.ExchangeCalendarId = "cal-7";
            timeline.EncryptedPassword = host.Container.Resolve<IPasswordEncryptor>().Encrypt(password, "cal-7");
            return timeline;
        }

        [Fact]
        public void DayViewShowsTheDaysEventsInOneExchangeGroup()
        {
            var host = new CalendarPluginsHost();
            var timeline = CreateTimeline(host, "s3cret");

            var loaded = CalendarPluginsHost.LoadDay(host.Registry.DayViewLoaders[ExchangeCalendarLoaderPluginConstants.SourceTypeName], timeline, Day);

            Assert.Null(loaded.Value);
            var activities = loaded.Key.Activities.ToArray();
            Assert.Equal(new[] { "Standup (Room 1) [Work, Daily]", "Holiday", "Review" }, activities.Select(a => a.DisplayName));
            Assert.Single(activities.Select(a => a.Group).Distinct());
            Assert.Equal("Exchange", activities[0].Group.DisplayName);
            Assert.Equal(Day, activities[0].StartTime);
            Assert.Equal(Day.AddHours(1), activities[0].EndTime);
            Assert.False(activities[1].IsActive);
        }

        [Fact]
        public void WrongPasswordGivesTheErrorInTheLoadResult()
        {
            var host = new CalendarPluginsHost();
            var timeline = CreateTimeline(host, "wrong");

            var loaded = CalendarPluginsHost.LoadDay(host.Registry.DayViewLoaders[ExchangeCalendarLoaderPluginConstants.SourceTypeName], timeline, Day);

            Assert.Null(loaded.Key);
            Assert.IsType<MessageSecurityException>(loaded.Value);
        }

        [Fact]
        public void AllDayEventOfAnotherDayInTheRangeIsLeftOut()
        {
            var host = new CalendarPluginsHost();
            var timeline = CreateTimeline(host, "s3cret");

            var activities = host.Registry.ActivityFetchers[ExchangeCalendarLoaderPluginConstants.SourceTypeName]
                .Enumerate(timeline, 20260309, 20260311, null, false).ToArray();

            Assert.Equal(new[] { "Standup", "Review" }, activities.Select(a => a.AdditionalData));
        }
    }
}
