using System.Globalization;
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Customers;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework.Common;
using WeldeRia.EntityFramework.Queries.Customers;

namespace WeldeRia.EntityFramework.Queries.CustomerKardex;

/// <summary>
/// Read model for a row in the customer kardex. <see cref="CustomerBalanceMovement"/> is the aggregate,
/// but the kardex also shows the sale the movement is tied to — a fact that lives on another
/// aggregate, so it is fetched here rather than loaded into the movement.
///
/// For a sale, <see cref="SaleNumber"/> carries the sale's own local number, resolved at the query's
/// edge from the row's <c>SaleId</c> — no query changes the shape of this record.
/// </summary>
public sealed class CustomerKardexRow
{
    public int Id { get; init; }
    public int CustomerId { get; init; }
    public DateTime MovementDateTime { get; init; }
    public CustomerBalanceMovementType MovementType { get; init; }
    public required string CustomerNameSnapshot { get; init; }
    // Whichever way the outlet collected the money. ForeignAmount is what was actually handed over:
    // CustomerBalanceMovement.Amount is the money the debt comes down by, and the two differ for a
    // foreign cash payment — the extra is the cashier's change.
    public string? PaymentMethod { get; init; }
    public string? CurrencyCode { get; init; }
    public decimal? ExchangeRate { get; init; }
    public decimal? ForeignAmount { get; init; }
    public decimal CashRounding { get; init; }
    public int? SaleNumber { get; init; }

    /// <summary>
    /// The detail line of the row, worded for the current UI culture.
    ///
    /// It renders in the culture active when it is read. Use <see cref="DetailFor"/> when the
    /// caller already knows which culture to speak.
    /// </summary>
    public string? Detail => DetailFor(CultureInfo.CurrentCulture);

    /// <inheritdoc cref="Detail"/> Worded for the given culture rather than the ambient one.
    public string? DetailFor(IFormatProvider provider)
    {
        // Foreign-currency wording needs all three of code, rate and foreign amount; if any is
        // missing the row falls back to the payment method, then to the sale number, and may end
        // up null.
        var detail = CurrencyCode is not null && ExchangeRate is { } rate && ForeignAmount is { } foreignAmount
                ? DebtPayment.Describe(
                    PaymentMethod ?? "",
                    CurrencyCode,
                    foreignAmount,
                    rate,
                    MainSymbol,
                    provider)
                : PaymentMethod ?? (SaleNumber is { } saleNumber ? SaleNumbering.Describe(saleNumber) : null);

        // With no rounding the detail stands alone, so an unrounded row never shows a rounding or
        // collected part.
        if (CashRounding == 0)
            return detail;

        // Spelled through the domain type because the property of the same name would otherwise
        // shadow it.
        var rounding = "Redondeo " + Domain.Sales.CashRounding.Signed(CashRounding, provider, MainSymbol);

        // For a main-currency row the amount collected is Amount plus CashRounding, e.g. 10.00
        // with a rounding of -0.02 shows "Cobrado" 9.98; a foreign row already shows what was
        // handed over in its detail.
        return CurrencyCode is null
            ? $"{detail} · Cobrado {ForeignMoney.MainText(MainSymbol, Amount + CashRounding, provider)} · {rounding}"
            : $"{detail} · {rounding}";
    }

    /// <summary>
    /// Settable rather than init, so the symbol can be assigned after the row is built; DetailFor
    /// passes it through as whatever it holds when read.
    /// </summary>
    public string? MainSymbol { get; set; }
    public decimal Amount { get; init; }
    public decimal BalanceBefore { get; init; }
    public decimal BalanceAfter { get; init; }

    /// <param name="saleNumber">
    /// The sale's local number when the movement has one; null otherwise. Supplied by the query at
    /// the edge, where the sale is already being read — the number lives on the sale, not on the
    /// movement, so it cannot be derived here.
    /// </param>
    public static CustomerKardexRow From(CustomerBalanceMovement movement, int? saleNumber) => new()
    {
        Id = movement.Id,
        CustomerId = movement.CustomerId,
        MovementDateTime = movement.MovementDateTime,
        MovementType = movement.MovementType,
        CustomerNameSnapshot = movement.CustomerNameSnapshot,
        PaymentMethod = movement.PaymentMethod,
        CurrencyCode = movement.CurrencyCode,
        ExchangeRate = movement.ExchangeRate,
        ForeignAmount = movement.ForeignAmount,
        SaleNumber = saleNumber,
        Amount = movement.Amount,
        CashRounding = movement.CashRounding,
        BalanceBefore = movement.BalanceBefore,
        BalanceAfter = movement.BalanceAfter,
    };
}

