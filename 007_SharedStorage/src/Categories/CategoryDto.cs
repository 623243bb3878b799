/*
 * Converts between a Category and a flat form whose Timestamp is a string: CreateCategory parses
 * that string back into a RandomSequence, and CreateFromCategory formats it, giving a null DTO for
 * a null category and a null Timestamp when the category has none.
 */
using System;
using CyveTor.Storage;

namespace Shared.Storage.Categories
{
    public class CategoryDto
    {
        public int CategoryId { get; set; }
        public string Name { get;  set; }
        public string Timestamp { get; set; }
        public DateTime UpdatedUtcTime { get; set; }

        public Category CreateCategory()
        {
            return new Category(CategoryId, Name, RandomSequence.Parse(Timestamp), UpdatedUtcTime);
        }

        public static CategoryDto CreateFromCategory(Category category)
        {
            return category == null
                       ? null
                       : new CategoryDto {CategoryId = category.CategoryId, 
                                          Name = category.Name,
                                          Timestamp = category.Timestamp?.Format(),
                                          UpdatedUtcTime = category.UpdatedUtcTime};
        }
    }
}
