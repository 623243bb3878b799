// Stand-in for the desktop UI shell's help pages (WPF client, not rebuilt).
namespace Oblatix.CyveTor.Plugins
{
	public enum WebTopics
	{
		HelpAddExchangeTimeline,
		HelpAddGoogleTimeline
	}
}
