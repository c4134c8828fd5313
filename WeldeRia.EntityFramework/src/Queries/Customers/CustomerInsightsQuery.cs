using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace WeldeRia.EntityFramework.Queries.Customers
{
    //-----------------------------------------
    // One row of GetTopBuyersAsync: the customer and how many stored invoices
    // they have, highest first.
    //---------------------------------------------
    public readonly record struct CustomerPurchaseCount(int CustomerId, string CustomerName, int Purchases);

    /// <summary>
    /// Each call opens its own short-lived context from the factory, so one instance can serve
    /// concurrent callers.
    /// </summary>
    public class CustomerInsightsQuery
    {
        private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

        public CustomerInsightsQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        // Customers with the most stored invoices, highest first (ties broken by
        // name). Invoices with a return that completes the sale are not counted.
        // Names and ids are projected into a plain anonymous row so no tracked
        // entities are loaded for the join or the count.
        public async Task<List<CustomerPurchaseCount>> GetTopBuyersAsync(int maximumResults, CancellationToken cancellationToken = default)
        {
            // A zero or negative limit returns an empty list without opening a context, so Take
            // never sees a non-positive count.
            if (maximumResults <= 0)
                return new List<CustomerPurchaseCount>();

            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                using ZenravanDbContext context = _contextFactory.CreateDbContext();
                // The count is a correlated subquery per customer, so customers with no kept
                // invoices still appear with zero purchases; only returns with CompletesSale set
                // remove an invoice from the count.
                var topBuyers = context.Customers
                    .AsNoTracking()
                    .IgnoreAutoIncludes()
                    .Select(customer => new
                    {
                        customer.Id,
                        customer.CustomerName,
                        Purchases = context.Sales.Count(sale => sale.CustomerId == customer.Id && !context.SaleReturns.Any(r => r.SaleId == sale.Id && r.CompletesSale))
                    })
                    .OrderByDescending(row => row.Purchases)
                    .ThenBy(row => row.CustomerName)
                    .Take(maximumResults)
                    .ToList();

                // Checked again after the query so a cancellation requested while the list was
                // being read is not lost.
                cancellationToken.ThrowIfCancellationRequested();
                return topBuyers.Select(row => new CustomerPurchaseCount(row.Id, row.CustomerName, row.Purchases)).ToList();
            }, cancellationToken);
        }
    }
}
