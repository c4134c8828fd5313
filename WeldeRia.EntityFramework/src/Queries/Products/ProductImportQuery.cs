/*
 * Reads the product catalogue and category names for an import review, and applies a checked
 * ProductImportPlan to the database. Each method runs on a thread-pool thread through Task.Run and
 * opens its own context from the factory. ApplyAsync works in one transaction: it resolves
 * categories first, saves new products so they get ids, logs their opening stock, then loads and
 * edits only the existing rows the plan changes.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;
using WeldeRia.Domain.Products;

namespace WeldeRia.EntityFramework.Queries.Products;

public class ProductImportQuery
{
    /// <summary>
    /// A new context is created per call, so calls share no change tracker.
    /// </summary>
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    public ProductImportQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>The whole catalogue for the review grid plus every definition that exists today, in two queries.</summary>
    public async Task<(List<ImportExistingProduct> Products, List<string> CategoryNames)> ReadCatalogAsync(int catalogueMinimum)
        => await Task.Run(() =>
        {
            // The context is disposed when the lambda ends, which is why both queries are
            // materialized with ToList inside it.
            using var context = _contextFactory.CreateDbContext();

            // A tracked query would add every product to the change tracker only to detach them all a moment later.
            var products = context.Products
                .IgnoreAutoIncludes()
                .AsNoTracking()
                .Select(p => new
                {
                    p.Id, p.ProductName, p.Barcode, p.SoldBy, p.Stock, p.UnitPrice, p.WholesalePrice,
                    p.WholesaleMinQuantity, p.CostPrice, CategoryName = p.Category == null ? null : p.Category.CategoryName,
                    p.Status, p.TracksStock,
                })
                .AsEnumerable()
                .Select(p => new ImportExistingProduct(p.Id, p.ProductName, p.Barcode, p.SoldBy, p.Stock)
                {
                    UnitPrice = p.UnitPrice,
                    WholesalePrice = p.WholesalePrice,
                    WholesaleMinimum = SalePricing.WholesaleMinimumOf(p.WholesalePrice, p.WholesaleMinQuantity, p.SoldBy, catalogueMinimum),
                    CostPrice = p.CostPrice,
                    CategoryName = p.CategoryName,
                    IsActive = p.Status,
                    TracksStock = p.TracksStock,
                })
                .ToList();

            var categories = context.Categories.IgnoreAutoIncludes().AsNoTracking().Select(c => c.CategoryName).ToList();

            return (products, categories);
        });

    /// <summary>Applies the planned import in one transaction and reports what was created and updated.</summary>
    public async Task<ProductImportResult> ApplyAsync(ProductImportPlan plan)
    {
        // This check runs before any context or transaction is opened, so a rejected plan leaves
        // the database untouched.
        if (!plan.CanImport)
        {
            throw new InvalidOperationException("The plan has problems and cannot be imported.");
        }

        return await Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            // All three SaveChanges calls run inside this transaction; if anything throws before
            // Commit, the using disposes it uncommitted and none of the writes are kept.
            using var transaction = context.Database.BeginTransaction();

            // Definitions: the ones that already exist, then the ones the plan asks for, keyed by their normalized names for the look-ups below.
            var categories = new Dictionary<string, Category>();
            foreach (var category in context.Categories.IgnoreAutoIncludes())
            {
                // TryAdd keeps the first existing category when two names normalize to the same
                // key, while the indexer below lets a newly created category replace it.
                categories.TryAdd(ProductImport.Normalize(category.CategoryName), category);
            }
            foreach (var name in plan.CategoriesToCreate)
            {
                var category = new Category { CategoryName = name };
                context.Categories.Add(category);
                categories[ProductImport.Normalize(name)] = category;
            }

            // Saving here gives the new categories their ids, which CategoryId reads when products
            // are built and updated below.
            context.SaveChanges();

            // The stock an imported product starts from is logged the way a manual product's opening stock is.
            var movementDate = DateTime.UtcNow;

            var created = new List<Product>();
            foreach (var draft in plan.NewProducts)
            {
                // A missing flag means the product tracks stock; a product that does not track
                // stock always starts at 0 whatever the draft says.
                var tracksStock = draft.TracksStock ?? true;
                // The wholesale minimum is kept only with a positive wholesale price: a draft with
                // no wholesale price gets price 0 and a null minimum.
                var product = new Product
                {
                    ProductName = draft.Name,
                    Barcode = draft.Barcode,
                    UnitPrice = draft.UnitPrice,
                    WholesalePrice = draft.WholesalePrice ?? 0m,
                    WholesaleMinQuantity = (draft.WholesalePrice ?? 0m) > 0 ? draft.WholesaleMinimum : null,
                    CostPrice = draft.CostPrice ?? 0m,
                    Stock = tracksStock ? draft.Stock ?? 0m : 0m,
                    TracksStock = tracksStock,
                    SoldBy = draft.SoldBy ?? default,
                    CategoryId = CategoryId(draft.CategoryName),
                    Status = draft.IsActive ?? true,
                };
                context.Products.Add(product);
                created.Add(product);
            }

            // This save assigns product ids, which the movements below need.
            context.SaveChanges();

            // For a product created with stock 12 the movement records quantity 12, from 0 to 12;
            // these rows are written by the last SaveChanges.
            foreach (var product in created.Where(p => p.TracksStock))
            {
                context.ProductInventoryMovements.Add(new ProductInventoryMovement
                {
                    ProductId = product.Id,
                    MovementType = InventoryMovementType.InitialStock,
                    Quantity = product.Stock,
                    MovementDateTime = movementDate,
                    StockSnapshot = 0m,
                    StockAfterMovement = product.Stock,
                    Reason = "Stock Inicial",
                    ProductNameSnapshot = product.ProductName,
                });
            }

            // Only the rows that actually change are loaded and updated.
            var updates = plan.Updates.Where(u => u.HasChanges).ToList();
            // An update with changes is expected to carry ExistingId; reading Value on a null one
            // throws InvalidOperationException.
            var ids = updates.Select(u => u.ExistingId!.Value).ToList();
            // The rows are loaded tracked in one query, so the edits below are saved by the final
            // SaveChanges.
            var products = context.Products.IgnoreAutoIncludes().Where(p => ids.Contains(p.Id)).ToDictionary(p => p.Id);

            foreach (var update in updates)
            {
                // Ids no longer in the database are skipped and not counted in the result.
                if (!products.TryGetValue(update.ExistingId!.Value, out var product))
                {
                    continue;
                }

                product.ProductName = update.Name;

                // Null fields mean leave the value as it is; name and unit price are always
                // overwritten.
                if (update.Barcode is not null)
                {
                    product.Barcode = update.Barcode;
                }

                product.UnitPrice = update.UnitPrice;

                if (update.WholesalePrice is { } wp)
                {
                    product.WholesalePrice = wp;
                }

                if (update.HasWholesaleMinimum)
                {
                    // This reads the product's wholesale price after the assignment above, so a
                    // wholesale price set by this same update decides whether the minimum is kept.
                    product.WholesaleMinQuantity = product.WholesalePrice > 0 ? update.WholesaleMinimum : null;
                }

                if (update.CostPrice is { } cp)
                {
                    product.CostPrice = cp;
                }

                if (update.SoldBy is { } soldBy)
                {
                    product.SoldBy = soldBy;
                }

                if (update.HasCategory)
                {
                    // HasCategory separates clearing the category (a null name) from leaving it
                    // unchanged.
                    product.CategoryId = CategoryId(update.CategoryName);
                }

                if (update.IsActive is { } active)
                {
                    product.Status = active;
                }

                if (update.TracksStock is { } tracks)
                {
                    // A stock value left out counts as 0, and a movement is added only when Change
                    // returns one.
                    var movement = StockTracking.Change(product, tracks, update.Stock ?? 0m, movementDate);
                    if (movement is not null)
                    {
                        context.ProductInventoryMovements.Add(movement);
                    }
                }
            }

            context.SaveChanges();

            transaction.Commit();

            // The updated count is the number of rows found, not the number of updates planned.
            return new ProductImportResult(created.Count, products.Count, plan.CategoriesToCreate.Count);

            // A null name means no category; a name that neither existed nor was created makes the
            // dictionary indexer throw KeyNotFoundException.
            int? CategoryId(string? name) => name is null ? null : categories[ProductImport.Normalize(name)].Id;
        });
    }
}
