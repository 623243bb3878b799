using System;

namespace Shared.Storage.Categories
{
    public class CategorySaved
    {
        public CategorySaved(Category categoryBeforeSave,
                             Category categoryAfterSave)
        {
            // Rejects a notice with neither side. One missing side is allowed because it marks an
            // insert or a delete.
            if (categoryBeforeSave == null && categoryAfterSave == null)
            {
                throw new ArgumentNullException(nameof(categoryAfterSave));
            }

            CategoryBeforeSave = categoryBeforeSave;
            CategoryAfterSave = categoryAfterSave;
        }

        /// <summary>
        /// Takes the id from the pre-save state when it exists, so a removal still reports the
        /// deleted category's id.
        /// </summary>
        public int CategoryId => CategoryBeforeSave?.CategoryId ?? CategoryAfterSave.CategoryId;

        /// <summary>
        /// Will be null if category has just been added to db.
        /// </summary>
        public Category CategoryBeforeSave { get; }

        /// <summary>
        /// Will be null if category has been removed from db.
        /// </summary>
        public Category CategoryAfterSave { get; }
    }
}
