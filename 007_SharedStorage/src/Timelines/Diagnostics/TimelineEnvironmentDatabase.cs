using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timelines.Diagnostics
{
    /// <summary>
    /// The environments (devices) that timelines were created or changed from, one document per
    /// environment id; each save moves its updated time to now.
    /// </summary>
    public class TimelineEnvironmentDatabase
    {
        private readonly TimelineDocumentDatabase _documentDatabase;
        private readonly Subject<TimelineEnvironmentSaved> _timelineEnvironmentSavedSubject = new Subject<TimelineEnvironmentSaved>();

        public TimelineEnvironmentDatabase(TimelineDocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            _documentDatabase.Configure(DocumentConfiguration.Create<TimelineEnvironmentDocument>()
                .SetDocumentType("TimelineEnvironment")
                .SetId(d => d.EnvironmentId, false)
                .DisableSequence()
                .SetUpdatedUtcTime(d => d.UpdatedUtcTime, false)
                .SetComputedTimestamp(d => d.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .SetUpdateDocumentMetadata((d, dm) =>
                {
                    d.EnvironmentId = dm.Id;
                    d.UpdatedUtcTime = dm.UpdatedUtcTime;
                    d.Timestamp = dm.Timestamp;
                    return d;
                }));
        }

        public IObservable<TimelineEnvironmentSaved> Observe()
        {
            return _timelineEnvironmentSavedSubject;
        }

        public async Task<TimelineEnvironment> GetAsync(string environmentId, CancellationToken cancellationToken)
        {
            if (environmentId == null)
                return null;
            var documents = await _documentDatabase.GetAsync<TimelineEnvironmentDocument>(DocumentQuery.All.WithIds(environmentId), cancellationToken).ConfigureAwait(false);
            return documents.Select(CreateTimelineEnvironment).SingleOrDefault();
        }

        public async Task<TimelineEnvironment[]> GetAllAsync(CancellationToken cancellationToken)
        {
            var documents = await _documentDatabase.GetAsync<TimelineEnvironmentDocument>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
            return documents.Select(CreateTimelineEnvironment).ToArray();
        }

        /// <summary>
        /// An environment without an id is not stored.
        /// </summary>
        public async Task CreateOrUpdateSystemEnvironmentAsync(SystemEnvironment environment, CancellationToken cancellationToken)
        {
            if (environment?.EnvironmentId == null)
                return;
            var existing = (await _documentDatabase.GetAsync<TimelineEnvironmentDocument>(DocumentQuery.All.WithIds(environment.EnvironmentId), cancellationToken).ConfigureAwait(false))
                .SingleOrDefault();
            var document = new TimelineEnvironmentDocument
            {
                EnvironmentId = environment.EnvironmentId,
                Environment = environment,
                DeviceDisplayName = existing?.DeviceDisplayName,
                Timestamp = existing?.Timestamp
            };
            document = existing == null
                ? await _documentDatabase.CreateAsync(document, cancellationToken).ConfigureAwait(false)
                : await _documentDatabase.UpdateAsync(document, cancellationToken).ConfigureAwait(false);
            _timelineEnvironmentSavedSubject.OnNext(new TimelineEnvironmentSaved(existing == null ? null : CreateTimelineEnvironment(existing), CreateTimelineEnvironment(document)));
        }

        public async Task<int> DeleteAsync(string environmentId, CancellationToken cancellationToken)
        {
            var existing = await GetAsync(environmentId, cancellationToken).ConfigureAwait(false);
            var deletedCount = await _documentDatabase.DeleteAsync<TimelineEnvironmentDocument>(DocumentQuery.All.WithIds(environmentId), cancellationToken).ConfigureAwait(false);
            if (existing != null)
                _timelineEnvironmentSavedSubject.OnNext(new TimelineEnvironmentSaved(existing, null));
            return deletedCount;
        }

        private static TimelineEnvironment CreateTimelineEnvironment(TimelineEnvironmentDocument document)
        {
            return new TimelineEnvironment(document.Environment, document.DeviceDisplayName, document.UpdatedUtcTime, RandomSequence.Parse(document.Timestamp));
        }

        public class TimelineEnvironmentDocument
        {
            public string EnvironmentId { get; set; }
            public SystemEnvironment Environment { get; set; }
            public string DeviceDisplayName { get; set; }
            public DateTime UpdatedUtcTime { get; set; }
            public string Timestamp { get; set; }
        }
    }
}
