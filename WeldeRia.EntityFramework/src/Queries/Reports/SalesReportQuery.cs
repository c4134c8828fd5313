/*
 * Loads the raw rows for a sales report over a local-time range and packs them into a
 * SalesReportInput. The database filter uses the range bounds converted to UTC by ToUtc and padded
 * by ClockChangeMargin. Each loaded time is then converted back with ToLocal and tested exactly in
 * memory. The sale and return ids that pass this test decide which item lines, payments and return
 * lines are kept.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Reports;

namespace WeldeRia.EntityFramework.Queries.Reports;

public class SalesReportQuery
{
    public SalesReportQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<SalesReportInput> LoadAsync(
        ReportRange range, ReportGranularity granularity,
        TimeZoneInfo? zone = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(range);
        var timeZone = zone ?? TimeZoneInfo.Local;
        // Stored times are compared in UTC, so the local bounds are converted and padded. For
        // example, a range starting at local midnight in a UTC+2 zone becomes 22:00 UTC the day
        // before, and the query starts from 19:00.
        var startUtc = ToUtc(range.Start, timeZone) - ClockChangeMargin;
        var endUtc = ToUtc(range.End, timeZone) + ClockChangeMargin;

        return await Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();

            // This is the exact test. A row counts only when its time, shifted into the zone,
            // passes the range's own Contains; AsEnumerable moves this test into memory.
            bool Inside(DateTime utc) => range.Contains(ToLocal(utc, timeZone));

            var sales = context.Sales.AsNoTracking()
                .Where(s => s.SaleDateTime >= startUtc && s.SaleDateTime < endUtc)
                .Select(s => new { s.Id, s.SaleDateTime, s.UserId })
                .AsEnumerable()
                .Where(s => Inside(s.SaleDateTime))
                .Select(s => new ReportSale(s.Id, ToLocal(s.SaleDateTime, timeZone), s.UserId))
                .ToList();

            // Returns are chosen by return time, not sale time, so a return made in the range is
            // reported even when its sale falls outside it. The join supplies that sale's number,
            // time and user.
            var returns = context.SaleReturns.AsNoTracking()
                .Where(r => r.ReturnDateTime >= startUtc && r.ReturnDateTime < endUtc)
                .Join(context.Sales, r => r.SaleId, s => s.Id, (r, s) => new
                {
                    r.Id, r.SaleId, s.Number, s.SaleDateTime, s.UserId,
                    r.ReturnDateTime, r.CompletesSale, r.RefundMethod, r.RefundAmount, r.DebtAmount,
                })
                .AsEnumerable()
                .Where(r => Inside(r.ReturnDateTime))
                .Select(r => new ReportReturn(
                    r.Id, r.SaleId, r.Number, ToLocal(r.SaleDateTime, timeZone), r.UserId,
                    ToLocal(r.ReturnDateTime, timeZone), r.CompletesSale, r.RefundMethod,
                    r.RefundAmount, r.DebtAmount))
                .ToList();

            var saleIds = new HashSet<int>(sales.Select(s => s.SaleId));
            var returnIds = new HashSet<int>(returns.Select(r => r.ReturnId));

            // Item lines and return lines are filtered only by parent membership, after all rows
            // are read. A line's category is its product's current one, none when the product is
            // gone.
            var lines = context.SaleDetails.AsNoTracking()
                .Select(l => new
                {
                    l.SaleId, l.ProductId, l.ProductName,
                    ProductCategory = context.Products.Where(p => p.Id == l.ProductId)
                        .Select(p => p.Category!.CategoryName).FirstOrDefault(),
                    Pcs = l.Quantity,
                    l.LineTotal, l.LineDiscount, l.SaleDiscountShare, l.UnitCost, l.CashRoundingShare,
                })
                .AsEnumerable()
                .Where(l => saleIds.Contains(l.SaleId))
                .Select(l => new ReportLine(
                    l.SaleId, l.ProductId, l.ProductName, l.ProductCategory, l.Pcs, l.LineTotal,
                    l.LineDiscount, l.SaleDiscountShare, l.UnitCost, l.CashRoundingShare))
                .ToList();

            // As with the item lines, every payment row is read, and only those whose sale passed
            // the exact range test are kept.
            var payments = context.SalePayments.AsNoTracking()
                .Select(p => new { p.SaleId, p.PaymentMethod, p.Amount })
                .AsEnumerable()
                .Where(p => saleIds.Contains(p.SaleId))
                .Select(p => new ReportPayment(p.SaleId, p.PaymentMethod, p.Amount))
                .ToList();

            // Product, name and unit cost come from the original sale detail that each return line
            // points to.
            var returnLines = context.SaleReturnLines.AsNoTracking()
                .Join(context.SaleDetails, l => l.SaleDetailId, d => d.Id, (l, d) => new
                {
                    l.SaleReturnId, d.ProductId, d.ProductName,
                    ProductCategory = context.Products.Where(p => p.Id == d.ProductId)
                        .Select(p => p.Category!.CategoryName).FirstOrDefault(),
                    Pcs = l.Quantity,
                    l.Amount, d.UnitCost,
                })
                .AsEnumerable()
                .Where(l => returnIds.Contains(l.SaleReturnId))
                .Select(l => new ReportReturnLine(
                    l.SaleReturnId, l.ProductId, l.ProductName, l.ProductCategory, l.Pcs,
                    l.Amount, l.UnitCost))
                .ToList();

            return new SalesReportInput(range, granularity, sales, lines, payments, returns, returnLines);
        }, cancellationToken);
    }

    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    private static readonly TimeSpan ClockChangeMargin = TimeSpan.FromHours(3);

    // A local time that falls in a skipped clock-change gap is moved forward until it is valid.
    public static DateTime ToUtc(DateTime local, TimeZoneInfo zone)
    {
        var candidate = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        while (zone.IsInvalidTime(candidate))
        {
            candidate = candidate.AddMinutes(30);
        }
        return TimeZoneInfo.ConvertTimeToUtc(candidate, zone);
    }

    /// <summary>
    /// The value is marked as UTC so a stored time of any Kind is read as UTC before the
    /// conversion.
    /// </summary>
    public static DateTime ToLocal(DateTime utc, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);
}
