using System;

namespace Shared.Storage.Categories
{
    public class CategoryGroupSaved
    {
        public CategoryGroupSaved(CategoryGroup categoryGroupBeforeSave,
                                  CategoryGroup categoryGroupAfterSave)
        {
            // At least one side must be present. Before alone means a removal, after alone means
            // an insert, and both means an update.
            if (categoryGroupBeforeSave == null && categoryGroupAfterSave == null)
            {
                throw new ArgumentNullException(nameof(categoryGroupAfterSave));
            }

            CategoryGroupBeforeSave = categoryGroupBeforeSave;
            CategoryGroupAfterSave = categoryGroupAfterSave;
        }

        /// <summary>
        /// Prefers the pre-save key, so a notice still carries the key that was stored before the
        /// change.
        /// </summary>
        public CategoryGroupKey CategoryGroupKey => CategoryGroupBeforeSave?.CategoryGroupKey 
                                                 ?? CategoryGroupAfterSave.CategoryGroupKey;

        /// <summary>
        /// Will be null if category has just been added to db.
        /// </summary>
        public CategoryGroup CategoryGroupBeforeSave { get; }

        /// <summary>
        /// Will be null if category has been removed from db.
        /// </summary>
        public CategoryGroup CategoryGroupAfterSave { get; }
    }
}
