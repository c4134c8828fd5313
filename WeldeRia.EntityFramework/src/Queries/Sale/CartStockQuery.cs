using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Sales;

namespace WeldeRia.EntityFramework.Queries.Sale;

/// <summary>
/// The live stock figure for the products on a sale, read when a cart is opened: a sale sold
/// while the screen was open would otherwise be gone from the count the next time the cart is shown,
/// or an out-of-stock product still offered for sale.
/// </summary>
public class CartStockQuery
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    public CartStockQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    // Only the columns a sale cart prices from, projected, with the model's automatic
    // includes turned off. Keyed by product id.
    public async Task<Dictionary<int, CartProductSnapshot>> GetProductsAsync(
        IReadOnlyList<int> productIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(productIds);

        // An empty list returns an empty dictionary without opening a context.
        if (productIds.Count == 0)
        {
            return new Dictionary<int, CartProductSnapshot>();
        }

        return await Task.Run(() =>
        {
            // Checked once before the read and once after, since the query itself does not take
            // the token.
            cancellationToken.ThrowIfCancellationRequested();

            // The ids are copied into a list before the query so the Contains filter can be
            // translated into SQL.
            var ids = productIds.ToList();

            using var context = _contextFactory.CreateDbContext();
            var read = context.Products.AsNoTracking().IgnoreAutoIncludes()
                .Where(product => ids.Contains(product.Id))
                .Select(product => new CartProductSnapshot(
                    product.Id, product.ProductName, product.UnitPrice,
                    product.WholesalePrice, product.Stock, product.Status,
                    product.SoldBy, product.WholesaleMinQuantity, product.TracksStock))
                .ToDictionary(product => product.ProductId);

            cancellationToken.ThrowIfCancellationRequested();
            return read;
        }, cancellationToken);
    }
}
