using System;
using CyveTor.Storage;

namespace Shared.Storage.Categories
{
    public class CategoryGroupDto
    {
        /// <summary>
        /// This is a database id of a category. It should be treated as the implementation detail.
        /// </summary>
        public int CategoryId { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Store as a number so that database doesn't need knowledge about Shared.Storage.Reporting.ReportGroupType.
        /// For instance, this way it won't need the FK.
        /// </summary>
        public int GroupType { get; set; }

        public string TimelineType { get; set; }

        public string KeyHash { get; set; }

        public string Timestamp { get; set; }

        public DateTime UpdatedUtcTime { get; set; }

        /// <summary>
        /// cg must not be null and neither may its CategoryGroupKey, or this throws. The key is
        /// split into two columns here and joined again in CategoryGroup.CreateFromDto.
        /// </summary>
        public static CategoryGroupDto CreateFromCategoryGroup(CategoryGroup cg)
        {
            return new CategoryGroupDto
            {
                CategoryId = cg.CategoryId,
                Key = cg.Key,
                Name = cg.Name,
                GroupType = (byte) cg.GroupType,
                TimelineType = cg.CategoryGroupKey.TimelineType,
                KeyHash = cg.CategoryGroupKey.GroupKeyHash,
                Timestamp = cg.Timestamp?.Format(),
                UpdatedUtcTime = cg.UpdatedUtcTime
            };
        }
    }
}
