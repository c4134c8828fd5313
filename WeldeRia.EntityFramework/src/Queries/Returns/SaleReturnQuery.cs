/*
 * Reads a sale's returnable state, registers new returns against it, and lists earlier returns for
 * display, export and per-sale summaries. Every public method runs synchronously on the thread
 * pool through Task.Run and creates its own context from the factory. ReadReturnableSale is the
 * one shared read: GetReturnableSaleAsync hands its result to the screen, and RegisterAsync reads
 * it again inside its transaction. RegisterAsync then recomputes every amount through SaleReturns
 * and refuses with Changed when anything differs from what the request says the screen showed. A
 * return is written only when every check passes.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Customers;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;

namespace WeldeRia.EntityFramework.Queries.Returns;

/// <summary>
/// L314: reads and writes the returns behind a sale. Money and split
/// arithmetic is <see cref="SaleReturns"/>; persistence and the
/// read-recompute-refuse guard live here.
/// </summary>
public class SaleReturnQuery
{
    /// <summary>
    /// Only the factory is kept, so no context lives between calls and each method opens and
    /// disposes its own.
    /// </summary>
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    public SaleReturnQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// The returnable lines of one sale — null when it does not exist.
    /// </summary>
    public Task<ReturnableSale?> GetReturnableSaleAsync(int saleId)
    {
        // The read gets a fresh context, so it sees only committed data and holds no tracked
        // entities.
        return Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            return ReadReturnableSale(context, saleId);
        });
    }

    /// <summary>
    /// L314: registers a refund in one transaction against the session open
    /// now — the state the screen showed is re-read first, so a change made
    /// meanwhile is <see cref="SaleReturnRefusal.Changed"/> instead of a
    /// return computed on stale data. Debt movement, money, stock and the
    /// return itself commit together or not at all.
    /// </summary>
    public Task<SaleReturnOutcome> RegisterAsync(SaleReturnRequest request, DateTime nowUtc)
    {
        // Each request check below either refuses or continues, and only the final SaveChanges and
        // Commit write anything.
        return Task.Run(() =>
        {
            ArgumentNullException.ThrowIfNull(request);
            using var context = _contextFactory.CreateDbContext();
            // A refusal returns before Commit, so disposing the transaction undoes anything
            // pending, and the reads of the checks share its view.
            using var transaction = context.Database.BeginTransaction();

            // Picks the newest open cash session by highest Id, or null when every session is
            // closed.
            var sessionId = context.CashSessions
                .Where(s => s.ClosedAtUtc == null)
                .OrderByDescending(s => s.Id)
                .Select(s => (int?)s.Id)
                .FirstOrDefault();
            // With no open session and RequireOpenSession false, the return is still recorded, and
            // its CashSessionId is null.
            if (sessionId is null && request.RequireOpenSession)
                return new SaleReturnOutcome(null, SaleReturnRefusal.NoOpenSession);

            // The sale is read again here rather than trusted from the request, so returns
            // registered since the screen loaded shrink Remaining and then fail the checks below.
            var sale = ReadReturnableSale(context, request.SaleId);
            if (sale is null || request.Lines.Count == 0)
                return new SaleReturnOutcome(null, SaleReturnRefusal.Changed);

            // Keyed by detail id, so a requested line that is not part of this sale is not found
            // and refuses the request.
            var lineById = sale.Lines.ToDictionary(l => l.SaleDetailId);
            var returnLines = new List<(ReturnableLine Line, SaleReturnRequestLine Request,
                decimal Amount)>();
            foreach (var asked in request.Lines)
            {
                // Each requested line must belong to the sale, be positive and not exceed
                // Remaining, and appear once. A bulk line goes back whole, and any other line in
                // whole units only. With Remaining 3 on a unit line, 2 passes, while 2.5 or 4
                // refuse. With Remaining 1.75 on a bulk line, only 1.75 passes.
                if (!lineById.TryGetValue(asked.SaleDetailId, out var line)
                    || asked.Quantity <= 0m
                    || asked.Quantity > line.Remaining
                    || line.IsBulk && asked.Quantity != line.Remaining
                    || !line.IsBulk && asked.Quantity != decimal.Truncate(asked.Quantity)
                    || returnLines.Any(added => added.Line.SaleDetailId == line.SaleDetailId))
                    return new SaleReturnOutcome(null, SaleReturnRefusal.Changed);

                // The refund per line comes from SaleReturns.LineRefund, given the line value, the
                // sold quantity, and what earlier returns already took back in quantity and money.
                returnLines.Add((line, asked, SaleReturns.LineRefund(line.Value,
                    line.Quantity, line.ReturnedQuantity, line.RefundedAmount,
                    asked.Quantity)));
            }

            // Pairs every sale line's Remaining with the quantity asked now, zero for lines not in
            // the request. The result is stored as CompletesSale and feeds both the rounding share
            // and the foreign refund.
            var completes = SaleReturns.Completes(sale.Lines
                .Select(l => (l.Remaining, returnLines.Where(added =>
                    added.Line.SaleDetailId == l.SaleDetailId)
                    .Sum(added => added.Request.Quantity))));
            // The money target is the sum of the line refunds plus the sale-level rounding amount
            // that SaleRoundingBack gives from the charged and already-given totals.
            var returnedTotal = returnLines.Sum(added => added.Amount);
            var moneyTarget = returnedTotal
                + SaleReturns.SaleRoundingBack(completes, sale.Charged,
                    sale.EarlierGiven, returnedTotal);

            // The customer is loaded only when the refund may go against debt and the sale has a
            // customer. The query has no AsNoTracking, so later changes to it are saved by
            // SaveChanges.
            var customer = request.FromDebt && sale.CustomerId is int customerId
                ? context.Customers
                    .IgnoreAutoIncludes()
                    .SingleOrDefault(c => c.Id == customerId)
                : null;
            // Without a customer the balance passed is 0 and the debt option is off, so the whole
            // target is split with no debt leg.
            var split = SaleReturns.Split(moneyTarget, customer?.Balance ?? 0m,
                request.FromDebt && customer is not null);
            // The recomputed split must equal the one the screen showed. Any money leg must use
            // one of the three method names listed, otherwise the request is refused.
            if (split != request.ExpectedSplit
                || split.MoneyAmount > 0m
                && request.MoneyMethod is not ("Efectivo" or "Tarjeta" or "Transferencia"))
                return new SaleReturnOutcome(null, SaleReturnRefusal.Changed);

            // L314: the foreign currency refunded: its option, the amount in
            // that currency, and — when the operator splits it — the remainder
            // handed back in main cash.
            ForeignRefundOption? foreignOption = null;
            // All three stay null when no foreign currency is involved, and they are stored that
            // way on the return.
            decimal? refundForeign = null;
            decimal? mainCashPart = null;
            // A foreign refund is considered only when money is actually paid out. A currency code
            // on a debt-only return falls to the final refusal branch.
            if (request.RefundCurrencyCode is not null && split.MoneyAmount > 0m)
            {
                // The foreign option must come from the sale's own payments, in the requested
                // currency and with a method matching MoneyMethod. Otherwise the request is
                // refused.
                foreignOption = SaleReturns.ForeignOptions(sale.Payments)
                    .Where(o => o.CurrencyCode == request.RefundCurrencyCode
                                && SaleReturns.MethodOf(o.Option)
                                == request.MoneyMethod)
                    .Cast<ForeignRefundOption?>()
                    .FirstOrDefault();
                if (foreignOption is null)
                    return new SaleReturnOutcome(null, SaleReturnRefusal.Changed);

                // A remainder in the request marks a split refund: part in foreign currency and
                // the rest in main cash.
                if (request.ExpectedMainCashRemainder is not null)
                {
                    // L352: a split refund — only for the main option, with the
                    // foreign amount the screen showed; the main-cash remainder
                    // must match what it offered.
                    if (foreignOption.Value.Option != RefundOption.Cash
                        || request.ExpectedForeignAmount is not decimal expected)
                    {
                        // A split refund needs the cash option and the foreign amount the screen
                        // showed, since that amount drives the remainder.
                        return new SaleReturnOutcome(null, SaleReturnRefusal.Changed);
                    }

                    // The main-cash part is recomputed from the money amount, the exchange rate
                    // and the foreign amount shown. Null from SplitRefundRemainder refuses, and so
                    // does any difference from the remainder offered.
                    mainCashPart = SaleReturns.SplitRefundRemainder(split.MoneyAmount,
                        foreignOption.Value.ExchangeRate, expected);
                    if (mainCashPart is null
                        || mainCashPart != request.ExpectedMainCashRemainder)
                    {
                        return new SaleReturnOutcome(null, SaleReturnRefusal.Changed);
                    }

                    // The foreign amount is taken as shown, so the check below only compares the
                    // exchange rate for split refunds.
                    refundForeign = expected;
                }
                else
                {
                    // Without a split, the foreign amount is derived from the money and debt legs,
                    // the option, the sale's payments, completion and the earlier returns, with an
                    // empty list when there are none.
                    refundForeign = SaleReturns.ForeignRefund(split.MoneyAmount,
                        split.DebtAmount, foreignOption.Value, sale.Payments, completes,
                        sale.EarlierReturns ?? []);
                }

                // The derived foreign amount and the option's current exchange rate must both
                // match what the screen displayed.
                if (refundForeign != request.ExpectedForeignAmount
                    || foreignOption.Value.ExchangeRate != request.ExpectedExchangeRate)
                    return new SaleReturnOutcome(null, SaleReturnRefusal.Changed);
            }
            else if (request.ExpectedForeignAmount is null
                     && request.ExpectedExchangeRate is null
                     && request.RefundCurrencyCode is null
                     && request.ExpectedMainCashRemainder is null)
            {
                // The client baked no foreign conversion into what it displayed.
            }
            else
            {
                // Reached when any foreign field is set but no foreign refund applies, such as a
                // currency code on a return with no money leg.
                return new SaleReturnOutcome(null, SaleReturnRefusal.Changed);
            }

            // L314: the banknotes actually handed back, settled like any cash
            // payment. Money against debt and any foreign leg counter the
            // requested total themselves, so the rounding applies to cash alone.
            var handed = foreignOption is null && request.MoneyMethod == "Efectivo"
                ? SaleReturns.CashHandedBack(split.MoneyAmount, request.CashRounding)
                : split.MoneyAmount;
            // The cash check is optional: with no ExpectedCashHanded the rounded amount is
            // accepted as computed.
            if (request.ExpectedCashHanded is decimal expectedCash && expectedCash != handed)
                return new SaleReturnOutcome(null, SaleReturnRefusal.Changed);

            // A blank or whitespace reason is stored as null, and any other is trimmed before the
            // length cap.
            var returnedReason = string.IsNullOrWhiteSpace(request.Reason)
                ? null
                : request.Reason.Trim();
            // Reasons longer than 120 characters after trimming are cut to their first 120.
            if (returnedReason is { Length: > 120 }) returnedReason = returnedReason[..120];

            // RefundAmount stores the amount actually handed, after cash rounding, not the
            // unrounded money leg.
            var salesReturn = new SaleReturn
            {
                SaleId = sale.SaleId,
                ReturnDateTime = nowUtc,
                CashSessionId = sessionId,
                DebtAmount = split.DebtAmount,
                RefundMethod = split.MoneyAmount > 0m ? request.MoneyMethod : null,
                RefundAmount = handed,
                RefundCurrencyCode = foreignOption?.CurrencyCode,
                RefundExchangeRate = foreignOption?.ExchangeRate,
                RefundForeignAmount = refundForeign,
                RefundMainCashAmount = mainCashPart,
                Reason = returnedReason,
                UserId = request.UserId,
                AuthorizedById = request.AuthorizedById,
                CompletesSale = completes
            };

            // Only the detail ids being returned are looked up, to find which product each line
            // refers to.
            var detailIds = returnLines.Select(l => l.Line.SaleDetailId).ToList();
            var detailById = context.SaleDetails
                .Where(detail => detailIds.Contains(detail.Id))
                .Select(detail => new { detail.Id, detail.ProductId })
                .ToDictionary(detail => detail.Id);
            var productIds = detailById.Values
                .Where(d => d.ProductId is not null)
                .Select(d => d.ProductId!.Value)
                .Distinct()
                .ToList();
            // Products are loaded without AsNoTracking, so the Stock change below is saved by
            // SaveChanges.
            var productById = context.Products
                .IgnoreAutoIncludes()
                .Where(product => productIds.Contains(product.Id))
                .ToDictionary(product => product.Id);

            // Every requested line becomes a return line, while stock moves only for the ones
            // restocked.
            foreach (var (line, asked, amount) in returnLines)
            {
                Product? product = null;
                // A detail with no ProductId, or whose product no longer exists, leaves product
                // null, and the line cannot be restocked.
                if (detailById[line.SaleDetailId].ProductId is int productId)
                    productById.TryGetValue(productId, out product);

                // Restocking needs all three conditions: the operator asked for it, the product
                // exists, and it tracks stock.
                var restock = asked.Restock && product is not null
                                            && product.TracksStock;
                salesReturn.Lines.Add(new SaleReturnLine
                {
                    SaleDetailId = line.SaleDetailId,
                    Quantity = asked.Quantity,
                    Amount = amount,
                    Restocked = restock
                });

                // Lines not restocked stay on the return but leave stock and inventory movements
                // untouched.
                if (!restock) continue;
                // The movement records stock before and after. With Stock 5 and 2 returned, the
                // product goes to 7, with snapshot 5 and after 7.
                var before = product!.Stock;
                product.Stock = before + asked.Quantity;
                context.ProductInventoryMovements.Add(new ProductInventoryMovement
                {
                    ProductId = product.Id,
                    MovementType = InventoryMovementType.StockIncrease,
                    Quantity = asked.Quantity,
                    MovementDateTime = nowUtc,
                    StockSnapshot = before,
                    StockAfterMovement = product.Stock,
                    Reason = SaleReturns.StockReason(sale.Number),
                    ProductNameSnapshot = product.ProductName
                });
            }

            // A debt movement is written only when part of the refund goes against the customer's
            // balance. The customer was loaded in that case.
            if (split.DebtAmount > 0m)
            {
                var debtMovement = new CustomerBalanceMovement
                {
                    CustomerId = customer!.Id,
                    CustomerNameSnapshot = customer.CustomerName,
                    MovementType = CustomerBalanceMovementType.Return,
                    Amount = split.DebtAmount,
                    MovementDateTime = nowUtc,
                    SaleId = sale.SaleId,
                    UserId = request.UserId,
                    AuthorizedById = request.AuthorizedById
                };
                // Apply receives the tracked customer and the movement, so whatever it changes on
                // the customer is saved together with the return.
                CustomerBalanceHistory.Apply(customer, debtMovement);
                context.CustomerBalanceMovements.Add(debtMovement);
            }

            context.SaleReturns.Add(salesReturn);
            // The return, its lines, stock, inventory movements and debt movement are all saved in
            // this one SaveChanges.
            context.SaveChanges();
            // Commit comes after SaveChanges, so a failure in either leaves nothing written.
            transaction.Commit();
            return new SaleReturnOutcome(salesReturn, SaleReturnRefusal.None);
        });
    }

    /// <summary>
    /// The registered returns of one sale, each with the money it paid out.
    /// </summary>
    public Task<List<SaleReturnView>> GetReturnsAsync(int saleId)
    {
        // Returns come in Id order and lines in line Id order, so the listing follows registration
        // order.
        return Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            var returns = context.SaleReturns
                .AsNoTracking()
                .Include(r => r.Lines)
                .Where(r => r.SaleId == saleId)
                .OrderBy(r => r.Id)
                .ToList();
            // All details of the sale are read at once to name and price each returned line.
            var details = context.SaleDetails
                .AsNoTracking()
                .Where(detail => detail.SaleId == saleId)
                .ToDictionary(detail => detail.Id);

            // A line whose detail is not found shows an empty name and a zero price but keeps its
            // quantity and amount.
            return returns.Select(r => new SaleReturnView(
                r.Id,
                r.ReturnDateTime,
                r.DebtAmount,
                r.RefundMethod,
                r.RefundAmount,
                r.Reason,
                r.CompletesSale,
                r.Lines.OrderBy(line => line.Id).Select(line =>
                    details.TryGetValue(line.SaleDetailId, out var detail)
                        ? new SaleReturnLineView(line.SaleDetailId,
                            detail.ProductName, detail.Price, line.Quantity,
                            line.Amount, line.Restocked)
                        : new SaleReturnLineView(line.SaleDetailId, string.Empty,
                            0m, line.Quantity, line.Amount, line.Restocked)).ToList(),
                r.UserId,
                r.AuthorizedById,
                r.RefundCurrencyCode,
                r.RefundExchangeRate,
                r.RefundForeignAmount,
                r.RefundMainCashAmount)).ToList();
        });
    }

    /// <summary>
    /// L314a-2: the returns registered, one row per return with its lines —
    /// filtered by the biller of the sale, and then either by sale number or
    /// by the bounds of the return's date (both inclusive) and the customer.
    /// </summary>
    public Task<List<SaleReturnExportRow>> GetReturnsForExportAsync(
        DateTime? fromUtc, DateTime? toUtc, int? customerId, int? saleNumber,
        int? saleUserId = null)
    {
        // The biller filter applies in every case, while a sale number replaces the date and
        // customer filters.
        return Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();

            var query = context.SaleReturns.AsNoTracking().AsQueryable();
            // The filters are subqueries on Sales, so only returns whose sale matches are kept.
            if (saleUserId.HasValue)
                query = query.Where(r => context.Sales.Any(s => s.Id == r.SaleId
                    && s.UserId == saleUserId));
            // With a sale number given, fromUtc, toUtc and customerId are ignored.
            if (saleNumber.HasValue)
                query = query.Where(r => context.Sales.Any(s => s.Id == r.SaleId
                    && s.Number == saleNumber));
            else
            {
                if (fromUtc.HasValue)
                {
                    // Copied into locals so the query captures a plain value.
                    var from = fromUtc.Value;
                    query = query.Where(r => r.ReturnDateTime >= from);
                }

                if (toUtc.HasValue)
                {
                    var to = toUtc.Value;
                    // Both bounds are inclusive and compared against ReturnDateTime as stored, the
                    // UTC value written at registration.
                    query = query.Where(r => r.ReturnDateTime <= to);
                }
                if (customerId.HasValue)
                    query = query.Where(r => context.Sales.Any(s => s.Id == r.SaleId
                        && s.CustomerId == customerId));
            }

            // Rows are ordered by return date, with Id breaking ties between returns at the same
            // instant.
            var returns = query
                .Include(r => r.Lines)
                .OrderBy(r => r.ReturnDateTime)
                .ThenBy(r => r.Id)
                .ToList();
            // An empty result skips the lookup queries below.
            if (returns.Count == 0) return [];

            // Sale data is read once per distinct sale, not once per return.
            var saleIds = returns.Select(r => r.SaleId).Distinct().ToList();
            var sales = context.Sales
                .AsNoTracking()
                .IgnoreAutoIncludes()
                .Where(s => saleIds.Contains(s.Id))
                .Select(s => new { s.Id, s.Number, s.CustomerId, s.CustomerNameSnapshot })
                .ToDictionary(s => s.Id);
            // How many returns each sale has: a return that completes the
            // sale is marked whole only when it is the sale's only one.
            var returnsPerSale = context.SaleReturns
                .AsNoTracking()
                .Where(r => saleIds.Contains(r.SaleId))
                .GroupBy(r => r.SaleId)
                .Select(group => new { SaleId = group.Key, Count = group.Count() })
                .ToDictionary(row => row.SaleId, row => row.Count);
            // Distinct detail ids across every return, for the product name and product lookup.
            var detailIds = returns
                .SelectMany(r => r.Lines)
                .Select(line => line.SaleDetailId)
                .Distinct()
                .ToList();
            var details = context.SaleDetails
                .AsNoTracking()
                .Where(detail => detailIds.Contains(detail.Id))
                .Select(detail => new { detail.Id, detail.ProductId, detail.ProductName })
                .ToDictionary(detail => detail.Id);
            var productIds = details.Values
                .Where(d => d.ProductId is not null)
                .Select(d => d.ProductId!.Value)
                .Distinct()
                .ToList();
            // Only products that currently track stock are kept, so the export flag reflects the
            // product now, not at return time.
            var tracked = context.Products
                .AsNoTracking()
                .IgnoreAutoIncludes()
                .Where(product => productIds.Contains(product.Id)
                                  && product.TracksStock)
                .Select(product => product.Id)
                .ToHashSet();

            return returns.Select(r =>
            {
                // The sale lookup uses the indexer, since every returned row came from a sale id
                // in this set.
                var sale = sales[r.SaleId];
                return new SaleReturnExportRow(
                    r.ReturnDateTime,
                    sale.Number,
                    sale.CustomerId,
                    sale.CustomerNameSnapshot,
                    r.CompletesSale && returnsPerSale.GetValueOrDefault(r.SaleId) == 1,
                    r.Lines.OrderBy(line => line.Id)
                        .Select(line =>
                        {
                            // A missing detail leaves detail null, giving an empty product name
                            // and a false tracking flag.
                            details.TryGetValue(line.SaleDetailId, out var detail);
                            return new SaleReturnExportLine(
                                detail?.ProductName ?? string.Empty,
                                line.Quantity,
                                line.Restocked,
                                detail?.ProductId is int productId
                                && tracked.Contains(productId));
                        })
                        .ToList(),
                    r.DebtAmount,
                    r.RefundMethod,
                    r.RefundAmount,
                    r.Reason,
                    r.RefundCurrencyCode,
                    r.RefundExchangeRate,
                    r.RefundForeignAmount,
                    r.RefundMainCashAmount);
            })
            .ToList();
        });
    }

    /// <summary>
    /// The returned money and the noted role of each sale, in one read.
    /// </summary>
    public Task<Dictionary<int, SaleReturnSummary>> GetSummariesAsync(
        IReadOnlyCollection<int> saleIds)
    {
        return Task.Run(() =>
        {
            // Empty input returns an empty dictionary without opening a context.
            if (saleIds.Count == 0)
                return new Dictionary<int, SaleReturnSummary>();

            using var context = _contextFactory.CreateDbContext();
            var ids = saleIds.ToList();
            // Sales with no returns get no entry in the dictionary, so callers must treat a
            // missing key as nothing returned.
            return context.SaleReturns
                .AsNoTracking()
                .Where(r => ids.Contains(r.SaleId))
                .GroupBy(r => r.SaleId)
                .Select(group => new
                {
                    SaleId = group.Key,
                    Refunded = group.Sum(r => r.DebtAmount + r.RefundAmount),
                    Completes = group.Any(r => r.CompletesSale)
                })
                .ToList()
                .ToDictionary(
                    row => row.SaleId,
                    row => new SaleReturnSummary(row.Refunded,
                        SaleReturns.StatusOf(true, row.Completes)));
        });
    }

    /// <summary>
    /// Returns null for an unknown sale, otherwise the lines with their returned totals, the
    /// customer balance, the payments and the earlier returns that RegisterAsync checks against.
    /// </summary>
    private static ReturnableSale? ReadReturnableSale(ZenravanDbContext context, int saleId)
    {
        var sale = context.Sales
            .AsNoTracking()
            .SingleOrDefault(s => s.Id == saleId);
        if (sale is null) return null;

        // The detail ids come from the loaded sale and scope the lookup of earlier returned
        // quantities.
        var detailIds = sale.SaleDetails.Select(detail => detail.Id).ToList();
        // Totals per detail of every earlier return: quantity taken back and money refunded, zero
        // for lines never returned.
        var returned = context.SaleReturnLines
            .AsNoTracking()
            .Where(line => detailIds.Contains(line.SaleDetailId))
            .GroupBy(line => line.SaleDetailId)
            .Select(group => new
            {
                SaleDetailId = group.Key,
                Quantity = group.Sum(line => line.Quantity),
                Amount = group.Sum(line => line.Amount)
            })
            .ToDictionary(row => row.SaleDetailId);
        // The products behind the lines: a line sold by SoldBy.Bulk or in
        // a fractional quantity is returned whole (IsBulk), and only a
        // product that tracks stock goes back on the shelf (TracksStock).
        var productIds = sale.SaleDetails
            .Select(detail => detail.ProductId)
            .OfType<int>()
            .Distinct()
            .ToList();
        // Only SoldBy and TracksStock are projected, the two facts the returnable lines need.
        var products = context.Products
            .IgnoreAutoIncludes()
            .AsNoTracking()
            .Where(product => productIds.Contains(product.Id))
            .Select(product => new { product.Id, product.SoldBy, product.TracksStock })
            .ToDictionary(product => product.Id);

        var lines = sale.SaleDetails
            .OrderBy(detail => detail.Id)
            .Select(detail =>
            {
                // A line with no earlier returns leaves already null, and its returned quantity
                // and amount become 0.
                returned.TryGetValue(detail.Id, out var already);
                var product = detail.ProductId is int productId
                              && products.TryGetValue(productId, out var found)
                    ? found
                    : null;
                return new ReturnableLine(
                    detail.Id,
                    detail.ProductName,
                    detail.Price,
                    detail.Quantity,
                    detail.LineTotal,
                    already?.Quantity ?? 0m,
                    already?.Amount ?? 0m,
                    IsBulk: product is not null && product.SoldBy == SoldBy.Bulk
                            || detail.Quantity != decimal.Truncate(detail.Quantity),
                    TracksStock: product?.TracksStock ?? false,
                    // L373: the line's own discount, plus its share of the
                    // sale-wide one.
                    LineDiscount: detail.LineDiscount,
                    SaleDiscountShare: detail.SaleDiscountShare,
                    DiscountPercentage: detail.DiscountPercentage,
                    DiscountName: detail.DiscountName,
                    // L353: the line's share of the sale's cash rounding.
                    CashRoundingShare: detail.CashRoundingShare);
            })
            .ToList();

        var customerId = sale.CustomerId;
        // The balance is 0 when the sale has no customer or the customer row is missing.
        var customerBalance = customerId is int id
            ? context.Customers
                .IgnoreAutoIncludes()
                .Where(c => c.Id == customerId)
                .Select(c => (decimal?)c.Balance)
                .FirstOrDefault() ?? 0m
            : 0m;
        // Payments are mapped to parts in memory, after AsEnumerable, in Id order.
        var payments = context.SalePayments
            .AsNoTracking()
            .Where(p => p.SaleId == saleId)
            .OrderBy(p => p.Id)
            .AsEnumerable()
            .Select(SalePaymentMapping.ToPart)
            .ToList();
        return new ReturnableSale(
            sale.Id,
            sale.Number,
            sale.SaleDateTime,
            sale.PaymentMethod,
            sale.CustomerId,
            sale.CustomerNameSnapshot,
            customerBalance,
            payments,
            lines,
            sale.DiscountAmount > 0m ? sale.DiscountPercentage : null,
            // L365: the returns already registered — the currency each paid
            // out in (none when part of it went back in main cash), its
            // foreign amount and what went against debt.
            context.SaleReturns
                .AsNoTracking()
                .IgnoreAutoIncludes()
                .Where(r => r.SaleId == saleId)
                .Select(r => new
                {
                    r.RefundCurrencyCode,
                    r.RefundForeignAmount,
                    r.RefundMainCashAmount,
                    r.DebtAmount
                })
                .AsEnumerable()
                .Select(r => (r.RefundMainCashAmount.HasValue
                        ? null
                        : (string?)r.RefundCurrencyCode,
                    r.RefundForeignAmount ?? 0m, r.DebtAmount))
                .ToList(),
            context.SaleReturns
                .AsNoTracking()
                .IgnoreAutoIncludes()
                .Where(r => r.SaleId == saleId)
                .Select(r => r.DebtAmount + r.RefundAmount)
                .ToList()
                .Sum()
        );
    }
}
