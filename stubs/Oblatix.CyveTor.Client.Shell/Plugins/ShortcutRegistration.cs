// Stand-in for the desktop UI shell's "add timeline" shortcut entry (WPF client, not rebuilt).
namespace Oblatix.CyveTor.Plugins
{
	public class ShortcutRegistration
	{
		public ShortcutRegistration(SourceType sourceType, WebTopics helpTopic, int sortOrder)
		{
			SourceType = sourceType;
			HelpTopic = helpTopic;
			SortOrder = sortOrder;
		}

		public SourceType SourceType { get; }

		public WebTopics HelpTopic { get; }

		public int SortOrder { get; }
	}
}
