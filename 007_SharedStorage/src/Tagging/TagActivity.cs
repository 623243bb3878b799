/*
 * Immutable record of one tagged activity: an integer id, a time interval, a tag group list,
 * free-text notes and a change-id value.
 */
using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Tagging
{
	public class TagActivity
	{
		public TagActivity(
				int activityId,
				ActivityTimeInterval timeInterval,
				TagGroupList groupList,
				string notes,
				RandomSequence currentChangeId)
		{
			ActivityId = activityId;
			TimeInterval = timeInterval;
			GroupList = groupList;
			Notes = notes;
			CurrentChangeId = currentChangeId;
		}

		public int ActivityId { get; }

		public ActivityTimeInterval TimeInterval { get; }

		public TagGroupList GroupList { get; }

		/// <summary>
		/// Stored without a null check.
		/// </summary>
		public string Notes { get; }

		public RandomSequence CurrentChangeId { get; }
	}
}
