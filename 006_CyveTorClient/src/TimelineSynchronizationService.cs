using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Client.Storage;
using CyveTor.Client.Storage.Synchronization;
using CyveTor.Client.Synchronization;
using CyveTor.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace CyveTor.Client
{
    public class TimelineSynchronizationService
    {
        /// <summary>
        /// Keeps trying until a sync succeeds, the state handler ends it by returning null states,
        /// or the handler declines an exception, which is then rethrown. Each retry starts again
        /// from freshly initialized states.
        /// </summary>
        public async Task SynchronizeAsync(
            IRemoteTimelineSynchronizationDatabase remote,
            ILocalTimelineSynchronizationDatabase local,
            ITimelineSynchronizationStateHandler stateHandler,
            TimelineSynchronizationDirection synchronizationDirection,
            int maxBatchSize,
            bool enableRemoteLocking,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider,
            Func<bool> continueSync,
            Action<int> progress,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(TimelineSynchronizationService) + ".Synchronize"))
            {
                while (true)
                {
                    var timelineStates = await stateHandler.InitializeStatesAsync(local, remote, continueSync, cancellationToken).ConfigureAwait(false);
                    if (timelineStates == null)
                        return;

                    Profiler.Info("Timeline", timelineStates.Local?.SchemaType.Name);

                    try
                    {
                        await DoSynchronizeAsync(remote, local, timelineStates, synchronizationDirection, maxBatchSize, enableRemoteLocking, maxChangeIdFilterProvider, continueSync, progress, cancellationToken).ConfigureAwait(false);
                        // Also returned when continueSync says stop partway through; that is not
                        // treated as an error.
                        return;
                    }
                    catch (Exception e)
                    {
                        if (!await stateHandler.HandleSynchronizationExceptionAsync(e, local, remote, timelineStates, cancellationToken).ConfigureAwait(false))
                            throw;
                    }
                }
            }
        }

        /// <summary>
        /// Each pass through the loop compares the last public change ids on both sides and moves
        /// at most one batch of maxBatchSize. It ends when the ids match and there is nothing
        /// private to push, when a filter leaves no changes, or when the filter asks to stop.
        /// </summary>
        private async Task DoSynchronizeAsync(
            IRemoteTimelineSynchronizationDatabase remote,
            ILocalTimelineSynchronizationDatabase local,
            TimelineSynchronizationStates states,
            TimelineSynchronizationDirection synchronizationDirection,
            int maxBatchSize,
            bool enableRemoteLocking,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider,
            Func<bool> continueSync,
            Action<int> progress,
            CancellationToken cancellationToken)
        {
            string remoteLockKey = null;
            try
            {
                int? currentProgress = null;
                while (true)
                {
                    if (!continueSync())
                        return;

                    if (states.Local == null)
                        throw new LocalTimelineNotFoundException(states.Remote?.TimelineKey);

                    // A local master can only push. Pulling into it throws
                    // LocalTimelineNotReplicaException, which the caller retries after a delay.
                    if (states.Local.IsMaster && synchronizationDirection != TimelineSynchronizationDirection.LocalToRemote)
                        throw new LocalTimelineNotReplicaException("Local timeline must be replica.", states.Local.TimelineKey);

                    if (states.Remote == null)
                        throw new RemoteTimelineNotFoundException(states.Local.TimelineKey);

                    if (states.Remote.UpdateProtocol == TimelineUpdateProtocol.Activities)
                        throw new InvalidOperationException("Remote timeline protocol must be Changes.");

                    if (states.Remote.HomeEnvironment.EnvironmentId != states.Local.HomeEnvironment.EnvironmentId)
                        throw new InvalidRemoteTimelineEnvironmentException(states.Local.TimelineKey, states.Local.HomeEnvironment.EnvironmentId, states.Remote.HomeEnvironment.EnvironmentId);

                    using (Profiler.Task(nameof(TimelineSynchronizationService) + ".DoSynchronize.Loop", states.Local?.TimelineKey))
                    {
                        var currentProgressValue = states.GetProgress(synchronizationDirection);
                        // Progress is reported only when the value changes, not on every batch.
                        if (currentProgressValue != currentProgress)
                        {
                            progress(currentProgressValue);
                            currentProgress = currentProgressValue;
                        }

                        if (Equals(states.Local.LastPublicChangeId, states.Remote.LastPublicChangeId))
                        {
                            // With equal public ids, only RemoteToLocal pushes local private
                            // changes. LocalToRemote is already in step, so the loop ends.
                            if (states.Local.PrivateChangeCount == 0 || synchronizationDirection == TimelineSynchronizationDirection.LocalToRemote)
                                return;

                            var localPrivateChanges = await local.PrepareAndGetPrivateChangesAsync(states.Local.TimelineKey, states.Local.LastPublicChangeId, maxBatchSize, cancellationToken).ConfigureAwait(false);
                            var stop = false;
                            if (maxChangeIdFilterProvider != null && localPrivateChanges.Any())
                            {
                                // The filter may cut the batch. A null max id drops all changes,
                                // and stop ends the loop after this batch. Example: for sequences
                                // 5,6,7 and a max of 6, only 5 and 6 are sent.
                                var maxChangeId = maxChangeIdFilterProvider.GetMaxChangeId(localPrivateChanges, out stop);

                                if (maxChangeId == null)
                                {
                                    localPrivateChanges = new Change[0];
                                }
                                else if (!maxChangeId.Equals(localPrivateChanges.Last().ChangeId))
                                {
                                    localPrivateChanges = localPrivateChanges
                                        .TakeWhile(c => c.ChangeId.Sequence <= maxChangeId.Sequence)
                                        .ToArray();
                                }
                            }

                            if (localPrivateChanges.Length == 0)
                                return;

                            // A remote lock is used only when a batch is full, which means more
                            // batches likely follow. The same key is reused for the whole run and
                            // released in finally.
                            if (enableRemoteLocking && localPrivateChanges.Length == maxBatchSize)
                            {
                                remoteLockKey = remoteLockKey ?? Guid.NewGuid().ToString();
                            }

                            var newRemoteState = await remote.AddPublicChangesAsync(states.Local.TimelineKey, states.Local.SchemaType, states.Remote.HomeEnvironment.EnvironmentId, states.Remote.LastPublicChangeId, localPrivateChanges, remoteLockKey, cancellationToken).ConfigureAwait(false);
                            // The local side commits the changes only after the remote accepted
                            // them, and records the remote's new last sequence.
                            var newLocalState = await local.AddPublicChangesAsync(states.Local.TimelineKey, states.Local.LastPublicChangeId, localPrivateChanges, newRemoteState.LastPublicChangeId?.Sequence, cancellationToken).ConfigureAwait(false);
                            states = new TimelineSynchronizationStates(newLocalState, newRemoteState);

                            if (stop)
                                return;
                        }
                        else if (states.Remote.LastPublicChangeId != null &&
                                 (states.Local.LastPublicChangeId == null ||
                                  states.Local.LastPublicChangeId.Sequence < states.Remote.LastPublicChangeId.Sequence))
                        {
                            if (synchronizationDirection == TimelineSynchronizationDirection.LocalToRemote)
                                throw new TimelineSynchronizationException("Remote timeline contains more public changes than local.");

                            // If the remote has garbage-collected past the local position, the
                            // changes in between are gone and cannot be pulled.
                            if (!IsGarbageCollectedChangeIdValid(states.Local.LastPublicChangeId, states.Remote.LastGarbageCollectedChangeId))
                                throw new TimelineSynchronizationException(
                                    "Remote last garbage collected change ID has moved beyond last local public change ID.");

                            var remoteTimelineChanges =
                                await remote.GetNewPublicChangesAsync(states.Local.TimelineKey, states.Local.LastPublicChangeId, maxBatchSize, cancellationToken).ConfigureAwait(false);
                            // Null means the local last public id is not in the remote log.
                            if (remoteTimelineChanges == null)
                                throw new TimelineSynchronizationException("Local last public change ID not present in remote public changes.");

                            var newRemoteState = remoteTimelineChanges.TimelineSynchronizationState;

                            if (!IsGarbageCollectedChangeIdValid(states.Local.LastPublicChangeId, states.Remote.LastGarbageCollectedChangeId))
                                throw new TimelineSynchronizationException(
                                    "Remote last garbage collected change ID has moved beyond last local public change ID.");

                            var newLocalState = await local.AddPublicChangesAsync(states.Local.TimelineKey, states.Local.LastPublicChangeId, remoteTimelineChanges.Changes, newRemoteState.LastPublicChangeId?.Sequence, cancellationToken).ConfigureAwait(false);
                            states = new TimelineSynchronizationStates(newLocalState, newRemoteState);
                        }
                        else if (states.Local.LastPublicChangeId != null &&
                                 (states.Remote.LastPublicChangeId == null ||
                                  states.Remote.LastPublicChangeId.Sequence < states.Local.LastPublicChangeId.Sequence))
                        {
                            if (!IsGarbageCollectedChangeIdValid(states.Remote.LastPublicChangeId, states.Local.LastGarbageCollectedChangeId))
                                throw new TimelineSynchronizationException(
                                    "Local last garbage collected change ID has moved beyond last remote public change ID.");

                            var localTimelineChanges =
                                await local.GetNewPublicChangesAsync(states.Remote.TimelineKey, states.Remote.LastPublicChangeId, maxBatchSize, cancellationToken).ConfigureAwait(false);
                            if (localTimelineChanges == null)
                                throw new TimelineSynchronizationException("Remote last change ID not present in local public changes.");

                            var changesToAdd = localTimelineChanges.Changes;
                            var stop = false;
                            if (maxChangeIdFilterProvider != null && changesToAdd.Any())
                            {
                                var maxChangeId = maxChangeIdFilterProvider.GetMaxChangeId(changesToAdd, out stop);

                                if (maxChangeId == null)
                                {
                                    changesToAdd = new Change[0];
                                }
                                else if (!maxChangeId.Equals(changesToAdd.Last().ChangeId))
                                {
                                    changesToAdd = changesToAdd
                                        .TakeWhile(c => c.ChangeId.Sequence <= maxChangeId.Sequence)
                                        .ToArray();
                                }
                            }

                            if (changesToAdd.Length == 0)
                                return;

                            var newLocalState = localTimelineChanges.TimelineSynchronizationState;

                            if (!IsGarbageCollectedChangeIdValid(states.Remote.LastPublicChangeId, states.Local.LastGarbageCollectedChangeId))
                                throw new TimelineSynchronizationException(
                                    "Local last garbage collected change ID has moved beyond last remote public change ID.");

                            if (enableRemoteLocking && changesToAdd.Length == maxBatchSize)
                            {
                                remoteLockKey = remoteLockKey ?? Guid.NewGuid().ToString();
                            }

                            var newRemoteState = await remote.AddPublicChangesAsync(states.Local.TimelineKey, states.Local.SchemaType,
                                states.Remote.HomeEnvironment.EnvironmentId, states.Remote.LastPublicChangeId, changesToAdd, remoteLockKey, cancellationToken).ConfigureAwait(false);

                            // The local log already has these changes as public. Only the master's
                            // sequence mark is moved forward to the remote's new last id.
                            await local.UpdateLastMasterChangeSequenceAsync(states.Local.TimelineKey, newRemoteState.LastPublicChangeId.Sequence, cancellationToken).ConfigureAwait(false);
                            states = new TimelineSynchronizationStates(newLocalState, newRemoteState);

                            if (stop)
                                return;
                        }
                        else
                        {
                            // The sequences are equal but the ids differ, so the two logs have
                            // split apart.
                            throw new TimelineSynchronizationException("Sequences equal, but remote last change ID not present in local public changes.");
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit, including exceptions. It blocks synchronously on the unlock,
                // which does nothing when no lock key was taken.
                if (states.Remote?.TimelineKey != null)
                    UnlockIfLockedAsync(remote, states.Remote.TimelineKey, remoteLockKey, CancellationToken.None).Wait();
            }
        }

        private async Task UnlockIfLockedAsync(IRemoteTimelineSynchronizationDatabase service, string timelineKey, string lockKey, CancellationToken cancellationToken)
        {
            if (lockKey == null)
                return;

            try
            {
                await service.UnlockPublicIfLockedAsync(timelineKey, lockKey, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Unlock failures are logged and not thrown, so they never hide the exception that
                // ended the sync.
                ApplicationLog.WriteError(e);
            }
        }

        private bool IsGarbageCollectedChangeIdValid(RandomSequence targetLastChangeId, RandomSequence sourceLastLocalGarbageCollectedChangeId)
        {
            // Valid when either id is missing, when they are equal, or when the collected id is
            // below the target. Example: a collected sequence of 8 with a target of 10 is valid,
            // and 12 with 10 is not.
            return targetLastChangeId == null || sourceLastLocalGarbageCollectedChangeId == null || Equals(sourceLastLocalGarbageCollectedChangeId, targetLastChangeId) || sourceLastLocalGarbageCollectedChangeId.Sequence < targetLastChangeId.Sequence;
        }
    }
}
