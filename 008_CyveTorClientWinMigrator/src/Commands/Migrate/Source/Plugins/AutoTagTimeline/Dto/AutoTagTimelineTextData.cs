using System;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.AutoTagTimeline.Dto
{
	[Serializable()]
	public class AutoTagTimelineTextData
	{
		public string[] AutoTags { get; set; }

		public string[] AutoTagGroups { get; set; }

		public string[] AutoTagsDataTimelines { get; set; }

		public int? AutoFill { get; set; }

		public bool? EnableAutoFill { get; set; }

		public bool? CopyTagsToAutoTags { get; set; }

		public bool? MarkConjecture { get; set; }

		public bool? MatchFirst { get; set; }

		public bool? AppendRuleData { get; set; }
	}
}
