/*
 * Runs two read-only product reports, each on a context that the injected factory creates for the
 * call and disposes when it returns. One ranks products by how many distinct sales include them,
 * and the other lists stock-tracking products with the least stock. Both return an empty list
 * without touching the database when the requested count is zero or negative. Otherwise they run
 * the synchronous query on the thread pool and check the token before and after it. Rows are
 * projected in the query and mapped to ProductSalesCount or ProductStockLevel in memory.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;

namespace WeldeRia.EntityFramework.Queries.Products;

public class ProductInsightsQuery
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    public ProductInsightsQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Each sale counts once per product even with several lines for it, so a sale holding two
    /// lines of product 5 adds 1 to product 5, not 2.
    /// </summary>
    public async Task<List<ProductSalesCount>> GetBestSellersAsync(int maximumResults, CancellationToken cancellationToken = default)
    {
        if (maximumResults <= 0)
        {
            return new List<ProductSalesCount>();
        }

        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var context = _contextFactory.CreateDbContext();

            // Details without a product are dropped, as are all lines of any sale that has a
            // completing return. Grouping by id alone keeps a renamed product in one row, shown
            // under its current name.
            var results = context.SaleDetails
                .AsNoTracking()
                .Where(detail => detail.ProductId != null)
                .Where(detail => !context.SaleReturns.Any(r => r.SaleId == detail.SaleId && r.CompletesSale))
                .GroupBy(detail => detail.ProductId)
                .Select(group => new
                {
                    ProductId = group.Key,
                    ProductName = context.Products.Where(p => p.Id == group.Key).Select(p => p.ProductName).First(),
                    SalesCount = group
                        .Select(detail => detail.SaleId)
                        .Distinct()
                        .Count()
                })
                .OrderByDescending(row => row.SalesCount)
                .ThenBy(row => row.ProductName)
                .Take(maximumResults)
                .ToList();

            // A cancellation requested while the query runs is only noticed here, after it has
            // finished, and the loaded rows are then discarded.
            cancellationToken.ThrowIfCancellationRequested();

            // The null-forgiving Value relies on the earlier ProductId != null filter.
            return results.Select(row => new ProductSalesCount(row.ProductId!.Value, row.ProductName, row.SalesCount)).ToList();
        }, cancellationToken);
    }

    public async Task<List<ProductStockLevel>> GetLowestStockAsync(int maximumResults, CancellationToken cancellationToken = default)
    {
        if (maximumResults <= 0)
        {
            return new List<ProductStockLevel>();
        }

        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var context = _contextFactory.CreateDbContext();

            // Stock is cast to double only for ordering, while the returned Stock keeps its
            // decimal value, and equal stock falls back to name order.
            var query = context.Products
                .IgnoreAutoIncludes()
                .AsNoTracking()
                .Where(product => product.TracksStock)
                .OrderBy(product => (double)product.Stock)
                .ThenBy(product => product.ProductName);

            var results = query
                .Select(product => new
                {
                    product.Id,
                    product.ProductName,
                    product.Stock,
                    product.SoldBy
                })
                .Take(maximumResults)
                .ToList();

            cancellationToken.ThrowIfCancellationRequested();

            return results
                .Select(row => new ProductStockLevel(row.Id, row.ProductName, row.Stock, row.SoldBy))
                .ToList();
        }, cancellationToken);
    }
}
