/*
 * Wraps a DocumentDatabase for storing TagSourceInstanceDocument records. The constructor
 * registers how the type is identified, timestamped and rebuilt, and SaveAsync creates documents
 * through that configuration. The configuration is applied to the passed-in database during
 * construction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    public class TagSourceInstanceDatabase
    {
        private readonly DocumentDatabase documentDatabase;

        public TagSourceInstanceDatabase(DocumentDatabase documentDatabase)
        {
            this.documentDatabase = documentDatabase;
            // Timestamp is not serialized; it is computed by advancing the stored RandomSequence
            // value one step. The metadata callback rebuilds the document through the full
            // constructor because TagSourceInstanceId, UpdatedUtcTime and Timestamp have no
            // setters. Convert.ToInt32 throws FormatException if the metadata id is not numeric.
            documentDatabase.Configure(
                DocumentConfiguration.Create<TagSourceInstanceDocument>().SetDocumentType("1769")
                    .SetId(d => d.TagSourceInstanceId)
                    .SetComputedTimestamp(d => d.Timestamp, timestamp => RandomSequence.Parse(timestamp).Next().Format())
                    .DoNotSerialize(d => d.Timestamp)
                    .SetUpdatedUtcTime(d => d.UpdatedUtcTime)
                    .SetUpdateDocumentMetadata((tagSourceInstance, metadata) => new TagSourceInstanceDocument(
                        tagSourceInstanceId: Convert.ToInt32(metadata.Id),
                        serviceProviderId: tagSourceInstance.ServiceProviderId,
                        name: tagSourceInstance.Name,
                        startingTags: tagSourceInstance.StartingTags,
                        isApprovedTagSource: tagSourceInstance.IsApprovedTagSource,
                        settings: tagSourceInstance.Settings,
                        updatedUtcTime: metadata.UpdatedUtcTime,
                        timestamp: metadata.Timestamp
                    ))
            );
        }

        public async Task<TagSourceInstanceDocument> SaveAsync(
            TagSourceInstanceDocument tagSourceInstance, CancellationToken cancellationToken)
        {
            // Returns the document that CreateAsync yields, awaited without resuming on the
            // captured context.
            return await documentDatabase.CreateAsync(tagSourceInstance, cancellationToken).ConfigureAwait(false);
        }
    }
}
