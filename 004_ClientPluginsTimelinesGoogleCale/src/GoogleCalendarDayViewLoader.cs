using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Client.Views.DayView;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        /// <summary>
        /// Runs on a pool thread and calls onLoadComplete once per timeline; a failure gives that
        /// timeline a null result and the exception.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;
                        var activities = _googleCalendarImporter.GetEvents(
                            timeline.Key,
                            () => _timelineEntityFactory.Create<Group>(timeline),
                            () => _timelineEntityFactory.Create<Activity>(timeline),
                            googleCalendarTimeline.CalendarsToShow,
                            fromLocalTime,
                            toLocalTime);

                        onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => new DayViewLoadResult(activities, DayViewLoadResult.DataTimestampUnknown)), null);
                    }
                    catch (Exception exception)
                    {
                        ApplicationLog.WriteError(exception);
                        onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), exception);
                    }
                }
            });
        }
    }
}
