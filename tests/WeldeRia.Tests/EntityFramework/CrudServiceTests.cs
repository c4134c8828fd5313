/*
 * Checks CrudService against a migrated in-memory SQLite database: adding a product or customer
 * writes an opening movement only when there is stock or balance to open with, and a category goes
 * through add, rename and delete. Each test writes through the service and then reads back through
 * a fresh context from TestDb, so the assertions see what was stored.
 */
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.Categories;

namespace WeldeRia.Tests.EntityFramework;

public class CrudServiceTests
{
    [Fact]
    public async Task A_new_product_and_customer_open_with_their_movements_only_when_there_is_something_to_open()
    {
        using var db = new TestDb();
        var crud = new CrudService(db);

        await crud.AddProductAndCreateInitialStockMovementAsync(new Product { ProductName = "Pan", Stock = 12 });
        // Neither this product (no stock, not tracked) nor Luis (no balance) gets a movement, so
        // Single below proves only Pan and Ana do.
        await crud.AddProductAndCreateInitialStockMovementAsync(new Product { ProductName = "Corte", Stock = 0, TracksStock = false });
        await crud.AddCustomerAndCreateInitialBalanceMovementAsync(new Customer { CustomerName = "Ana", Balance = 40 });
        await crud.AddCustomerAndCreateInitialBalanceMovementAsync(new Customer { CustomerName = "Luis" });

        using var context = db.CreateDbContext();
        var stock = Assert.Single(context.ProductInventoryMovements);
        // The opening movement runs from 0 to the entered 12.
        Assert.Equal(("Pan", InventoryMovementType.InitialStock, 0m, 12m), (stock.ProductNameSnapshot, stock.MovementType, stock.StockSnapshot, stock.StockAfterMovement));
        var balance = Assert.Single(context.CustomerBalanceMovements);
        Assert.Equal(("Ana", CustomerBalanceMovementType.InitialBalance, 0m, 40m), (balance.CustomerNameSnapshot, balance.MovementType, balance.BalanceBefore, balance.BalanceAfter));
    }

    [Fact]
    public async Task A_category_is_added_renamed_and_deleted_leaving_its_products_without_one()
    {
        using var db = new TestDb();
        var crud = new CrudService(db);
        await crud.AddItemAsync(new Category { CategoryName = "Panes" });
        var id = (await crud.GetItems<Category>()).Single().Id;
        // The product is stored directly rather than through the service, so the list query's
        // count of 1 comes from the database.
        db.Add(new Product { ProductName = "Pan", CategoryId = id });

        await crud.EditItemAsync(id, new Category { Id = id, CategoryName = "Panadería" });
        Assert.Equal(new CategoryListEntry(id, "Panadería", 1), Assert.Single(await new CategoryListQuery(db).GetAllAsync()));

        await crud.DeleteItem<Category>(id);
        Assert.Empty(await crud.GetItems<Category>());
        // Deleting the category keeps the product and clears its CategoryId to null.
        Assert.Null(Assert.Single(await crud.GetItems<Product>()).CategoryId);
    }
}
