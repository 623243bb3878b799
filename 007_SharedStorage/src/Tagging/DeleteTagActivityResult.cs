/*
 * Read-only pairing of a timeline with a changes array, both stored unchecked by the constructor.
 */
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Tagging
{
	public class DeleteTagActivityResult
	{
		public DeleteTagActivityResult(
				Timeline updatedTimeline,
				Change[] addedChanges)
		{
			UpdatedTimeline = updatedTimeline;
			AddedChanges = addedChanges;
		}

		public Timeline UpdatedTimeline { get; }

		/// <summary>
		/// The array is shared, not copied.
		/// </summary>
		public Change[] AddedChanges { get; }
	}
}
