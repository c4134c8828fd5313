/*
 * Five report metrics with fixed numbers, NetSales being the zero default.
 */
namespace WeldeRia.Domain.Reports;

public enum ReportMetric
{
    NetSales = 0,
    SalesCount = 1,
    AverageSale = 2,
    Profit = 3,
    Margin = 4,
}
