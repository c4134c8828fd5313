using Microsoft.EntityFrameworkCore;
using WeldeRia.EntityFramework.Common;
using WeldeRia.EntityFramework.Queries.Customers;

namespace WeldeRia.EntityFramework.Queries.SalesRecord;

/// <summary>
/// Reads the sales record: pages of sales newest first, the whole filtered list for an export,
/// and the customer picker.
/// </summary>
public class SalesRecordPaginationQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory = contextFactory;

    /// <summary>
    /// One page of the matching sales, each with its lines, payments and lines' total.
    /// </summary>
    public async Task<PagedResult<SalesRecordPageRow>> GetPagedSaleRowsAsync(
        PaginationInfo paginationInfo,
        SalesRecordFilter filter)
    {
        return await Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            var query = ApplyFilter(context.Sales.AsNoTracking(), filter);

            var totalItems = query.Count();
            // Rounds up so a partial last page counts; 0 items gives 0 pages.
            var totalPages = (int)Math.Ceiling((double)totalItems / paginationInfo.PageSize);
            var sales = Newest(query)
                .Skip((paginationInfo.PageNumber - 1) * paginationInfo.PageSize)
                .Take(paginationInfo.PageSize)
                .ToList();

            return new PagedResult<SalesRecordPageRow>
            {
                Data = sales.Select(s => new SalesRecordPageRow(s, s.SaleDetails.Sum(d => d.LineTotal))).ToList(),
                TotalItems = totalItems,
                TotalPages = totalPages
            };
        });
    }

    /// <summary>
    /// Every matching sale with its lines and payments, in the pages' order, for the export.
    /// </summary>
    public async Task<List<Domain.Models.Sale>> GetAllSalesAsync(SalesRecordFilter filter)
    {
        return await Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            return Newest(ApplyFilter(context.Sales.AsNoTracking(), filter)).ToList();
        });
    }

    /// <summary>
    /// Whether any sale carries this number.
    /// </summary>
    public Task<bool> SaleNumberExistsAsync(int number)
    {
        return Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            return context.Sales.IgnoreAutoIncludes().Any(s => s.Number == number);
        });
    }

    /// <summary>
    /// Customers matching the typed filter, ordered by name: see
    /// <see cref="CustomerSearch.WhereNameOrPhoneContains"/>.
    /// </summary>
    public async Task<List<Domain.Models.Customer>> CustomerFilterQuery(string searchString)
    {
        return await Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            return CustomerSearch.WhereNameOrPhoneContains(context.Customers.AsNoTracking().IgnoreAutoIncludes(), searchString.Trim())
                .OrderBy(c => c.CustomerName)
                .AsSuggestions()
                .ToList();
        });
    }

    // Newest first; the id breaks ties between sales of the same instant so pages stay stable.
    private static IQueryable<Domain.Models.Sale> Newest(IQueryable<Domain.Models.Sale> query) =>
        query.Include(s => s.Payments).OrderByDescending(s => s.SaleDateTime).ThenByDescending(s => s.Id);

    private static IQueryable<Domain.Models.Sale> ApplyFilter(IQueryable<Domain.Models.Sale> query, SalesRecordFilter filter)
    {
        // The fixed user always applies. A sale number replaces the dates, the customer and the
        // picked user, as the returns' export does.
        var userId = filter.OnlyUserId ?? (filter.SaleNumber is null ? filter.UserId : null);
        if (userId.HasValue)
            query = query.Where(s => s.UserId == userId);
        if (filter.SaleNumber is { } number)
            return query.Where(s => s.Number == number);
        if (filter.StartDate is { } start)
            query = query.Where(s => s.SaleDateTime >= start);
        if (filter.EndDate is { } end)
            query = query.Where(s => s.SaleDateTime <= end);
        if (filter.CustomerId is { } customerId)
            query = query.Where(s => s.CustomerId == customerId);
        return query;
    }
}
