/*
 * Tests ProductEditQuery.SaveAsync: only the listed properties are copied onto the stored product,
 * and turning stock tracking on sets the given stock and writes its opening movement. A barcode
 * clash throws and keeps no part of that edit.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Queries.Products;

namespace WeldeRia.Tests.EntityFramework;

public class ProductEditQueryTests
{
    [Fact]
    public async Task An_edit_writes_only_its_fields_and_starts_counting_stock_or_leaves_everything_when_the_barcode_clashes()
    {
        using var db = new TestDb();
        db.Add(new Product { ProductName = "Leche", Barcode = "777" });
        var pan = db.Add(new Product { ProductName = "Pan", UnitPrice = 10, CostPrice = 4, TracksStock = false });
        var query = new ProductEditQuery(db);

        // Only ProductName and UnitPrice are written, so CostPrice stays 4; true and 8 turn
        // tracking on with a stock of 8.
        await query.SaveAsync(pan.Id, new Product { ProductName = "Pan de molde", UnitPrice = 12 }, ["ProductName", "UnitPrice"], true, 8);
        // Leche already owns 777, so this edit fails and the name stays "Pan de molde".
        await Assert.ThrowsAsync<DbUpdateException>(() =>
            query.SaveAsync(pan.Id, new Product { ProductName = "Bollo", Barcode = "777" }, ["ProductName", "Barcode"], false, 0));

        using var context = db.CreateDbContext();
        var saved = context.Products.Find(pan.Id)!;
        Assert.Equal(("Pan de molde", 12m, 4m, true, 8m), (saved.ProductName, saved.UnitPrice, saved.CostPrice, saved.TracksStock, saved.Stock));
        Assert.Equal((InventoryMovementType.InitialStock, 8m), context.ProductInventoryMovements.AsEnumerable().Select(m => (m.MovementType, m.StockAfterMovement)).Single());
    }
}
