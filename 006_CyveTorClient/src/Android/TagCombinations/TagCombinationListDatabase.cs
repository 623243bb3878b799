/*
 * Stores one tag combination list as a document in a document database and publishes events when
 * it is saved. On write, the database class converts the domain list to a DTO, and on read it
 * converts the DTO back. The DTO's storage timestamp is filled from document metadata and decides
 * whether a save creates or updates. A save first publishes an invalidation event if the cache
 * timestamp changed, then always publishes a saved event carrying the stored result. Reads take
 * every document of the type and expect at most one, and deletes remove all of them.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Tags;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;

namespace CyveTor.Client.TagCombinations
{
    public class TagCombinationListDatabase : ITagCombinationListDatabase
    {
        private readonly DocumentDatabase _documentDatabase;
        private readonly IEventPublisher _eventPublisher;

        public TagCombinationListDatabase(DocumentDatabase documentDatabase, IEventPublisher eventPublisher)
        {
            _documentDatabase = documentDatabase;
            _eventPublisher = eventPublisher;

            // Registers how the DTO is stored. The Timestamp property is kept out of the
            // serialized body, and the next timestamp is computed by parsing the current one and
            // advancing the sequence. After each write, the metadata timestamp is copied back into
            // the DTO so callers see the stored version.
            _documentDatabase.Configure<TagCombinationListDto>(
                DocumentConfiguration.Create<TagCombinationListDto>()
                    .SetDocumentType("TagCombinationList")
                    .SetComputedTimestamp(c => c.Timestamp, t => CyveTor.Storage.RandomSequence.Parse(t).Next().Format())
                    .DoNotSerialize(c => c.Timestamp)
                    .SetUpdateDocumentMetadata((c, dm) =>
                    {
                        c.Timestamp = dm.Timestamp;
                        return c;
                    }));
        }

        public async Task<TagCombinationList> GetTagCombinationListAsync(CancellationToken cancellationToken)
        {
            // SingleOrDefault throws if more than one list document exists, so the store must hold
            // at most one; an empty store yields null.
            var tagCombinationListDto = (await _documentDatabase
                .GetAsync<TagCombinationListDto>(DocumentQuery.All, cancellationToken)
                .ConfigureAwait(false)).SingleOrDefault();

            if (tagCombinationListDto == null)
            {
                return null;
            }

            return tagCombinationListDto.CreateTagCombinationList();
        }

        public async Task<TagCombinationList> SaveTagCombinationListAsync(
            TagCombinationList tagCombinationList,
            CancellationToken cancellationToken)
        {
            TagCombinationList existingTagCombinationList = null;

            var dtoToUpsert = TagCombinationListDto.CreateDto(tagCombinationList);

            // A list without a timestamp has never been stored and is created; one with a
            // timestamp must already exist, otherwise the save is treated as a concurrency
            // conflict.
            if (tagCombinationList.Timestamp == null)
            {
                dtoToUpsert = await _documentDatabase.CreateAsync(dtoToUpsert, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                existingTagCombinationList = await GetTagCombinationListAsync(cancellationToken).ConfigureAwait(false);

                // update
                if (existingTagCombinationList == null)
                {
                    throw new DBConcurrencyException("TagCombination not found");
                }

                dtoToUpsert = await _documentDatabase.UpdateAsync(dtoToUpsert, cancellationToken).ConfigureAwait(false);
            }

            // The returned list is rebuilt from the DTO the database handed back, so it carries
            // the timestamp of the stored version.
            var updatedTagCombination = dtoToUpsert?.CreateTagCombinationList();

            // On create, existing is null, so invalidation fires whenever the new cache timestamp
            // is non-null; on update it fires only on a change, e.g. "A" to "B", but not "A" to
            // "A".
            if (existingTagCombinationList?.CacheTimestamp != dtoToUpsert?.CacheTimestamp)
            {
                _eventPublisher.Publish(new TagCombinationListInvalidated());
            }

            // Published after any invalidation, so subscribers receive the invalidation first.
            _eventPublisher.Publish(new TagCombinationListSaved(updatedTagCombination));

            return updatedTagCombination;
        }

        public Task DeleteTagCombinationListAsync(CancellationToken cancellationToken)
        {
            // Removes every document of the DTO type, not a single matched one.
            return _documentDatabase.DeleteAsync<TagCombinationListDto>(DocumentQuery.All, cancellationToken);
        }
    }

    public class TagCombinationListDto
    {
        public TagCombinationListDto()
        {
        }

        public TagCombinationListDto(string cacheTimestamp, TagCombinationDto[] allowedTagCombinations)
        {
            CacheTimestamp = cacheTimestamp;
            AllowedTagCombinations = allowedTagCombinations;
        }

        /// <summary>
        /// Set from document metadata rather than the serialized body; null until the list has been
        /// stored.
        /// </summary>
        public string Timestamp { get; set; }
        public string CacheTimestamp { get; set; }

        public TagCombinationDto[] AllowedTagCombinations { get; set; }

        public TagCombinationList CreateTagCombinationList()
        {
            return new TagCombinationList(CacheTimestamp, AllowedTagCombinations,
                CyveTor.Storage.RandomSequence.Parse(Timestamp));
        }

        /// <summary>
        /// A null list yields null; the timestamp is written in formatted string form and parsed
        /// back in CreateTagCombinationList.
        /// </summary>
        public static TagCombinationListDto CreateDto(TagCombinationList tagCombinationList)
        {
            return tagCombinationList == null
                ? null
                : new TagCombinationListDto()
                {
                    AllowedTagCombinations =
                        tagCombinationList.AllowedTagCombinations.Select(TagCombinationDto.CreateDto).ToArray(),
                    CacheTimestamp = tagCombinationList.CacheTimestamp,
                    Timestamp = tagCombinationList.Timestamp?.Format()
                };
        }
    }

    public class TagCombinationList
    {
        public TagCombinationList(string cacheTimestamp, TagCombinationDto[] allowedTagCombinations,
            CyveTor.Storage.RandomSequence timestamp)
        {
            CacheTimestamp = cacheTimestamp;
            AllowedTagCombinations =
                allowedTagCombinations.Select(x => x.CreateTagCombination()).ToArray();
            Timestamp = timestamp;
        }

        /// <summary>
        /// Builds each combination from the single tags that TagUtil extracts from a combination
        /// string.
        /// </summary>
        public TagCombinationList(string cacheTimestamp, string[] allowedTagCombinations,
            CyveTor.Storage.RandomSequence timestamp)
        {
            CacheTimestamp = cacheTimestamp;
            AllowedTagCombinations = allowedTagCombinations
                .Select(
                    tc => new TagCombination(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tc))).ToArray();
            Timestamp = timestamp;
        }

        public CyveTor.Storage.RandomSequence Timestamp { get; }

        public string CacheTimestamp { get; }

        public TagCombination[] AllowedTagCombinations { get; }
    }


    /// <summary>
    /// Event without payload, published when a save changed the cache timestamp.
    /// </summary>
    public class TagCombinationListInvalidated
    {
        public TagCombinationListInvalidated()
        {
        }
    }

    public interface ITagCombinationListDatabase
    {
        Task<TagCombinationList> GetTagCombinationListAsync(CancellationToken cancellationToken);

        Task<TagCombinationList> SaveTagCombinationListAsync(TagCombinationList tagCombinationList,
            CancellationToken cancellationToken);

        Task DeleteTagCombinationListAsync(CancellationToken cancellationToken);
    }

    public class TagCombinationListSaved
    {
        public TagCombinationListSaved(TagCombinationList updatedTagCombination)
        {
            UpdatedTagCombination = updatedTagCombination;
        }

        public TagCombinationList UpdatedTagCombination { get; set; }
    }
}
