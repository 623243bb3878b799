using System;

namespace Oblatix.CyveTor.Common.TagSources
{
	/// <summary>
	/// A configured tag source; Id 0 marks one not saved yet.
	/// </summary>
	public class TagSourceInstance
	{
		public TagSourceInstance(int id, BasicTagSource tagSource, string name, string description, bool isApprovedTagSource, ITagSourceSettings settings,
			DateTime? lastSuccessUpdateTime, DateTime? lastUpdateTime, string lastUpdateError, DateTime updatedUtcTime, string timestamp)
		{
			Id = id;
			TagSource = tagSource;
			Name = name;
			Description = description;
			IsApprovedTagSource = isApprovedTagSource;
			Settings = settings;
			LastSuccessUpdateTime = lastSuccessUpdateTime;
			LastUpdateTime = lastUpdateTime;
			LastUpdateError = lastUpdateError;
			UpdatedUtcTime = updatedUtcTime;
			Timestamp = timestamp;
		}

		public int Id { get; }
		public BasicTagSource TagSource { get; }
		public string Name { get; }
		public string Description { get; }
		public bool IsApprovedTagSource { get; }
		public ITagSourceSettings Settings { get; }
		public DateTime? LastSuccessUpdateTime { get; }
		public DateTime? LastUpdateTime { get; }
		public string LastUpdateError { get; }
		public DateTime UpdatedUtcTime { get; }
		public string Timestamp { get; }
	}
}
