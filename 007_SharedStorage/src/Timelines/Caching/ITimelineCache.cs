/*
 * Exposes cached timelines and their changes. The list can be refreshed against a maximum age, and
 * a single timeline can be refreshed by key. A change subscription starts at a position and is
 * then identified by the returned Guid. IsChangeCacheValid and GetChanges both work from a change
 * id to read after, and GetChanges caps its result at maxChangeCount.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines.Caching
{
    public interface ITimelineCache
    {
        Timeline[] Timelines { get; }

        Timeline Get(
            string timelineKey);

        Task<Timeline[]> RefreshTimelineListIfStaleAsync(
            TimeSpan maxAge,
            CancellationToken cancellationToken);

        Task<Timeline> RefreshTimelineAsync(
            string timelineKey,
            CancellationToken cancellationToken);

        // Change subscriptions

        Guid CreateChangeSubscription(
            string timelineKey,
            RandomSequence position);

        /// <summary>
        /// Takes the Guid that CreateChangeSubscription returned.
        /// </summary>
        void UpdateChangeSubscription(
            Guid subscription, 
            RandomSequence position);

        void DeleteChangeSubscription(
            Guid subscription);

        bool IsChangeCacheValid(
            string timelineKey,
            RandomSequence afterChange);

        Change[] GetChanges(
            string timelineKey,
            RandomSequence afterChange, 
            int maxChangeCount);
    }
}
