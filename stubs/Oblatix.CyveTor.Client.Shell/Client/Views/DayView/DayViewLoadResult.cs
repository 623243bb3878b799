// Stand-in for the desktop UI shell's day view load result (WPF client, not rebuilt).
using System.Collections.Generic;
using Oblatix.CyveTor.Plugins.Activities;

namespace Oblatix.CyveTor.Client.Views.DayView
{
	public class DayViewLoadResult
	{
		public static readonly object DataTimestampUnknown = new object();

		public DayViewLoadResult(IEnumerable<Activity> activities, object dataTimestamp)
		{
			Activities = activities;
			DataTimestamp = dataTimestamp;
		}

		public IEnumerable<Activity> Activities { get; }

		public object DataTimestamp { get; }
	}
}
