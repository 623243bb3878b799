// Stand-in for the desktop UI shell's source type (WPF client, not rebuilt).
using System;

namespace Oblatix.CyveTor.Plugins
{
	public class SourceType
	{
		private readonly Func<string> _getDisplayName;
		private Func<string> _getDescription;

		public SourceType(string name, Func<string> getDisplayName, int sortOrder)
		{
			Name = name;
			_getDisplayName = getDisplayName;
			SortOrder = sortOrder;
		}

		public string Name { get; }

		public string DisplayName => _getDisplayName();

		public string Description => _getDescription?.Invoke();

		public int SortOrder { get; }

		public WebTopics? HelpTopic { get; private set; }

		public string Icon32Path { get; private set; }

		public SourceType WithHelpTopic(WebTopics helpTopic)
		{
			HelpTopic = helpTopic;
			return this;
		}

		public SourceType WithIcon32Path(string icon32Path)
		{
			Icon32Path = icon32Path;
			return this;
		}

		public SourceType WithGetDescription(Func<string> getDescription)
		{
			_getDescription = getDescription;
			return this;
		}
	}
}
