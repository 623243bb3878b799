// Stand-in for the desktop UI shell's activity model (WPF client, not rebuilt). It holds the members
// of both versions of the plug-in API: SourceId/DisplayName/AdditionalData/Group/IsActive and
// Key/Text/Description/GroupKeys/IsAllDay.
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Plugins.Groups;

namespace Oblatix.CyveTor.Plugins.Activities
{
	public class Activity
	{
		public string SourceId { get; set; }

		public string DisplayName { get; set; }

		public string AdditionalData { get; set; }

		public Group Group { get; set; }

		public bool IsActive { get; set; } = true;

		public DateTime StartTime { get; set; }

		public DateTime EndTime { get; set; }

		public string Key { get; set; }

		public string Text { get; set; }

		public string Description { get; set; }

		public List<Group> GroupKeys { get; } = new List<Group>();

		public bool IsAllDay { get; set; }
	}
}
