// Stand-in for the desktop UI shell's group model (WPF client, not rebuilt).
namespace Oblatix.CyveTor.Plugins.Groups
{
	public class Group
	{
		public string Key { get; set; }

		public string SourceId { get; set; }

		public string DisplayName { get; set; }

		public string DisplayKey { get; set; }

		public GroupColor Color { get; set; }
	}
}
