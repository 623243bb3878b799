/*
 * Stores categories and category groups as two document types in a shared document database, and
 * reports writes to two observers. A category is found by a key made from its upper-cased name. A
 * group's id is built from its timeline type and key hash, and the id of its category is stored as
 * an index. SetCategoryAsync locks both document types, finds or creates the category by its
 * trimmed name, then updates or creates each group so it points at that category. Clearing sets a
 * group's category id to 0, and deleting a category clears its groups before its document is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Categories
{
    public class CategoryDatabase : ICategoryDatabase
    {
        /// <summary>
        /// Shared store, configured for both DTO types in the constructor before any other method
        /// uses it.
        /// </summary>
        private readonly DocumentDatabase _documentDatabase;
        private readonly IObserver<CategorySaved> _categorySavedObserver;
        private readonly IObserver<CategoryGroupSaved> _categoryGroupSavedObserver;

        public CategoryDatabase(
            DocumentDatabase documentDatabase,
            IObserver<CategorySaved> categorySavedObserver,
            IObserver<CategoryGroupSaved> categoryGroupSavedObserver)
        {
            _documentDatabase = documentDatabase;
            _categorySavedObserver = categorySavedObserver;
            _categoryGroupSavedObserver = categoryGroupSavedObserver;
            // Category documents take their id from CategoryId and a lookup key from the name.
            // Each timestamp comes from RandomSequence's next value after the stored one.
            // Timestamp is kept out of the body and filled back in from metadata.
            _documentDatabase.Configure(DocumentConfiguration
                .Create<CategoryDto>()
                .SetDocumentType("Category")
                .SetId(u => u.CategoryId, false)
                .SetComputedKey(u => GetCategoryKey(u.Name))
                .SetComputedTimestamp(c => c.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdatedUtcTime(u => u.UpdatedUtcTime, false)
                .SetUpdateDocumentMetadata((c, dm) =>
                {
                    // Metadata ids are strings, so the id is turned back into the int CategoryId
                    // here.
                    c.CategoryId = Convert.ToInt32(dm.Id);
                    c.Timestamp = dm.Timestamp;
                    c.UpdatedUtcTime = dm.UpdatedUtcTime;

                    return c;
                })
            );
            // Group documents build their id from the timeline type and key hash, and index on the
            // category id so that groups can be queried by category. Those fields and the
            // timestamp are kept out of the body and rebuilt from metadata below.
            _documentDatabase.Configure(DocumentConfiguration
                .Create<CategoryGroupDto>()
                .SetDocumentType("CategoryGroup")
                .SetComputedId(u => new CategoryGroupKey(u.TimelineType, u.KeyHash).Format())
                .SetComputedTimestamp(c => c.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(t => t.Timestamp)
                .DoNotSerialize(t => t.KeyHash)
                .DoNotSerialize(t => t.TimelineType)
                .DoNotSerialize(t => t.CategoryId)
                .SetComputedIndex(i => i.CategoryId.ToString())
                .SetUpdatedUtcTime(u => u.UpdatedUtcTime, false)
                .SetUpdateDocumentMetadata((ct, dm) =>
                {
                    // Parsing the document id recovers the timeline type and key hash, which are
                    // not serialized.
                    var k = CategoryGroupKey.Parse(dm.Id);
                    // The index string becomes the int category id again, so a cleared group reads
                    // back as 0.
                    ct.CategoryId = Convert.ToInt32(dm.Index);
                    ct.TimelineType = k.TimelineType;
                    ct.KeyHash = k.GroupKeyHash;
                    ct.Timestamp = dm.Timestamp;
                    ct.UpdatedUtcTime = dm.UpdatedUtcTime;

                    return ct;
                })
            );
        }

        /// <summary>
        /// Upper-casing makes lookups ignore case: "Books" and "books" both give the key "BOOKS".
        /// </summary>
        private static string GetCategoryKey(string categoryName)
        {
            return categoryName.ToUpperInvariant();
        }

        /// <summary>
        /// The name is trimmed, then the Category lock and the CategoryGroup lock are taken in that
        /// order and held for the lookup, the insert and every group write. A null name passes
        /// trimming and throws when its key is built.
        /// </summary>
        public async Task<Category> SetCategoryAsync(CategoryGroup[] groups, string categoryName, CancellationToken cancellationToken)
        {
            categoryName = GetCategoryName(categoryName);
            using (await _documentDatabase.Lock<CategoryDto>().ConfigureAwait(false))
            using (await _documentDatabase.Lock<CategoryGroupDto>().ConfigureAwait(false))
            {
                // An existing category with the same key is reused; only when none is found is a
                // new one inserted, which notifies the category observer.
                var category = await FindCategoryAsync(categoryName, cancellationToken).ConfigureAwait(false) ?? await InsertCategoryAsync(categoryName, cancellationToken).ConfigureAwait(false);
                // Each group is copied with the found or new category id before it is saved.
                await SetCategoryAsync(groups.Select(g => g.SetCategory(category.CategoryId)).ToArray(), cancellationToken).ConfigureAwait(false);

                return category;
            }
        }

        /// <summary>
        /// Splits the groups by whether a document with the same key already exists. Existing ones
        /// are updated and the rest are created, and each write is followed by a CategoryGroupSaved
        /// notice.
        /// </summary>
        private async Task SetCategoryAsync(CategoryGroup[] groups, CancellationToken cancellationToken)
        {
            var existingGroups = await GetCategoryGroupsAsync(groups.Select(cg => cg.CategoryGroupKey).ToArray(), cancellationToken).ConfigureAwait(false);

            // ToDictionary throws if two stored groups share a key.
            var existingGroupsByGroupKeys = existingGroups.ToDictionary(g => g.CategoryGroupKey);

            var groupsToUpdate = groups.Where(g => existingGroupsByGroupKeys.ContainsKey(g.CategoryGroupKey)).ToArray();
            var groupsToInsert = groups.Where(g => !existingGroupsByGroupKeys.ContainsKey(g.CategoryGroupKey)).ToArray();

            foreach (var group in groupsToUpdate)
            {
                await _documentDatabase.UpdateAsync(CategoryGroupDto.CreateFromCategoryGroup(group), cancellationToken).ConfigureAwait(false);
                NotifyCategoryGroupSaved(group);
            }

            foreach (var group in groupsToInsert)
            {
                await _documentDatabase.CreateAsync(CategoryGroupDto.CreateFromCategoryGroup(group), cancellationToken).ConfigureAwait(false);
                NotifyCategoryGroupSaved(group);
            }
        }

        /// <summary>
        /// Sets the category of each stored group in the list to 0. Keys with no stored group are
        /// skipped, and no observer is notified.
        /// </summary>
        public async Task ClearCategoryAsync(CategoryGroupKey[] groupKeys, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var existingGroups = await GetCategoryGroupsAsync(groupKeys, cancellationToken).ConfigureAwait(false);

            // Each group is updated with its stored timestamp, so a group changed meanwhile fails
            // the update instead of being overwritten.
            foreach (var group in existingGroups)
            {
                // Category id 0 marks the group as unassigned, so its index becomes "0".
                await _documentDatabase.UpdateAsync(CategoryGroupDto.CreateFromCategoryGroup(group.SetCategory(0)), cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<CategoryGroup[]> GetCategoryGroupsAsync(CategoryGroupKey[] groupKeys, CancellationToken cancellationToken)
        {
            // No keys give an empty array, since the query takes no empty id list.
            if (groupKeys.Length == 0)
                return new CategoryGroup[] { };

            var results = new List<CategoryGroup>();
            var configuredCategoryGroups = _documentDatabase.GetAsync<CategoryGroupDto>(DocumentQuery.All.WithIds(groupKeys.Select(x => x.Format()).ToArray()), cancellationToken).ConfigureAwait(false);
            var configured = await configuredCategoryGroups;
            results.AddRange(configured.Select(CategoryGroup.CreateFromDto));
            return results.ToArray();
        }

        /// <summary>
        /// Unknown names, after trimming, give an empty array instead of an error.
        /// </summary>
        public async Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken)
        {
            categoryName = GetCategoryName(categoryName);
            var category = await GetCategoryByNameAsync(categoryName, cancellationToken).ConfigureAwait(false);

            if (category == null)
            {
                return new CategoryGroup[] { };
            }

            // Queries by index, which is the category id as a string, as set in the group
            // configuration.
            var configuredCategoryGroups = _documentDatabase.GetAsync<CategoryGroupDto>(DocumentQuery.All.WithIndex(category.CategoryId.ToString()), cancellationToken).ConfigureAwait(false);
            return (await configuredCategoryGroups).Select(CategoryGroup.CreateFromDto).ToArray();
        }

        public async Task<CategoryGroup[]> GetAllCategoryGroupsAsync(CancellationToken cancellationToken)
        {
            var configuredCategoryGroups = _documentDatabase.GetAsync<CategoryGroupDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
            return (await configuredCategoryGroups).Select(CategoryGroup.CreateFromDto).ToArray();
        }

        public async Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken)
        {
            var configuredCategoryGroups = _documentDatabase.GetAsync<CategoryDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
            return (await configuredCategoryGroups).Select(c => c.CreateCategory()).ToArray();
        }

        /// <summary>
        /// Only the name of the input is applied to the stored category. An unknown id returns
        /// without writing or notifying.
        /// </summary>
        public async Task UpdateCategoryAsync(Category category, CancellationToken cancellationToken)
        {
            var existingCategory = await GetCategoryAsync(category.CategoryId, cancellationToken).ConfigureAwait(false);

            if (existingCategory == null)
            {
                return;
            }

            existingCategory = existingCategory.SetName(category.Name);

            // The DTO returned by the update carries the new metadata, so the category is rebuilt
            // from it.
            var categoryDto = await _documentDatabase.UpdateAsync(CategoryDto.CreateFromCategory(existingCategory), cancellationToken).ConfigureAwait(false);

            existingCategory = categoryDto.CreateCategory();

            // The observer gets the caller's category first and the stored result second.
            _categorySavedObserver.OnNext(new CategorySaved(category, existingCategory));
        }

        /// <summary>
        /// Throws for an unknown id. Otherwise it clears the category's groups and then deletes the
        /// category document.
        /// </summary>
        public async Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken)
	    {
            var category = await GetCategoryAsync(categoryId, cancellationToken).ConfigureAwait(false);

            if (category == null)
            {
                throw new Exception("Invalid category id");
            }

            // The groups are read before the lock is taken, so only groups found at this point are
            // cleared.
            var categoryGroups = await GetCategoryGroupsAsync(category.Name, cancellationToken);

            // Only the Category lock is held here. The groups are cleared before the category is
            // deleted, so none of them still points at the removed id.
            using (await _documentDatabase.Lock<CategoryDto>().ConfigureAwait(false))
            {
                await ClearCategoryAsync(categoryGroups.Select(cg => cg.CategoryGroupKey).ToArray(), cancellationToken).ConfigureAwait(false);
                await _documentDatabase.DeleteAsync<CategoryDto>(DocumentQuery.All.WithIds(categoryId.ToString()), cancellationToken).ConfigureAwait(false);
                // A null second value tells the observer the category was removed.
                _categorySavedObserver.OnNext(new CategorySaved(category, null));
            }
        }

        public async Task<int?> GetCurrentCategoryIdAsync(CancellationToken cancellationToken)
        {
            // Ids are strings, so they are left-padded to 10 digits before sorting so that they
            // compare as numbers. For example, "9" becomes "0000000009" and sorts below
            // "0000000010". The highest id is the current one; when nothing is found this returns
            // null.
            var categoryId = (await _documentDatabase.GetMetadataAsync<CategoryDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false))
                .Select(i => new
                {
                    Id = i.Id
                })
                .OrderByDescending(x => x.Id.PadLeft(10, '0'))
                .FirstOrDefault();

            // The padded form is used only for ordering; the original id string is converted.
            return categoryId != null ? Convert.ToInt32(categoryId.Id) : (int?)null;
        }

        /// <summary>
        /// Looks up by document id; SingleOrDefault throws if more than one document matches.
        /// </summary>
        private async Task<Category> GetCategoryAsync(int categoryId, CancellationToken cancellationToken)
        {
            var categoryDto = (await _documentDatabase.GetAsync<CategoryDto>(DocumentQuery.All.WithIds(categoryId.ToString()), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            return categoryDto != null ? categoryDto.CreateCategory() : null;
        }

        private async Task<Category> FindCategoryAsync(string categoryName, CancellationToken cancellationToken)
        {
            var categoryDto = await GetCategoryByNameAsync(categoryName, cancellationToken).ConfigureAwait(false);

            return categoryDto != null ? categoryDto.CreateCategory() : null;
        }

        /// <summary>
        /// The name should already be trimmed, since only the key is built here and it is compared
        /// as given.
        /// </summary>
        private async Task<CategoryDto> GetCategoryByNameAsync(string categoryName, CancellationToken cancellationToken)
        {
            return (await _documentDatabase.GetAsync<CategoryDto>(DocumentQuery.All.WithKeys(GetCategoryKey(categoryName)), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }

        /// <summary>
        /// The DTO sent holds only the name. The category that is returned and announced is built
        /// from the DTO that CreateAsync hands back.
        /// </summary>
        private async Task<Category> InsertCategoryAsync(string categoryName, CancellationToken cancellationToken)
        {
            var category = (await _documentDatabase.CreateAsync(new CategoryDto
            {
                Name = categoryName,
            }, cancellationToken).ConfigureAwait(false)).CreateCategory();

            // A null first value marks a newly created category.
            _categorySavedObserver.OnNext(new CategorySaved(null, category));

            return category;
        }

        /// <summary>
        /// Surrounding whitespace is dropped, so " Books " and "Books" find the same category; null
        /// stays null.
        /// </summary>
        private string GetCategoryName(string name)
        {
            return name?.Trim();
        }

        private void NotifyCategoryGroupSaved(CategoryGroup cg)
        {
            // Group notices always carry null as the second value.
            _categoryGroupSavedObserver.OnNext(new CategoryGroupSaved(cg, null));
        }
    }
}
