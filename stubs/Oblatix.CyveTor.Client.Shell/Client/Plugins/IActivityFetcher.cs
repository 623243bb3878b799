// Stand-in for the desktop UI shell's activity search contract (WPF client, not rebuilt).
using System.Collections.Generic;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Timelines;

namespace Oblatix.CyveTor.Client.Plugins
{
	public interface IActivityFetcher
	{
		/// <summary>
		/// startDate and endDate are day numbers.
		/// </summary>
		IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData);
	}
}
