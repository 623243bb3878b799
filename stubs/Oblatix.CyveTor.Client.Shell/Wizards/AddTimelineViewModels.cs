// Stand-in for the calendar plug-ins' add-timeline wizard view models, which live in their WPF
// views (not rebuilt): the shell asks for them only when the wizard opens.
namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	public class AddExchangeCalendarSourceTimelineViewModel
	{
	}
}

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public class AddGoogleCalendarTimelineViewModel
	{
	}
}
