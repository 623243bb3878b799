// Stand-in for the desktop UI shell's source type registry (WPF client, not rebuilt).
using System;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Client.Views.DayView;

namespace Oblatix.CyveTor.Plugins
{
	public interface ISourceTypeRegistry
	{
		void RegisterSourceType(SourceType sourceType);

		void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader);

		void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher);

		void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> createViewModel);

		void RegisterTimelineEditorWizardModelFactory(string sourceTypeName, Func<object> createViewModel);

		void RegisterTimelineShortcutItem(string sourceTypeName, ShortcutRegistration shortcut, Func<string> getMenuName);
	}
}
