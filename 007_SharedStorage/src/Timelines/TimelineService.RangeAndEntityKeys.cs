/*
 * Reads a timeline's changes and entity keys across its public change log and an optional private
 * change log, and deletes stale environments. Each timeline method first loads the timeline and
 * asserts that it exists. Change reads join two ranges: the public log up to the private log's
 * base sequence (ContinuesFrom), then the private log. Entity-key lookups try the private log
 * first, then fall back to the public entity key index. That index is brought up to the private
 * base and checked for consistency before a miss is returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
	public partial class TimelineService : ITimelineService
	{
		public async Task<TimelineChanges> GetChangesInRange(
			string timelineKey,
			int fromSequence,
			int toSequence,
			int maxChangeCount,
			CancellationToken cancellationToken)
		{
			var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			AssertTimelineExists(timelineKey, timeline);

			var changes = new List<Change>();
			// Skips a log whose committed range is missing or does not overlap from..to, because a
			// lifted comparison against null is false. It also skips once maxChangeCount changes
			// are collected; otherwise it asks the database only for the remaining count.
			Func<ChangeLog, int, int, Task> addChanges = async (cl, from, to) =>
			{
				if (!(cl.CommitedRange?.To.Sequence >= from) ||
				    !(cl.CommitedRange?.From.Sequence <= to) ||
				    changes.Count >= maxChangeCount)
				{
					return;
				}

				var newChanges = await _timelineDatabase.GetChangesAsync(
						cl.ChangeLogKey,
						from, to, 
						maxChangeCount: maxChangeCount - changes.Count,
						cancellationToken: cancellationToken)
					.ConfigureAwait(false);

				changes.AddRange(newChanges);
			};

			if (timeline.PrivateChangeLog?.ContinuesFrom != null)
			{
				// A base below fromSequence means the whole requested range lies in the private
				// log, e.g. base 10 and from 15 reads only private 15..to.
				if (timeline.PrivateChangeLog.ContinuesFrom.Sequence < fromSequence)
				{
					await addChanges(timeline.PrivateChangeLog, fromSequence, toSequence).ConfigureAwait(false);
				}
				else
				{
					// Example: from 5, to 20 and base 10 read public 5..10 and then private
					// 10..20; with to 8, only public 5..8 is read.
					await addChanges(
							timeline.PublicChangeLog,
							fromSequence,
							Math.Min(toSequence, timeline.PrivateChangeLog.ContinuesFrom.Sequence))
						.ConfigureAwait(false);
					
					if(timeline.PrivateChangeLog.ContinuesFrom.Sequence < toSequence)
						await addChanges(timeline.PrivateChangeLog, timeline.PrivateChangeLog.ContinuesFrom.Sequence, toSequence)
							.ConfigureAwait(false);
				}
			}

			else // no private change log with a base: the public change log, then any private one
			{
				await addChanges(timeline.PublicChangeLog, fromSequence, toSequence)
					.ConfigureAwait(false);

				// A private log begun on an empty public log has no base, and its changes follow.
				if (timeline.PrivateChangeLog != null)
					await addChanges(timeline.PrivateChangeLog, fromSequence, toSequence).ConfigureAwait(false);
			}

			// Changes keep the order they were gathered in, public before private.
			return new TimelineChanges(timeline, changes.ToArray());
		}
		
		/// <summary>
		///     Returns associative array of id to entity key
		/// </summary>
		/// <param name="entityType"></param>
		/// <param name="timelineKey"></param>
		/// <param name="entityIds"></param>
		/// <param name="cancellationToken"></param>
		public async Task<Dictionary<int, string>> GetEntityKeysAsync(
			string timelineKey,
			string entityType,
			int[] entityIds,
			CancellationToken cancellationToken)
		{
			var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			AssertTimelineExists(timelineKey, timeline);

			return await _timelineDatabase.GetEntitySourceIdsAsync(timeline.PublicChangeLogKey, entityType, entityIds, cancellationToken)
				.ConfigureAwait(false);
		}

		/// <summary>
		///     Returns entity key view item by entity key, based on timeline and entity type
		/// </summary>
		/// <param name="timelineKey"></param>
		/// <param name="entityType"></param>
		/// <param name="entityKey"></param>
		/// <param name="cancellationToken"></param>
		public async Task<Tuple<ChangeLog, EntityKeyViewItem>> GetEntityKeyViewItemByEntityKeyAsync(
			string timelineKey,
			string entityType,
			object entityKey,
			CancellationToken cancellationToken)
		{
			var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			AssertTimelineExists(timelineKey, timeline);

			#region --- Environment state and changes ---

			// True when there is no private log, or the private log has neither a base nor
			// committed changes; only the public log is then searched.
			if (timeline.PrivateChangeLog?.ContinuesFrom == null &&
				timeline.PrivateChangeLog?.CommitedRange == null) // if we have no base changes, and private timeline - simply return published changes
			{
				var changeLogEntityKeyIndexItem = await GetChangeEntityKeyAsync(
					timeline.PublicChangeLog,
					timeline.Schema,
					entityType,
					entityKey,
					cancellationToken)
					.ConfigureAwait(false);

				return changeLogEntityKeyIndexItem == null
					? null
					: Tuple.Create(timeline.PublicChangeLog, changeLogEntityKeyIndexItem);
			}

			if (timeline.PrivateChangeLog.CommitedRange != null) // operate with private timeline
			{
				var changeLogEntityKeyIndexItem = await GetChangeEntityKeyAsync(
						timeline.PrivateChangeLog, 
						timeline.Schema,
						entityType,
						entityKey,
						cancellationToken)
					.ConfigureAwait(false);

				// A private hit wins. A private miss is final only when the private log has no
				// base; with a base, the search falls through to the public log as it stood at
				// that base.
				if (changeLogEntityKeyIndexItem != null || timeline.PrivateChangeLog.ContinuesFrom == null)
					return changeLogEntityKeyIndexItem == null
						? null
						: Tuple.Create(timeline.PrivateChangeLog, changeLogEntityKeyIndexItem);
			}

			// A public log with no committed changes cannot hold the key.
			if (timeline.PublicChangeLog.CommitedRange == null || timeline.PrivateChangeLog.ContinuesFrom == null)
				return null;

			// Indexes the public log up to the base sequence so the lookup sees the public state
			// the private log builds on. A missing index, or one whose last indexed sequence is
			// below the base (absent counts as 0), is rejected.
			var entityKeyIndex = await _timelineIndexService.UpdateIndexAsync(
					timeline.PublicChangeLogKey,
					timeline.Schema,
					ChangeLogEntityKeyIndex.Name,
					timeline.PrivateChangeLog.ContinuesFrom.Sequence,
					cancellationToken)
				.ConfigureAwait(false);

			if (entityKeyIndex == null ||
				(entityKeyIndex.LastIndexedChangeId?.Sequence ?? 0) < timeline.PrivateChangeLog.ContinuesFrom.Sequence)
				throw new InvalidOperationException("Public change log entity key index not up-to-date");

			var indexItem = await _changeLogEntityKeyIndex
				.GetAsync(timeline.PublicChangeLogKey, entityType, entityKey, cancellationToken)
				.ConfigureAwait(false);

			if (indexItem != null)
			{
				// An entry last changed after the base reflects public changes the private log has
				// not rebased onto, so it cannot be returned as the base state.
				if (indexItem.CurrentChangeSequence > timeline.PrivateChangeLog.ContinuesFrom.Sequence)
					throw new InvalidOperationException(
						"Public change log index position is beyond private change log base. Rebase is required.");

				return Tuple.Create(timeline.PublicChangeLog, indexItem);
			}

			// A miss is only trusted when the index has not run past the base; otherwise an entity
			// added after the base would already be visible.
			if (entityKeyIndex.LastIndexedChangeId != null &&
				entityKeyIndex.LastIndexedChangeId.Sequence > timeline.PrivateChangeLog.ContinuesFrom.Sequence)
				throw new InvalidOperationException(
					"Public change log index position is beyond private change log base. Rebase is required.");

			// Re-reads the index and compares its Timestamp with the one from the update, so a
			// concurrent index change between update and lookup makes the miss an error instead of
			// a false null.
			var entityKeyIndexNew = await _timelineIndexService.GetIndexAsync(
					timeline.PublicChangeLogKey, 
					ChangeLogEntityKeyIndex.Name, 
					cancellationToken)
				.ConfigureAwait(false);

			if (!Equals(entityKeyIndexNew?.Timestamp, entityKeyIndex.Timestamp))
				throw new InvalidOperationException(
					"Entity key index changed during read.");

			return null; // No entity found

			#endregion
		}

		public async Task RemoveOldTimelineEnvironmentsAsync(
			Timeline[] timelines,
			TimelineEnvironment[] timelineEnvironments,
			TimeSpan maxAge,
			CancellationToken cancellationToken)
		{
			// A zero maxAge turns cleanup off.
			if (maxAge == default(TimeSpan))
				return;

			var utcNow = DateTime.UtcNow;

			// An environment is old when its last update is more than maxAge ago and no given
			// timeline uses its EnvironmentId. For example, with maxAge one day, an unused
			// environment updated two days ago is deleted.
			var oldEnvironments = timelineEnvironments
				.Where(te =>
					utcNow.Subtract(te.UpdatedUtcTime) > maxAge &&
					timelines.All(t => t.EnvironmentId != te.Environment.EnvironmentId))
				.ToArray();

			if (oldEnvironments.Length == 0)
				return;

			foreach (var environment in oldEnvironments)
			{
				// Deletes run one after another, each awaited before the next.
				await _timelineEnvironmentDatabase.DeleteAsync(
						environment.Environment.EnvironmentId,
						cancellationToken)
					.ConfigureAwait(false);
			}
		}
	}
}
