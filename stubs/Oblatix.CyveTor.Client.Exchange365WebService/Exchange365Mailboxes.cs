// Stand-in for Exchange Online's mailboxes: the calendar items that the stand-in client answers
// from, per user and password.
using System;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Client.Exchange365WebService
{
	public static class Exchange365Mailboxes
	{
		private static readonly Dictionary<string, Tuple<string, CalendarItemType[]>> Mailboxes = new Dictionary<string, Tuple<string, CalendarItemType[]>>(StringComparer.OrdinalIgnoreCase);

		public static void Add(string username, string password, params CalendarItemType[] calendarItems)
		{
			lock (Mailboxes)
				Mailboxes[username] = Tuple.Create(password, calendarItems);
		}

		/// <summary>
		/// Null when the user is unknown or the password is wrong.
		/// </summary>
		public static CalendarItemType[] Find(string username, string password)
		{
			Tuple<string, CalendarItemType[]> mailbox;
			lock (Mailboxes)
				if (username == null || !Mailboxes.TryGetValue(username, out mailbox) || mailbox.Item1 != password)
					return null;
			return mailbox.Item2;
		}
	}
}