/// <summary>
/// Filter criteria for the customer debt kardex.
/// </summary>
public class CustomerKardexMovementFilter
{
    public int? CustomerId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

/// <summary>
/// Queries paginated movement history for a customer's debt kardex.
/// </summary>
public class CustomerKardexPaginationQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory = contextFactory;

    public async Task<PagedResult<CustomerKardexRow>> GetPagedMovementsAsync(
        PaginationInfo paginationInfo,
        CustomerKardexMovementFilter? filter = null)
    {
        return await Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();

            IQueryable<CustomerBalanceMovement> query = context.CustomerBalanceMovements;

            if (filter is not null)
            {
                if (filter.CustomerId.HasValue)
                {
                    // Only added when a value is present, so a null customer filter matches every
                    // customer.
                    query = query.Where(m => m.CustomerId == filter.CustomerId);
                }

                if (filter.StartDate.HasValue)
                {
                    // Both bounds are inclusive; an EndDate at midnight leaves out the rest of
                    // that day.
                    query = query.Where(m => m.MovementDateTime >= filter.StartDate);
                }

                if (filter.EndDate.HasValue)
                {
                    query = query.Where(m => m.MovementDateTime <= filter.EndDate);
                }
            }

            // Counted on the filtered query before paging, so the totals describe every match, not
            // just the page.
            var totalItems = query.Count();
            // Rounds up so a partial last page counts, e.g. 21 items at 10 per page gives 3 pages;
            // 0 items gives 0 pages.
            var totalPages = (int)Math.Ceiling(totalItems / (double)paginationInfo.PageSize);

            // Ordered by Id, newest first, so Skip/Take pages stay stable when movements share a
            // timestamp. PageNumber is taken as 1-based.
            var movements = query
                .OrderByDescending(m => m.Id)
                .Skip((paginationInfo.PageNumber - 1) * paginationInfo.PageSize)
                .Take(paginationInfo.PageSize)
                .ToList();

            return new PagedResult<CustomerKardexRow>
            {
                Data = ToRows(context, movements),
                TotalItems = totalItems,
                TotalPages = totalPages
            };
        });
    }

    /// <summary>
    /// Returns the matching movements newest first, without paging.
    /// </summary>
    public async Task<List<CustomerKardexRow>> GetAllMovementsAsync(CustomerKardexMovementFilter? filter = null)
    {
        return await Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();

            IQueryable<CustomerBalanceMovement> query = context.CustomerBalanceMovements;

            if (filter is not null)
            {
                if (filter.CustomerId.HasValue)
                {
                    query = query.Where(m => m.CustomerId == filter.CustomerId);
                }

                if (filter.StartDate.HasValue)
                {
                    query = query.Where(m => m.MovementDateTime >= filter.StartDate);
                }

                if (filter.EndDate.HasValue)
                {
                    query = query.Where(m => m.MovementDateTime <= filter.EndDate);
                }
            }

            // Same filter and order as the paged query, so an export matches the pages row for
            // row.
            return ToRows(context, query.OrderByDescending(m => m.Id).ToList());
        });
    }

    /// <summary>
    /// Turns the kardex's movements into their rows, resolving the sale's own local number for a
    /// movement tied to one. One batch lookup serves the whole set of movements, so resolving N
    /// movements is a single query rather than N.
    /// </summary>
    private static List<CustomerKardexRow> ToRows(ZenravanDbContext context, List<CustomerBalanceMovement> movements)
    {
        // Only movements tied to a sale are looked up, and duplicates are dropped so each sale is
        // asked for once.
        var saleIds = movements.Where(m => m.SaleId.HasValue).Select(m => m.SaleId.Value).Distinct().ToList();

        // Read-only and without auto-includes, since only the id and number are projected.
        var saleNumbers = context.Sales
            .AsNoTracking()
            .IgnoreAutoIncludes()
            .Where(s => saleIds.Contains(s.Id))
            .Select(s => new { s.Id, s.Number })
            .ToDictionary(s => s.Id, s => s.Number);

        // A sale id with no matching sale yields a null number rather than failing the row.
        return movements
            .Select(m => CustomerKardexRow.From(
                m,
                m.SaleId is { } saleId && saleNumbers.TryGetValue(saleId, out var number) ? number : null))
            .ToList();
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

            // The search text is trimmed before matching, so leading or trailing spaces do not
            // affect the result; a null searchString throws here.
            return CustomerSearch.WhereNameOrPhoneContains(context.Customers.AsNoTracking().IgnoreAutoIncludes(), searchString.Trim())
                .OrderBy(c => c.CustomerName)
                .AsSuggestions()
                .ToList();
        });
    }
}
