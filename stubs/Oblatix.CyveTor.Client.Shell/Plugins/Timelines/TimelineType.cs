// Stand-in for the desktop UI shell's timeline type (WPF client, not rebuilt).
using System;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.CyveTor.Plugins.Timelines
{
	public class TimelineType
	{
		private readonly Func<string> _getDisplayName;

		public TimelineType(PluginDescriptor plugin, string name, Func<string> getDisplayName)
		{
			Plugin = plugin;
			Name = name;
			_getDisplayName = getDisplayName;
		}

		public PluginDescriptor Plugin { get; }

		public string Name { get; }

		public bool AllowMultipleInstances { get; private set; }

		public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
		{
			AllowMultipleInstances = allowMultipleInstances;
			return this;
		}

		public string GetDefaultDisplayName()
		{
			return _getDisplayName();
		}
	}
}
