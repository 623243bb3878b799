// Stand-in for the desktop UI shell's activity that belongs to one group (WPF client, not rebuilt).
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;

namespace Oblatix.CyveTor.Client.ActivityTimelines
{
	public class SingleGroupActivity : Activity
	{
		public SingleGroupActivity()
		{
		}

		public SingleGroupActivity(Group group)
		{
			Group = group;
		}
	}
}
