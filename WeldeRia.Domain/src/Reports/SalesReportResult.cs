/*
 * Immutable records that carry one sales report's result: its totals, rows per product, category,
 * payment method and user, and a list of time buckets.
 */
namespace WeldeRia.Domain.Reports;

using System;
using System.Collections.Generic;

public sealed record ReportMethodRow(string Method, int SalesCount, decimal Amount);

public sealed record ReportUserRow(int? UserId, int SalesCount, decimal NetSales, decimal? AverageSale);

/// <summary>
/// CashRounding defaults to 0, so callers can leave it out. HasMovement looks only at SalesCount,
/// GrossSales and Returns, so a bucket with nothing but a nonzero Discounts or NetSales reports no
/// movement.
/// </summary>
public sealed record ReportBucket(
    DateTime Start,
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
    decimal CashRounding = 0)
{
    /// <summary>
    /// Bucket has any movement.
    /// </summary>
    public bool HasMovement => SalesCount != 0 || GrossSales != 0m || Returns != 0m;
}

public sealed record SalesReportResult(
    SalesReportTotals Totals,
    IReadOnlyList<ReportItemRow> Products,
    IReadOnlyList<ReportItemRow> Categories,
    IReadOnlyList<ReportMethodRow> Methods,
    IReadOnlyList<ReportUserRow> Users,
    IReadOnlyList<ReportBucket> Buckets);
