/*
 * Serves activity queries for an Exchange calendar timeline. It casts the timeline to
 * ExchangeCalendarTimeline and turns the integer day bounds into dates. It then passes the stored
 * credentials, plus group, activity and decryption callbacks, to
 * ExchangeCalendarImporter.GetEvents.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using System.Collections.Generic;
	using Oblatix.CyveTor.Client.Plugins;
	using Oblatix.CyveTor.Common.Servers.Repositories;
	using Oblatix.CyveTor.Plugins;
	using Oblatix.CyveTor.Plugins.Activities;
	using Oblatix.CyveTor.Plugins.Groups;
	using Oblatix.CyveTor.Plugins.Timelines;
	using Oblatix.CyveTor.Shared.Activities.Helpers;

	public class ExchangeCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly IPasswordEncryptor _iPasswordEncryptor;

		public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, IPasswordEncryptor iPasswordEncryptor)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_iPasswordEncryptor = iPasswordEncryptor;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
		{
			var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
			// Enumerate is an iterator, so the Exchange request runs only when the caller starts
			// enumerating, and connection or credential errors surface there rather than at the
			// call. Decryption is keyed by the timeline's ExchangeCalendarId.
			foreach (var activity in ExchangeCalendarImporter.GetEvents(
				exchangeTimeline.Username,
				exchangeTimeline.EncryptedPassword,
				() => _timelineEntityFactory.Create<Group>(timeline),
				() => _timelineEntityFactory.Create<Activity>(timeline),
				DayStartShiftHelper.GetDate(startDate),
				DayStartShiftHelper.GetDate(endDate),
				(password) => _iPasswordEncryptor.Decrypt(password, exchangeTimeline.ExchangeCalendarId)))
			{
				yield return activity;
			}
		}
	}
}
