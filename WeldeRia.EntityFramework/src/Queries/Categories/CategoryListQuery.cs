using Microsoft.EntityFrameworkCore;

namespace WeldeRia.EntityFramework.Queries.Categories;

/// <summary>
/// Read model for a row of the category list.
/// </summary>
public sealed record CategoryListEntry(int Id, string CategoryName, int ProductCount);

/// <summary>
/// Retrieves all product categories for the category list view.
/// </summary>
public class CategoryListQuery
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    public CategoryListQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Gets all categories ordered so the newest category appears first in the list.
    /// </summary>
    public async Task<List<CategoryListEntry>> GetAllAsync()
    {
        // Run on a worker thread because the query itself is synchronous.
        return await Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();

            // The product count is part of the projection, so it is computed in the same query
            // instead of loading products.
            return context.Categories
                .OrderByDescending(category => category.Id)
                .Select(category => new CategoryListEntry(
                    category.Id,
                    category.CategoryName,
                    category.Products.Count))
                .ToList();
        });
    }
}
