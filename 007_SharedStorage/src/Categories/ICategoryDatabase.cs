/*
 * Declares asynchronous storage operations for categories and their groups: assigning a name to a
 * set of groups, clearing by group key, group lookups by key or by name, listing, updating and
 * deleting by id.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Categories
{
	public interface ICategoryDatabase
	{
		Task<Category> SetCategoryAsync(CategoryGroup[] groups, string name, CancellationToken cancellationToken);

		Task ClearCategoryAsync(CategoryGroupKey[] groupKeys, CancellationToken cancellationToken);

		Task<CategoryGroup[]> GetCategoryGroupsAsync(CategoryGroupKey[] groupKeys, CancellationToken cancellationToken);

		Task<CategoryGroup[]> GetCategoryGroupsAsync(string name, CancellationToken cancellationToken);

		Task<CategoryGroup[]> GetAllCategoryGroupsAsync(CancellationToken cancellationToken);

		Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken);

		Task UpdateCategoryAsync(Category category, CancellationToken cancellationToken);

		Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken);

		/// <summary>
		/// The result is a nullable int, so callers must handle the case where no id comes back.
		/// </summary>
		Task<int?> GetCurrentCategoryIdAsync(CancellationToken cancellationToken);
	}
}
