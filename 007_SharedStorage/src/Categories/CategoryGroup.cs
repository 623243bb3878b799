/*
 * Holds an immutable category group. New groups start with CategoryId 0 and no Timestamp, groups
 * loaded from a CategoryGroupDto rebuild their key from its TimelineType and KeyHash, and
 * SetCategory is the only way to attach an id, by returning a copy.
 */
using System;
using Shared.Storage.Reporting;
using CyveTor.Storage;

namespace Shared.Storage.Categories
{
    public class CategoryGroup
    {
        public CategoryGroup(int categoryId, 
                             CategoryGroupKey categoryGroupKey,
                             string key, 
                             string name, 
                             ReportGroupType groupType, 
                             RandomSequence timestamp,
                             DateTime updatedUtcTime)
        {
            CategoryId = categoryId;
            CategoryGroupKey = categoryGroupKey;
            Key = key;
            Name = name;
            GroupType = groupType;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        public int CategoryId { get; }

        public CategoryGroupKey CategoryGroupKey { get;  }

        public string Key { get; }

        public string Name { get; }

        public ReportGroupType GroupType { get; }

        public RandomSequence Timestamp { get; }

        public DateTime UpdatedUtcTime { get; }

        public static CategoryGroup CreateNew(CategoryGroupKey categoryGroupKey,
                                              string key,
                                              string name,
                                              ReportGroupType groupType)
        {
            // UpdatedUtcTime is taken from the clock at creation, while the id stays 0 and the
            // Timestamp null until a saved version is built from stored data.
            return new CategoryGroup(0, categoryGroupKey, key, name, groupType, null, DateTime.UtcNow);
        }

        public static CategoryGroup CreateFromDto(CategoryGroupDto dto)
        {
            // The int-to-enum cast does no range check, so a stored GroupType with no matching
            // ReportGroupType member still loads as that raw number.
            return new CategoryGroup(dto.CategoryId,
                                     new CategoryGroupKey(dto.TimelineType, dto.KeyHash),
                                     dto.Key, 
                                     dto.Name,
                                     (ReportGroupType) dto.GroupType,
                                     RandomSequence.Parse(dto.Timestamp),
                                     dto.UpdatedUtcTime);
        }

        /// <summary>
        /// Returns a new instance and leaves this one unchanged; every other value, Timestamp and
        /// UpdatedUtcTime included, is copied as is.
        /// </summary>
        public CategoryGroup SetCategory(int categoryId)
        {
            return new CategoryGroup(categoryId, CategoryGroupKey, Key, Name, GroupType, Timestamp, UpdatedUtcTime);
        }
    }
}
