using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework;

namespace WeldeRia.Tests.EntityFramework;

/// <summary>
/// An in-memory SQLite database with the migrations applied, kept open for one test, handing out
/// contexts the way the app's factory does.
/// </summary>
public sealed class TestDb : IDbContextFactory<ZenravanDbContext>, IDisposable
{
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly DbContextOptions<ZenravanDbContext> _options;

    public TestDb()
    {
        _connection.Open();
        _options = new DbContextOptionsBuilder<ZenravanDbContext>()
            .UseSqlite(_connection, o => o.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery))
            .Options;
        using var context = CreateDbContext();
        context.Database.Migrate();
    }

    public ZenravanDbContext CreateDbContext() => new(_options);

    /// <summary>Saves the rows and hands back the first, with its id.</summary>
    public T Add<T>(T row, params object[] more) where T : class
    {
        using var context = CreateDbContext();
        context.Add(row);
        context.AddRange(more);
        context.SaveChanges();
        return row;
    }

    /// <summary>A one-line sale paid with one payment of its total.</summary>
    public Sale Sale(int number, decimal total, DateTime? atUtc = null, int? customerId = null, int? userId = null,
        int? sessionId = null, int? productId = null, string method = PaymentMethods.Cash, decimal quantity = 1)
    {
        var sale = new Sale
        {
            Number = number, PaymentMethod = method, SaleDateTime = atUtc ?? DateTime.UtcNow, CustomerId = customerId,
            CustomerNameSnapshot = customerId is null ? null : "Ana", UserId = userId, CashSessionId = sessionId,
        };
        sale.SaleDetails.Add(new SaleDetail
        {
            ProductId = productId, ProductName = "Pan", Price = total / quantity, Quantity = quantity,
            LineTotal = total, UnitCost = total / quantity / 2,
        });
        sale.Payments.Add(new SalePayment { PaymentMethod = method, Amount = total });
        return Add(sale);
    }

    public void Dispose() => _connection.Dispose();
}
