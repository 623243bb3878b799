/*
 * Stores tag combination lists as documents. The constructor registers TagCombinationListDto under
 * a document type named after this class, with the list id as the document id. Timestamp is kept
 * out of the serialized body and is computed and written back from the document metadata.
 * SaveTagCombinationListAsync then creates the document and returns whatever CreateAsync returns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    public class TagCombinationListDatabase
    {
        private readonly DocumentDatabase _documentDatabase;
        public TagCombinationListDatabase(
            DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            _documentDatabase.Configure(
                DocumentConfiguration.Create<TagCombinationListDto>()
                    .SetDocumentType(nameof(TagCombinationListDatabase))
                    .SetId(x => x.TagCombinationListId, false)
                    .DisableSequence()
                    .SetComputedTimestamp(x => x.Timestamp, x => RandomSequence.Parse(x).Next().Format())
                    .DoNotSerialize(x => x.Timestamp)
                    .SetUpdateDocumentMetadata((x, metadata) =>
                    {
                        // The metadata id is converted to an int for the DTO, and the conversion
                        // throws if the id cannot be converted.
                        x.TagCombinationListId = Convert.ToInt32(metadata.Id);
                        x.Timestamp = metadata.Timestamp;
                        return x;
                    }));
        }
        public async Task<TagCombinationListDto> SaveTagCombinationListAsync(
            TagCombinationListDto tagCombinationListDto,
            CancellationToken cancellationToken)
        {
            return await _documentDatabase.CreateAsync(tagCombinationListDto, cancellationToken).ConfigureAwait(false);
        }
    }
}
