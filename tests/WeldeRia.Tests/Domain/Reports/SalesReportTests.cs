/*
 * Checks SalesReport.Build, which totals sales, lines, payments and returns over a range into
 * totals, payment methods, time buckets and product rows. It also checks ReportPeriods, which sets
 * a period's range and the comparison range before it, and ChangeOf, which gives the percent
 * change between the two.
 */
using WeldeRia.Domain.Reports;

namespace WeldeRia.Tests.Domain.Reports;

public class SalesReportTests
{
    static readonly DateTime Day = new(2026, 3, 10);

    // Job 45: the report's totals net out discounts and returns, take annulled sales out of the
    // count, work the margin only on what has a cost, and the periods add up to the total.
    [Fact]
    public void Totals_net_out_returns_and_annulled_sales_and_reconcile_with_the_periods()
    {
        // Return 1 takes back all of sale 3 and completes it, so that sale is annulled; return 2
        // takes one Café back from sale 1. Pan has no cost.
        var input = new SalesReportInput(
            new ReportRange(Day, Day.AddDays(1), false), ReportGranularity.Day,
            Sales: [new(1, Day.AddHours(10), 1), new(2, Day.AddHours(11), 2), new(3, Day.AddHours(12), 1)],
            Lines:
            [
                new(1, 100, "Café", "Bebidas", 2m, 90m, 10m, 0m, 30m),
                new(2, 200, "Pan", null, 1m, 50m, 0m, 0m, null),
                new(3, 100, "Café", "Bebidas", 1m, 45m, 0m, 0m, 30m),
            ],
            Payments: [new(1, "Efectivo", 90m), new(2, "Tarjeta", 50m), new(3, "Efectivo", 45m)],
            Returns:
            [
                new(1, 3, 3, Day.AddHours(12), 1, Day.AddHours(13), CompletesSale: true, "Efectivo", 45m, 0m),
                new(2, 1, 1, Day.AddHours(10), 1, Day.AddHours(14), CompletesSale: false, "Efectivo", 45m, 0m),
            ],
            ReturnLines: [new(1, 100, "Café", "Bebidas", 1m, 45m, 30m), new(2, 100, "Café", "Bebidas", 1m, 45m, 30m)]);

        var report = SalesReport.Build(input);
        var totals = report.Totals;

        Assert.Equal((195m, 10m, 90m, 95m, 2), (totals.GrossSales, totals.Discounts, totals.Returns, totals.NetSales, totals.SalesCount));
        Assert.Equal((45m, 30m, 15m, 50m), (totals.CostedSales, totals.Cost, totals.Profit, totals.UncostedSales));
        Assert.Equal(33.33m, decimal.Round(totals.Margin!.Value, 2));
        Assert.Equal([new AnnulledSale(3, Day.AddHours(12), 45m)], totals.Annulled);
        // Cash is 90 - 45 for sale 1, and the annulled sale 3 adds no cash sale.
        Assert.Equal([("Efectivo", 1, 45m), ("Tarjeta", 1, 50m)], report.Methods.Select(m => (m.Method, m.SalesCount, m.Amount)));
        Assert.Equal(totals.NetSales, report.Buckets.Sum(bucket => bucket.NetSales));
        Assert.Equal(totals.NetSales, report.Products.Sum(row => row.NetSales));
    }

    /// <summary>
    /// Now is Tuesday 2026-03-10 at 15:30. Ongoing periods compare with the same elapsed stretch
    /// one day, week, month or year before, and last month compares with all of January. Custom
    /// ranges shift back by their number of days, and reversed dates give a comparison matching the
    /// range from 03-08 to now.
    /// </summary>
    [Theory]
    [InlineData(ReportPeriodKind.Today, null, null, "2026-03-09 00:00", "2026-03-09 15:30")]
    [InlineData(ReportPeriodKind.ThisWeek, null, null, "2026-03-02 00:00", "2026-03-03 15:30")]
    [InlineData(ReportPeriodKind.ThisMonth, null, null, "2026-02-01 00:00", "2026-02-10 15:30")]
    [InlineData(ReportPeriodKind.LastMonth, null, null, "2026-01-01 00:00", "2026-02-01 00:00")]
    [InlineData(ReportPeriodKind.ThisYear, null, null, "2025-01-01 00:00", "2025-03-10 15:30")]
    [InlineData(ReportPeriodKind.Custom, "2026-03-01", "2026-03-03", "2026-02-26 00:00", "2026-03-01 00:00")]
    [InlineData(ReportPeriodKind.Custom, "2026-03-20", "2026-03-08", "2026-03-05 00:00", "2026-03-07 15:30")]
    public void The_comparison_period_is_the_one_before_of_the_same_length(ReportPeriodKind kind, string? from, string? to,
        string previousStart, string previousEnd)
    {
        var now = new DateTime(2026, 3, 10, 15, 30, 0);
        var range = ReportPeriods.RangeOf(kind, now, from is null ? null : DateTime.Parse(from), to is null ? null : DateTime.Parse(to));

        var previous = ReportPeriods.PreviousOf(kind, range);

        Assert.Equal((DateTime.Parse(previousStart), DateTime.Parse(previousEnd)), (previous.Start, previous.End));
    }

    /// <summary>
    /// 110 against 100 is +10 %; against 0 there is no change.
    /// </summary>
    [Theory]
    [InlineData(110, 100, 10.0)]
    [InlineData(5, 0, null)]
    public void The_change_against_the_previous_period_needs_a_previous_figure(double current, double previous, double? change)
        => Assert.Equal((decimal?)change, SalesReport.ChangeOf((decimal)current, (decimal)previous));
}
