using System;
using CyveTor.Storage;

namespace Shared.Storage.Categories
{
    /// <summary>
    /// Immutable. SetName returns a new instance.
    /// </summary>
    public class Category
    {
        public Category(int categoryId, string name, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            CategoryId = categoryId;
            Name = name;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        public int CategoryId { get; }

        public string Name { get; }

        public RandomSequence Timestamp { get; }

        public DateTime UpdatedUtcTime { get; }

        public Category SetName(string name)
        {
            return new Category(CategoryId, name, Timestamp, UpdatedUtcTime);
        }
    }
}
