namespace Oblatix.ManicTime.Server.Categories;

public interface ICategoryDatabase
{
    Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken = default);

    /// <summary>The groups in the folder of that name (none when there is no such folder).</summary>
    Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken);

    /// <summary>Puts the groups in the folder of that name, made when missing, and takes them out of any other.</summary>
    Task<Category> SetCategoryAsync(CategoryGroup[] groups, string categoryName, CancellationToken cancellationToken = default);

    /// <summary>Takes the groups out of their folders.</summary>
    Task ClearCategoryAsync(CategoryGroupKey[] keys, CancellationToken cancellationToken = default);

    Task UpdateCategoryAsync(Category category, CancellationToken cancellationToken = default);

    Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken = default);
}
