/*
 * Immutable report rows, each pairing formatted display strings with the typed values they came
 * from; ToString gives the row's label column.
 */
using System;
using System.Collections.Generic;
using WeldeRia.Domain.Reports;

namespace WeldeRia.WPF.ViewModels.Reports;

/// <summary>
/// One row per period, with StartValue as its date; average and margin values may be null, and two
/// lists hold per-row net sales and profit breakdowns.
/// </summary>
public sealed record ReportBucketRowView(
    string Period,
    string SalesCount,
    string NetSales,
    string AverageSale,
    string Profit,
    string Margin,
    DateTime StartValue,
    int SalesCountValue,
    decimal NetSalesValue,
    decimal? AverageSaleValue,
    decimal ProfitValue,
    decimal? MarginValue,
    IReadOnlyList<ReportBreakdownRow> NetSalesBreakdown,
    IReadOnlyList<ReportBreakdownRow> ProfitBreakdown)
{
    public override string ToString() => Period;
}

/// <summary>
/// Cost, profit and margin values are nullable, so an item row can carry quantity and net sales
/// with no cost figures.
/// </summary>
public sealed record ReportItemRowView(
    string Name,
    string Quantity,
    string NetSales,
    string Cost,
    string Profit,
    string Margin,
    decimal QuantityValue,
    decimal NetSalesValue,
    decimal? CostValue,
    decimal? ProfitValue,
    decimal? MarginValue)
{
    public override string ToString() => Name;
}

public sealed record ReportMethodRowView(
    string Method,
    string SalesCount,
    string Amount,
    int SalesCountValue,
    decimal AmountValue)
{
    public override string ToString() => Method;
}
