/*
 * Stores Timesheet objects in a DocumentDatabase, keyed by TimesheetId and grouped by OwnerId. The
 * constructor registers how a Timesheet maps to document id, owner and timestamp. Later reads and
 * writes rely on that mapping to restore those fields from metadata. Save creates or updates
 * depending on the id, deletes go by id or by owner, and every id and owner is passed to the
 * database as a string.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timesheets
{
    public class TimesheetDatabase : ITimesheetDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public TimesheetDatabase(DocumentDatabase documentDatabase)
        {
            // The Timesheet registration must run before any query, because every other method
            // depends on the id, owner and timestamp mapping it sets up.
            _documentDatabase = documentDatabase;

            // Documents registration
            _documentDatabase.Configure<Timesheet>
            (
                DocumentConfiguration.Create<Timesheet>()
                    .SetDocumentType("Timesheet")

                    .SetId(t => t.TimesheetId)

                    .SetComputedOwner(t => t.OwnerId.ToString())

                    .SetComputedTimestamp
                    (
                        t => t.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format()
                    )

                    // NOTE: DO NOT serialize the Timestamp property as it's a computed property from DocumentMetadata
                    //       and it gets updated by the document database
                    .DoNotSerialize(t => t.Timestamp)

                    // NOTE: DO NOT serialize the OwnerId property as it's a computed property from DocumentMetadata
                    //       and it gets updated by the document database
                    .DoNotSerialize(t => t.OwnerId)

                    .SetUpdateDocumentMetadata((t, dm) =>
                    {
                        // Metadata keeps id and owner as strings, and int.Parse throws if either
                        // is not a whole number.
                        t.TimesheetId = int.Parse(dm.Id);
                        t.OwnerId = int.Parse(dm.Owner);
                        // The timestamp is excluded from the serialized body, so it is taken back
                        // from metadata here.
                        t.Timestamp = RandomSequence.Parse(dm.Timestamp);

                        return t;
                    })
            );

        }

        /// <summary>
        /// Returns every timesheet whose document owner equals the number written as a string, for
        /// example owner 7 matches "7".
        /// </summary>
        public Task<Timesheet[]> GetAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken)
        {
            return _documentDatabase.GetAsync<Timesheet>
            (
                DocumentQuery
                    .All
                    .WithOwner(ownerId.ToString()),

                cancellationToken
            );
        }

        /// <summary>
        /// An id of 0 means create. Any other id means update, but only when a document with that
        /// id already exists and its owner is unchanged.
        /// </summary>
        public async Task<Timesheet> SaveAsync(Timesheet timesheet, CancellationToken cancellationToken)
        {
            // handle creates
            if (timesheet.TimesheetId == 0)
            {
                Timesheet result =
                    await _documentDatabase.CreateAsync(timesheet, cancellationToken).ConfigureAwait(false);

                return result;
            }

            // handle updates
            DocumentMetadata dm = (await _documentDatabase.GetMetadataAsync<Timesheet>
            (
                DocumentQuery
                    .All
                    .WithIds(timesheet.TimesheetId.ToString()),

                cancellationToken
            ).ConfigureAwait(false))
                .SingleOrDefault();

            // A document that is missing under a nonzero id is reported as a concurrency conflict,
            // for example when it was deleted after being read.
            if (dm == null)
                throw new DBConcurrencyException($"Timesheet not found: {timesheet.TimesheetId}");

            // Moving a timesheet to another owner is refused. For example, stored owner "5"
            // against OwnerId 6 throws before anything is written.
            if (Convert.ToInt32(dm.Owner) != timesheet.OwnerId)
                throw new InvalidOperationException
                (
                    "Owner ID for Timesheet cannot change. " +
                    $"Old owner ID is {dm.Owner}, new owner ID is {timesheet.OwnerId}."
                );

            {
                Timesheet result =
                    await _documentDatabase.UpdateAsync(timesheet, cancellationToken).ConfigureAwait(false);

                return result;
            }
        }

        /// <summary>
        /// Deletes by document id, and returns the count that the database reports.
        /// </summary>
        public Task<int> DeleteAsync(int timeSheetId, CancellationToken cancellationToken)
        {
            return _documentDatabase.DeleteAsync<Timesheet>
            (
                DocumentQuery
                    .All
                    .WithIds(timeSheetId.ToString()),

                cancellationToken
            );
        }

        /// <summary>
        /// Deletes every timesheet under this owner, through the same owner filter that
        /// GetAllByOwnerIdAsync uses.
        /// </summary>
        public Task<int> DeleteAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken)
        {
            return _documentDatabase.DeleteAsync<Timesheet>
            (
                DocumentQuery
                    .All
                    .WithOwner(ownerId.ToString()),

                cancellationToken
            );
        }
    }
}
