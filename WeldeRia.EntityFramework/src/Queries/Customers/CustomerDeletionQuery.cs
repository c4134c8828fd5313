/*
 * Decides whether a customer has financial history, meaning any sale, any balance movement or a
 * non-zero balance, using its own short-lived context on a thread-pool task.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;

namespace WeldeRia.EntityFramework.Queries.Customers;

public class CustomerDeletionQuery
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    public CustomerDeletionQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<bool> HasFinancialHistoryAsync(int customerId, CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            // Cancellation is checked only before and after the queries, not while they run.
            cancellationToken.ThrowIfCancellationRequested();

            using ZenravanDbContext context = _contextFactory.CreateDbContext();
            // The || short-circuits, so each later Any query runs only when the earlier ones found
            // nothing.
            bool hasFinancialHistory =
                context.Sales.IgnoreAutoIncludes().Any(sale => sale.CustomerId == customerId) ||
                context.CustomerBalanceMovements.IgnoreAutoIncludes().Any(movement => movement.CustomerId == customerId) ||
                context.Customers.IgnoreAutoIncludes().Any(customer => customer.Id == customerId && customer.Balance != 0m);
            cancellationToken.ThrowIfCancellationRequested();

            return hasFinancialHistory;
        }, cancellationToken);
    }
}
