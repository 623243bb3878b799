/*
 * Bundles one batch of category report changes, stamped with a RandomSequence value: create,
 * update and delete sets for categories and for category groups.
 */
using CyveTor.Storage;

namespace Shared.Storage.Reporting.CategoryReporting
{
    public class CategoryReportUpdate
    {
        /// <summary>
        /// Creations and updates carry whole ReportCategory or ReportCategoryGroup objects, while
        /// deletions name only an int for categories and a string for groups.
        /// </summary>
        public CategoryReportUpdate(
            RandomSequence timestamp,
            ReportCategory[] createCategories,
            ReportCategory[] updateCategories,
            int[] deleteCategories,
            ReportCategoryGroup[] createCategoryGroups,
            ReportCategoryGroup[] updateCategoryGroups,
            string[] deleteCategoryGroups)
        {
            // Nothing here checks that an entry appears in just one of the sets or that the arrays
            // are non-null.
            Timestamp = timestamp;
            CreateCategories = createCategories;
            UpdateCategories = updateCategories;
            DeleteCategories = deleteCategories;
            CreateCategoryGroups = createCategoryGroups;
            UpdateCategoryGroups = updateCategoryGroups;
            DeleteCategoryGroups = deleteCategoryGroups;
        }

        public RandomSequence Timestamp { get; }

        public ReportCategory[] CreateCategories { get; }

        public ReportCategory[] UpdateCategories { get; }

        public int[] DeleteCategories { get; }
        
        public ReportCategoryGroup[] CreateCategoryGroups { get; }

        public ReportCategoryGroup[] UpdateCategoryGroups { get; }

        public string[] DeleteCategoryGroups { get; }
    }
}
