using System.Collections.Generic;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Activities.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        /// <summary>
        /// Iterated lazily; startDate and endDate are converted by DayStartShiftHelper.GetDate.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;
            foreach (var activity in _googleCalendarImporter.GetEvents(
                timeline.Key,
                () => _timelineEntityFactory.Create<Group>(timeline),
                () => _timelineEntityFactory.Create<Activity>(timeline),
                googleCalendarTimeline.CalendarsToShow,
                DayStartShiftHelper.GetDate(startDate),
                DayStartShiftHelper.GetDate(endDate)))
            {
                yield return activity;
            }
        }
    }
}
