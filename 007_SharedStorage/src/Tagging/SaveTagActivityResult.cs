/*
 * Read-only bundle of a timeline, its added changes and an activity array, stored by the
 * constructor without checks.
 */
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Tagging
{
	public class SaveTagActivityResult
	{
		public SaveTagActivityResult(
				Timeline updatedTimeline,
				Change[] addedChanges,
				TagActivity[] activitiesAfterUpdate)
		{
			UpdatedTimeline = updatedTimeline;
			AddedChanges = addedChanges;
			ActivitiesAfterUpdate = activitiesAfterUpdate;
		}

		public Timeline UpdatedTimeline { get; }

		public Change[] AddedChanges { get; }

		/// <summary>
		/// Shared array reference, so its elements stay mutable.
		/// </summary>
		public TagActivity[] ActivitiesAfterUpdate { get; }
	}
}
