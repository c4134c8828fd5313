/*
 * Records carrying the sales report's data: SalesReportInput holds the already-fetched slice of
 * one window that SalesReport.Build consumes, and the others hold its results, totals and detail
 * rows.
 */
namespace WeldeRia.Domain.Reports;

public sealed record SalesReportInput(
    ReportRange Range,
    ReportGranularity Granularity,
    IReadOnlyList<ReportSale> Sales,
    IReadOnlyList<ReportLine> Lines,
    IReadOnlyList<ReportPayment> Payments,
    IReadOnlyList<ReportReturn> Returns,
    IReadOnlyList<ReportReturnLine> ReturnLines);

/// <summary>
/// Amount is the sum of the line amounts of the return that completes that sale.
/// </summary>
public sealed record AnnulledSale(int SaleNumber, DateTime SoldAt, decimal Amount);

public sealed record SalesReportTotals(
    decimal GrossSales,
    decimal Discounts,
    decimal Returns,
    decimal NetSales,
    int SalesCount,
    decimal? AverageSale,
    decimal CostedSales,
    decimal Cost,
    decimal Profit,
    decimal? Margin,
    decimal UncostedSales,
    IReadOnlyList<AnnulledSale> Annulled,
    decimal CashRounding = 0m)
{
    /// <summary>
    /// GrossSales still counts lines of annulled sales, so a window holding only annulled sales is
    /// not empty.
    /// </summary>
    public bool IsEmpty => SalesCount == 0 && GrossSales == 0m && Returns == 0m;
    public decimal AnnulledAmount => Annulled.Sum(sale => sale.Amount);
}

/// <summary>
/// Cost, Profit and Margin are null when no line in the group had a positive unit cost; Margin is
/// also null when costed sales are zero or less.
/// </summary>
public sealed record ReportItemRow(
    string Name,
    decimal Quantity,
    decimal NetSales,
    decimal? Cost,
    decimal? Profit,
    decimal? Margin);
