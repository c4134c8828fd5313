/*
 * Provides generic create, read, update and delete operations for any entity type, plus two
 * composite inserts that write a product or customer together with its first inventory or balance
 * movement. Every method asks the factory for a new context and disposes it on return, so no
 * tracked entities or change state carry over between calls. Lookups by ID go through FindAsync,
 * and a missing row makes the edit and delete methods return without saving or throwing.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;

namespace WeldeRia.EntityFramework;

public class CrudService
{
    /// <summary>
    /// Only the factory is shared; each call owns the context it creates.
    /// </summary>
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    public CrudService(IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task AddItemAsync<TModel>(TModel item) where TModel : class
    {
        using var context = _contextFactory.CreateDbContext();
        await context.Set<TModel>().AddAsync(item);
        await context.SaveChangesAsync();
    }

    public async Task EditItemAsync<TModel>(int idToEdit, TModel updatedItem) where TModel : class
    {
        using var context = _contextFactory.CreateDbContext();
        // FindAsync matches on the primary key, so the entity's key must be a single value
        // comparable to an int.
        var existingRow = await context.Set<TModel>().FindAsync(idToEdit);
        if (existingRow != null)
        {
            // SetValues copies every scalar property of updatedItem onto the tracked row, so
            // properties the caller left at their defaults overwrite stored values too.
            context.Entry(existingRow).CurrentValues.SetValues(updatedItem);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Updates ONLY the listed columns of the row with the given ID, copying those values
    /// from <paramref name="updatedItem"/>. Every other column of the existing row is left
    /// untouched. Prefer this over <see cref="EditItemAsync{TModel}"/> when a form owns only
    /// some fields — it can never overwrite a field the form doesn't know about.
    /// </summary>
    public async Task EditItemFieldsAsync<TModel>(int idToEdit, TModel updatedItem, params string[] propertyNames)
        where TModel : class
    {
        ArgumentNullException.ThrowIfNull(updatedItem);
        ArgumentNullException.ThrowIfNull(propertyNames);

        using var context = _contextFactory.CreateDbContext();
        var existingRow = await context.Set<TModel>().FindAsync(idToEdit);
        if (existingRow == null) return;

        var existingEntry = context.Entry(existingRow);
        // updatedItem is only read through this entry; a name that is not a property of TModel
        // makes Property throw before anything is saved, and an empty list saves nothing.
        var updatedEntry = context.Entry(updatedItem);
        foreach (var name in propertyNames)
            existingEntry.Property(name).CurrentValue = updatedEntry.Property(name).CurrentValue;

        await context.SaveChangesAsync();
    }

    public async Task<List<TModel>> GetItems<TModel>() where TModel : class
    {
        // ToList is synchronous, so it runs on the thread pool; the whole table is loaded with no
        // filter.
        return await Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            return context.Set<TModel>().ToList();
        });
    }

    public async Task DeleteItem<TModel>(int idToDelete) where TModel : class
    {
        using var context = _contextFactory.CreateDbContext();
        var existingRow = await context.Set<TModel>().FindAsync(idToDelete);
        if (existingRow != null)
        {
            context.Set<TModel>().Remove(existingRow);
            await context.SaveChangesAsync();
        }
    }

    public async Task AddProductAndCreateInitialStockMovementAsync(Product product)
    {
        await Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            // The transaction groups the entity row and its movement row; if anything throws
            // before Commit, disposing the uncommitted transaction rolls both back.
            using var transaction = context.Database.BeginTransaction();
            
            context.Products.Add(product);
            context.SaveChanges(); // Save to get the ID
            
            // Only track movements for products that track stock
            if (!product.TracksStock)
            {
                // Products that do not track stock are committed with no movement row.
                transaction.Commit();
                return;
            }
            
            // For a new product with Stock 12 this records Quantity 12, StockSnapshot 0 and
            // StockAfterMovement 12.
            var movement = new ProductInventoryMovement
            {
                ProductId = product.Id,
                MovementType = InventoryMovementType.InitialStock,
                Quantity = product.Stock,
                MovementDateTime = DateTime.UtcNow,
                StockSnapshot = 0,
                StockAfterMovement = product.Stock,
                Reason = "Stock Inicial",
                ProductNameSnapshot = product.ProductName
            };
            context.ProductInventoryMovements.Add(movement);
            context.SaveChanges();
            
            transaction.Commit();
        });
    }
    
    public async Task AddCustomerAndCreateInitialBalanceMovementAsync(Customer customer)
    {
        await Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            using var transaction = context.Database.BeginTransaction();
            
            context.Customers.Add(customer);
            context.SaveChanges(); // Save to get the ID
            
            // A zero balance writes no movement; a balance of -50 is recorded as Amount -50,
            // BalanceBefore 0, BalanceAfter -50.
            if (customer.Balance != 0)
            {
                var movement = new CustomerBalanceMovement
                {
                    CustomerId = customer.Id,
                    CustomerNameSnapshot = customer.CustomerName,
                    MovementType = CustomerBalanceMovementType.InitialBalance,
                    Amount = customer.Balance, // Positive to indicate deposit
                    MovementDateTime = DateTime.UtcNow,
                    BalanceBefore = 0,
                    BalanceAfter = customer.Balance
                };
                context.CustomerBalanceMovements.Add(movement);
                context.SaveChanges();
            }
            
            // Commits on both paths, with or without the movement row.
            transaction.Commit();
        });
    }
}
