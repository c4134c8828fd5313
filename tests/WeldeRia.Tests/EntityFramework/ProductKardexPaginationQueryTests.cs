/*
 * Checks ProductKardexPaginationQuery against movements written the way the stock dialogs write
 * them: one product's movements page newest first with their product loaded, and the full list
 * spans every product. A start date filters by time, and the product filter matches part of a
 * name. Adjust changes a product's stock and adds the matching movement in one SaveChanges.
 */
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Common;
using WeldeRia.EntityFramework.Queries.ProductKardex;

namespace WeldeRia.Tests.EntityFramework;

public class ProductKardexPaginationQueryTests
{
    [Fact]
    public async Task Stock_added_and_removed_pages_newest_first_per_product_and_date()
    {
        using var db = new TestDb();
        var crud = new CrudService(db);
        await crud.AddProductAndCreateInitialStockMovementAsync(new Product { ProductName = "Pan", Stock = 10 });
        await crud.AddProductAndCreateInitialStockMovementAsync(new Product { ProductName = "Leche", Stock = 4 });
        var pan = (await crud.GetItems<Product>()).Single(p => p.ProductName == "Pan").Id;
        // Pan goes 0 → 10 on opening, 10 → 15 on the increase and 15 → 12 on the decrease.
        Adjust(db, pan, InventoryMovementType.StockIncrease, 5);
        Adjust(db, pan, InventoryMovementType.StockDecrease, 3);
        var query = new ProductKardexPaginationQuery(db);

        var first = await query.GetPagedMovementsAsync(new PaginationInfo(2, 1), new MovementFilter { ProductId = pan });
        // The second page holds only the oldest of the three movements.
        var second = await query.GetPagedMovementsAsync(new PaginationInfo(2, pageNumber: 2), new MovementFilter { ProductId = pan });

        Assert.Equal((3, 2), (first.TotalItems, first.TotalPages));
        Assert.Equal([(15m, 12m), (10m, 15m), (0m, 10m)],
            first.Data.Concat(second.Data).Select(m => (m.StockSnapshot, m.StockAfterMovement)));
        Assert.Equal("Pan", first.Data[0].Product!.ProductName);
        // Four: Pan's three plus Leche's opening.
        Assert.Equal(4, (await query.GetAllMovementsAsync()).Count);
        // A start one minute ahead leaves out every movement just written.
        Assert.Empty(await query.GetAllMovementsAsync(new MovementFilter { StartDate = DateTime.UtcNow.AddMinutes(1) }));
        // "ech" matches inside "Leche".
        Assert.Equal("Leche", Assert.Single(await query.ProductFilterQuery("ech")).ProductName);
    }

    // What the add and remove stock dialogs write: the new stock and its movement together.
    private static void Adjust(TestDb db, int productId, InventoryMovementType type, decimal quantity)
    {
        using var context = db.CreateDbContext();
        var product = context.Products.Find(productId)!;
        // The stock before the change is kept for StockSnapshot.
        var before = product.Stock;
        // A decrease subtracts the quantity, which stays positive on the movement.
        product.Stock += type == InventoryMovementType.StockIncrease ? quantity : -quantity;
        context.ProductInventoryMovements.Add(new ProductInventoryMovement
        {
            ProductId = productId, MovementType = type, Quantity = quantity, MovementDateTime = DateTime.UtcNow,
            StockSnapshot = before, StockAfterMovement = product.Stock, ProductNameSnapshot = product.ProductName,
        });
        // Stock and movement are saved together, so neither is stored without the other.
        context.SaveChanges();
    }
}
