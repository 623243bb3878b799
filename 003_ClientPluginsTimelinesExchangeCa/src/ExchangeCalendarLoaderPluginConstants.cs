/*
 * Holds the source and timeline type names, which share one string value.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarLoaderPluginConstants
	{
		public const string SourceTypeName = "CyveTor/ExchangeCalendar";

		public const string TimelineTypeName = "CyveTor/ExchangeCalendar";
	}
}
