/*
 * Exchange calendar timeline whose properties each read and write the base Properties dictionary
 * under a fixed string key. The fetcher and loader read Username and EncryptedPassword, and pass
 * ExchangeCalendarId to password decryption.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using System;
	using Oblatix.CyveTor.Plugins.Timelines;

	public class ExchangeCalendarTimeline : Timeline
	{
		public int Color
		{
			get { return GetPropertyValueOrDefault<int>("color"); }
			set { Properties["color"] = value; }
		}

		public String Username
		{
			get { return GetPropertyValueOrDefault<String>("username"); }
			set { Properties["username"] = value; }
		}

		/// <summary>
		/// Held in encrypted form and decrypted only when a request is made, keyed by
		/// ExchangeCalendarId.
		/// </summary>
		public String EncryptedPassword
		{
			get { return GetPropertyValueOrDefault<String>("encryptedPassword"); }
			set { Properties["encryptedPassword"] = value; }
		}

		public string ExchangeCalendarId
		{
			get { return GetPropertyValueOrDefault<string>("exchangeCalendarId"); }
			set { Properties["exchangeCalendarId"] = value; }
		}

		public ExchangeCalendarTimeline(
			TimelineType timelineType,
			string typeName,
			string genericTypeName,
			Func<Timeline, string> getDefaultDisplayName)
			: base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
		}
	}
}
