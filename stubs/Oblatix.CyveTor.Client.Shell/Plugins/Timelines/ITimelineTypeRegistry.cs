// Stand-in for the desktop UI shell's timeline type registry (WPF client, not rebuilt).
using System;

namespace Oblatix.CyveTor.Plugins.Timelines
{
	public interface ITimelineTypeRegistry
	{
		void RegisterTimelineType(TimelineType timelineType);

		/// <summary>
		/// Older name of RegisterTimelineType.
		/// </summary>
		void RegisterTimeline(TimelineType timelineType);

		void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline;

		void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createActivity) where T : Activities.Activity;
	}
}
