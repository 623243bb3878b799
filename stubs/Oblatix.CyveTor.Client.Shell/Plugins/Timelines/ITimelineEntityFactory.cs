// Stand-in for the desktop UI shell's factory of a timeline's groups and activities (WPF client, not rebuilt).
namespace Oblatix.CyveTor.Plugins.Timelines
{
	public interface ITimelineEntityFactory
	{
		T Create<T>(Timeline timeline) where T : class;
	}
}
