/*
 * Covers ProductImportQuery: ReadCatalogAsync returns the current products to compare an import
 * against. ApplyAsync carries out a plan by creating its categories, inserting new products and
 * updating existing ones, and returns the counts. A plan that still lists problems is refused with
 * an exception before any row is written.
 */
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Products;
using WeldeRia.EntityFramework.Queries.Products;

namespace WeldeRia.Tests.EntityFramework;

public class ProductImportQueryTests
{
    [Fact]
    public async Task Applying_a_plan_creates_categories_and_products_with_opening_stock_and_updates_the_rest()
    {
        using var db = new TestDb();
        var panes = db.Add(new Category { CategoryName = "Panes" });
        var pan = db.Add(new Product { ProductName = "Pan", UnitPrice = 10, Stock = 4 });
        var query = new ProductImportQuery(db);
        // Pan has no category, so CategoryName reads back null.
        var read = Assert.Single((await query.ReadCatalogAsync(1)).Products);
        Assert.Equal((pan.Id, (string?)null), (read.Id, read.CategoryName));

        var plan = new ProductImportPlan();
        plan.CategoriesToCreate.Add("Bebidas");
        // Lower-case "bebidas" still lands in the Bebidas category created by the same plan.
        plan.NewProducts.Add(new ImportedProduct { Name = "Cola", UnitPrice = 5, Stock = 6, CategoryName = "bebidas", HasCategory = true });
        // Not tracked, so its 3 is stored as stock 0 and no movement is written for it.
        plan.NewProducts.Add(new ImportedProduct { Name = "Corte", UnitPrice = 8, Stock = 3, TracksStock = false });
        // Pan's stock of 4 is left as is, and its category is matched by name to the existing
        // Panes.
        plan.Updates.Add(new ImportedProduct { ExistingId = pan.Id, Name = "Pan", UnitPrice = 12, CategoryName = "Panes", HasCategory = true });

        // The three counts stand for two new products, one update and one created category.
        Assert.Equal(new ProductImportResult(2, 1, 1), await query.ApplyAsync(plan));

        using var context = db.CreateDbContext();
        Assert.Equal([("Pan", 12m, 4m, "Panes"), ("Cola", 5m, 6m, "Bebidas"), ("Corte", 8m, 0m, null)],
            context.Products.OrderBy(x => x.Id).AsEnumerable().Select(x => (x.ProductName, x.UnitPrice, x.Stock, x.Category?.CategoryName)));
        // Only Cola gets an opening movement: Corte isn't tracked and Pan is updated, not created.
        Assert.Equal(("Cola", 6m), context.ProductInventoryMovements.AsEnumerable().Select(m => (m.ProductNameSnapshot, m.StockAfterMovement)).Single());
        Assert.Equal(panes.Id, context.Products.Find(pan.Id)!.CategoryId);
    }

    [Fact]
    public async Task A_plan_with_problems_is_refused_before_anything_is_written()
    {
        using var db = new TestDb();
        var plan = new ProductImportPlan();
        plan.NewProducts.Add(new ImportedProduct { Name = "Cola", UnitPrice = 5 });
        plan.Problems.Add(new ImportProblem(2, "Precio vacío"));

        // ApplyAsync throws InvalidOperationException and Cola is never stored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ProductImportQuery(db).ApplyAsync(plan));
        using var context = db.CreateDbContext();
        Assert.Empty(context.Products);
    }
}
