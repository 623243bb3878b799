/*
 * Pairs the local and remote state of one timeline and turns their last public change sequences
 * into a 0 to 100 progress value for a given synchronization direction.
 */
using System;

namespace CyveTor.Client.Storage.Synchronization
{
	public class TimelineSynchronizationStates
	{
		public TimelineSynchronizationState Local { get; }

		public TimelineSynchronizationState Remote { get; }

		/// <summary>
		/// Missing sequences count as 0. For LocalToRemote the value is remote over local, so local
		/// 200 and remote 50 give 25, and a remote that is ahead gives 0. For the other direction
		/// it is the smaller sequence over the larger one plus the local private change count: 40,
		/// 100 and 10 give 100*40/110, which rounds to 36, and all zeros give 100.
		/// </summary>
		public int GetProgress(TimelineSynchronizationDirection synchronizationDirection)
		{
			if (Local == null || Remote == null)
			{
				return 0;
			}

			var localSequence = Local.LastPublicChangeId?.Sequence ?? 0;
			var remoteSequence = Remote.LastPublicChangeId?.Sequence ?? 0;

			if (synchronizationDirection == TimelineSynchronizationDirection.LocalToRemote)
			{
				if (localSequence == remoteSequence)
				{
					return 100;
				}

				if (remoteSequence > localSequence)
				{
					return 0;
				}

				return Convert.ToInt32(100.0 * remoteSequence / localSequence);
			}

			var total = Math.Max(localSequence, remoteSequence) + Local.PrivateChangeCount;
			if (total == 0)
			{
				return 100;
			}

			var remaining = (Double)Math.Min(localSequence, remoteSequence);
			return Convert.ToInt32(100.0 * remaining / total);
		}

		public TimelineSynchronizationStates(TimelineSynchronizationState local, TimelineSynchronizationState remote)
		{
			Local = local;
			Remote = remote;
		}
	}
}
