/*
 * Turns Exchange calendar items in a time window into activities that share one new group.
 * Credentials are decrypted by the caller's callback, and groups and activities come from
 * caller-supplied factories.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Oblatix.CyveTor.Plugins.Activities;
	using Oblatix.CyveTor.Plugins.Groups;
	using Oblatix.CyveTor.Shared.Activities.Helpers;
	using Oblatix.CyveTor.Shared.Helpers;

	public static class ExchangeCalendarImporter
	{
		public static Activity[] GetEvents(
			string username,
			string encryptedPassword,
			Func<Group> getNewGroup, 
			Func<Activity> getNewActivity, 
			DateTime from, 
			DateTime to, 
			Func<string, string> decryptPassword)
		{
			var events = ExchangeCalendarService.GetCalendarItems(username, decryptPassword(encryptedPassword), from, to);

			var group = getNewGroup();
			group.DisplayName = "Exchange";
			group.DisplayKey = group.DisplayName;
			group.Color = ColorHelper.RgbValuesToColor(249, 186, 137);
			group.SourceId = "Exchange";

			var activities = new List<Activity>();
			foreach (var exchangeEvent in events)
			{
				if (exchangeEvent.IsAllDayEvent)
				{
					// An all-day item is kept only when its local start equals the shifted start
					// of the window's from time; other all-day items are skipped.
					if (DayStartShiftHelper.GetShiftedTime(from) != exchangeEvent.Start.ToLocalTime())
						continue;
				}

				var activity = getNewActivity();
				activity.SourceId = exchangeEvent.ItemId.Id;
				// Builds the subject, then " (Location)" when a location is set, then " [a, b]"
				// when categories exist, e.g. "Review (Room 2) [Work, Team]".
				activity.DisplayName = exchangeEvent.Subject + (!string.IsNullOrEmpty(exchangeEvent.Location) ? " (" + exchangeEvent.Location + ")" : "") + ((exchangeEvent.Categories != null && exchangeEvent.Categories.Length != 0) ? " [" + String.Join(", ", exchangeEvent.Categories) + "]" : "");
				activity.AdditionalData = exchangeEvent.Subject;
				activity.Group = group;
				if(exchangeEvent.IsAllDayEvent)
				{
					// All-day activities span the whole requested window and are marked inactive.
					activity.StartTime = from;
					activity.EndTime = to;
					activity.IsActive = false;
				}
				else
				{
					// Timed items are clipped to the window: with from at 09:00 and an item
					// running from 08:00 to 10:00 local time, the activity runs from 09:00 to
					// 10:00.
					activity.StartTime = from > exchangeEvent.Start.ToLocalTime() ? from : exchangeEvent.Start.ToLocalTime();
					activity.EndTime = to < exchangeEvent.End.ToLocalTime() ? to : exchangeEvent.End.ToLocalTime();
				}

				activities.Add(activity);
			}
			return activities.ToArray();
		}
	}
}
