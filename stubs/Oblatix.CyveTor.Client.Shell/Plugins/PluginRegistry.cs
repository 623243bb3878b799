// Stand-in for the desktop UI shell's registries (WPF client, not rebuilt): keeps what plug-ins
// register so that the shell's views (here: their callers) can reach it by source type name.
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Client.Views.DayView;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;

namespace Oblatix.CyveTor.Plugins
{
	public class PluginRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineEntityFactory
	{
		public Dictionary<string, TimelineType> TimelineTypes { get; } = new Dictionary<string, TimelineType>();
		public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new Dictionary<string, Func<Timeline>>();
		public Dictionary<string, Func<Activity>> ActivityFactories { get; } = new Dictionary<string, Func<Activity>>();
		public Dictionary<string, SourceType> SourceTypes { get; } = new Dictionary<string, SourceType>();
		public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new Dictionary<string, IDayViewLoader>();
		public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new Dictionary<string, IActivityFetcher>();
		public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new Dictionary<string, Func<object>>();
		public Dictionary<string, ShortcutRegistration> Shortcuts { get; } = new Dictionary<string, ShortcutRegistration>();

		public void RegisterTimelineType(TimelineType timelineType)
		{
			TimelineTypes.Add(timelineType.Name, timelineType);
		}

		public void RegisterTimeline(TimelineType timelineType)
		{
			RegisterTimelineType(timelineType);
		}

		public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline
		{
			TimelineFactories.Add(timelineTypeName, () => createTimeline());
		}

		public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createActivity) where T : Activity
		{
			ActivityFactories.Add(timelineTypeName, () => createActivity());
		}

		public void RegisterSourceType(SourceType sourceType)
		{
			SourceTypes.Add(sourceType.Name, sourceType);
		}

		public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader)
		{
			DayViewLoaders.Add(sourceTypeName, dayViewLoader);
		}

		public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher)
		{
			ActivityFetchers.Add(sourceTypeName, activityFetcher);
		}

		public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> createViewModel)
		{
			AddTimelineViewModelFactories.Add(sourceTypeName, createViewModel);
		}

		public void RegisterTimelineEditorWizardModelFactory(string sourceTypeName, Func<object> createViewModel)
		{
			RegisterAddTimelineViewModelFactory(sourceTypeName, createViewModel);
		}

		public void RegisterTimelineShortcutItem(string sourceTypeName, ShortcutRegistration shortcut, Func<string> getMenuName)
		{
			Shortcuts.Add(sourceTypeName, shortcut);
			if (!SourceTypes.ContainsKey(sourceTypeName))
				RegisterSourceType(shortcut.SourceType);
		}

		/// <summary>
		/// A new timeline of the type, with the key the shell gives it.
		/// </summary>
		public Timeline CreateTimeline(string timelineTypeName, string key)
		{
			var timeline = TimelineFactories[timelineTypeName]();
			timeline.Key = key;
			return timeline;
		}

		public T Create<T>(Timeline timeline) where T : class
		{
			if (typeof(T) == typeof(Group))
				return new Group() as T;
			Func<Activity> createActivity;
			return (ActivityFactories.TryGetValue(timeline.TypeName, out createActivity) ? createActivity() : new Activity()) as T;
		}
	}
}
