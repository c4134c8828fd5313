/*
 * Finds customers for the sale screen by free-text search or by id. Each call creates its own
 * short-lived context on a thread-pool thread and reads without change tracking. Search results
 * are ranked: exact name matches first, then names starting with the term, then the other matches,
 * each group in name order, cut to the requested count.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Queries.Customers;

namespace WeldeRia.EntityFramework.Queries.Sale;

public class CustomerLookupQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory = contextFactory;

    public async Task<List<Customer>> SearchAsync(
        string searchText,
        int maximumResults,
        CancellationToken cancellationToken = default)
    {
        var term = searchText.Trim();
        // A blank or whitespace-only term, or a limit of zero or below, returns an empty list
        // without touching the database.
        if (term.Length == 0 || maximumResults <= 0)
        {
            return [];
        }

        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var context = _contextFactory.CreateDbContext();
            // The pattern is escaped for backslash as the LIKE escape character. For the term Ann,
            // a customer named Ann ranks 1, Anna ranks 2, and Joanne, if the filter keeps it,
            // ranks 3.
            var exactPattern = CustomerSearch.EscapeLikePattern(term);
            var startsWithPattern = exactPattern + "%";

            var results = CustomerSearch.WhereNameOrPhoneContains(
                    context.Customers.IgnoreAutoIncludes().AsNoTracking(),
                    term)
                .OrderBy(customer => EF.Functions.Like(customer.CustomerName, exactPattern, "\\")
                    ? 1
                    : EF.Functions.Like(customer.CustomerName, startsWithPattern, "\\")
                        ? 2
                        : 3)
                .ThenBy(customer => customer.CustomerName)
                .Take(maximumResults)
                .AsSuggestions()
                .ToList();

            // The token is not passed to the query itself, so cancellation is only seen before the
            // context is created and after the rows are read.
            cancellationToken.ThrowIfCancellationRequested();
            return results;
        }, cancellationToken);
    }

    public async Task<Customer?> GetByIdAsync(int customerId, CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var context = _contextFactory.CreateDbContext();
            var customer = context.Customers
                .IgnoreAutoIncludes()
                .AsNoTracking()
                .Where(item => item.Id == customerId)
                .AsSuggestions()
                .SingleOrDefault();

            cancellationToken.ThrowIfCancellationRequested();
            return customer;
        }, cancellationToken);
    }
}
