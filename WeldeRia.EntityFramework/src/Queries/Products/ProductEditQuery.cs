/*
 * Applies a partial edit to a stored product inside one transaction, on a background thread with a
 * context created and disposed per call. The listed properties are copied from a detached edited
 * instance onto a freshly loaded row, StockTracking may add an inventory movement, and both are
 * saved and then committed together.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Products;

namespace WeldeRia.EntityFramework.Queries.Products;

public class ProductEditQuery
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    public ProductEditQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    // One edit is applied in one transaction, so a failed save leaves the product unchanged.
    public async Task SaveAsync(
        int productId, Product edited, IReadOnlyList<string> propertyNames,
        bool tracksStock, decimal startingStock)
    {
        ArgumentNullException.ThrowIfNull(edited);
        ArgumentNullException.ThrowIfNull(propertyNames);

        await Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            using var transaction = context.Database.BeginTransaction();
            var product = context.Products.IgnoreAutoIncludes()
                .FirstOrDefault(p => p.Id == productId);
            if (product is null)
            {
                return; // the product no longer exists; the edit is dropped
            }

            var database = context.Entry(product);
            var incoming = context.Entry(edited);
            // Only the named properties are copied, so every other column keeps its stored value.
            // Each name must be a mapped property of Product, otherwise EF Core throws.
            foreach (var propertyName in propertyNames)
            {
                database.Property(propertyName).CurrentValue = incoming.Property(propertyName).CurrentValue;
            }

            // This runs after the copy, so StockTracking sees the edited product; a null result
            // adds no movement row.
            var movement = StockTracking.Change(product, tracksStock, startingStock, DateTime.UtcNow);
            if (movement != null)
            {
                context.ProductInventoryMovements.Add(movement);
            }

            context.SaveChanges();
            transaction.Commit();
        });
    }
}

public sealed record ProductImportResult(int Created, int Updated, int CategoriesCreated);
