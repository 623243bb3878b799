/*
 * Loads day-view activities for Exchange calendar timelines on a worker thread. Each timeline is
 * fetched separately through ExchangeCalendarImporter.GetEvents. Its result goes to onLoadComplete
 * in a one-entry dictionary, so the callback can run once per timeline and always off the calling
 * thread.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Oblatix.CyveTor.Client.Plugins;
	using Oblatix.CyveTor.Client.Views.DayView;
	using Oblatix.CyveTor.Plugins;
	using Oblatix.CyveTor.Plugins.Activities;
	using Oblatix.CyveTor.Plugins.Groups;
	using Oblatix.CyveTor.Plugins.Timelines;
	using Oblatix.CyveTor.Shared.Helpers;
	using Oblatix.CyveTor.Shared.Logging;
	using Oblatix.CyveTor.Common.Servers.Repositories;

	public class ExchangeCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly IPasswordEncryptor _iPasswordEncryptor;

		public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, IPasswordEncryptor iPasswordEncryptor)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_iPasswordEncryptor = iPasswordEncryptor;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(() =>
			{
				try
				{
					foreach (var timeline in timelinesWithTimestamps.Keys)
					{
						var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
						// A failure on one timeline is logged and reported as a null result with
						// its exception, and the loop then moves on to the next timeline.
						try
						{
							var activities = ExchangeCalendarImporter.GetEvents(
								exchangeCalendarTimeline.Username,
								exchangeCalendarTimeline.EncryptedPassword,
								() => _timelineEntityFactory.Create<Group>(timeline),
								() => _timelineEntityFactory.Create<Activity>(timeline),
								fromLocalTime,
								toLocalTime,
								(password) => _iPasswordEncryptor.Decrypt(password, exchangeCalendarTimeline.ExchangeCalendarId));

							// GetEvents returns a filled array, so the activities are complete
							// before the callback sees them. Each result is tagged
							// DataTimestampUnknown rather than carrying a stored timestamp.
							onLoadComplete(
								new[] { exchangeCalendarTimeline }.ToDictionary(t => (Timeline)t, t => new DayViewLoadResult(activities, DayViewLoadResult.DataTimestampUnknown)), null);
						}
						catch (Exception exception)
						{
							ApplicationLog.WriteError(exception);
							onLoadComplete(new[] { timeline }.ToDictionary(t => (Timeline)t, t => (DayViewLoadResult)null), exception);
						}
					}
				}
				catch (Exception exception)
				{
					// Reached only by errors outside the per-timeline handler, such as a failed
					// cast to ExchangeCalendarTimeline, which sits before the inner try. Every key
					// is then reported with a null result and this exception, including timelines
					// already reported.
					ApplicationLog.WriteError(exception);
					onLoadComplete(
						timelinesWithTimestamps.Keys.ToDictionary(
							t => (Timeline)t, t => (DayViewLoadResult)null), exception);
				}
			});
		}
	}
}
