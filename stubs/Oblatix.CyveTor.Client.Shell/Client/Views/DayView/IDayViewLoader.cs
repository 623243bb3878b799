// Stand-in for the desktop UI shell's day view loading contract (WPF client, not rebuilt).
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Plugins.Timelines;

namespace Oblatix.CyveTor.Client.Views.DayView
{
	public interface IDayViewLoader
	{
		/// <summary>
		/// The values of timelinesWithTimestamps are the data timestamps of the last load.
		/// </summary>
		void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
	}
}
