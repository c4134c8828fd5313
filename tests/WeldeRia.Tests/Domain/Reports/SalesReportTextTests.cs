/*
 * Checks SalesReportText, which writes the report's figures, period names, chart labels, summary
 * rows, net-sales breakdown and notes as Spanish display text. Figures go through the current
 * culture, so those calls run inside Invariant, while dates go through a DateTimeDisplay whose
 * default writes the day before the month. The Totals helper supplies one consistent set of
 * figures that the row and note tests read.
 */
using System.Globalization;
using WeldeRia.Domain.Reports;
using WeldeRia.Domain.Text;

namespace WeldeRia.Tests.Domain.Reports;

public class SalesReportTextTests
{
    private static readonly DateTimeDisplay Display = DateTimeDisplay.Default;

    /// <summary>Runs the text builder under the invariant culture, so figures read the same on any machine.</summary>
    private static T Invariant<T>(Func<T> build)
    {
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            return build();
        }
        finally
        {
            // Restoring in finally means an exception from the builder cannot leave the invariant
            // culture in place for later tests.
            CultureInfo.CurrentCulture = before;
        }
    }

    /// <summary>
    /// The defaults add up: 110 - 10 - 5 = 95 net plus any cash rounding, 95 / 4 sales = 23.75, and
    /// 80 - 60 = 20 profit, so 20 / 80 = 25 % margin.
    /// </summary>
    private static SalesReportTotals Totals(
        decimal? margin = 25m, decimal cashRounding = 0m, decimal uncosted = 0m, int salesCount = 4,
        IReadOnlyList<AnnulledSale>? annulled = null) => new(
        GrossSales: 110m, Discounts: 10m, Returns: 5m, NetSales: 95m + cashRounding, SalesCount: salesCount,
        AverageSale: salesCount > 0 ? 23.75m : null, CostedSales: 80m, Cost: 60m, Profit: 20m, Margin: margin,
        UncostedSales: uncosted, Annulled: annulled ?? [], CashRounding: cashRounding);

    /// <summary>
    /// Money takes thousands separators, two places and the minus sign before the symbol, while
    /// counts take no places. Margin takes one place, so 25.25 shows as 25.3, and null shows a
    /// dash.
    /// </summary>
    [Theory]
    [InlineData(ReportMetric.NetSales, 1234.5, "S/ 1,234.50")]
    [InlineData(ReportMetric.NetSales, -10.0, "-S/ 10.00")]
    [InlineData(ReportMetric.AverageSale, 23.75, "S/ 23.75")]
    [InlineData(ReportMetric.SalesCount, 1200.0, "1,200")]
    [InlineData(ReportMetric.Margin, 25.25, "25.3 %")]
    [InlineData(ReportMetric.Profit, null, "—")]
    public void Value_writes_each_metric_as_money_count_or_percent(ReportMetric metric, double? value, string expected)
    {
        Assert.Equal(expected, Invariant(() => SalesReportText.Value(metric, (decimal?)value, "S/")));
    }

    /// <summary>
    /// A rise carries +, a fall carries -, zero has no sign, and a missing comparison gives an
    /// empty string.
    /// </summary>
    [Theory]
    [InlineData(12.5, "+12.5 %")]
    [InlineData(-3.0, "-3.0 %")]
    [InlineData(0.0, "0.0 %")]
    [InlineData(null, "")]
    public void Change_carries_its_sign_and_is_empty_without_comparison(double? change, string expected)
    {
        Assert.Equal(expected, Invariant(() => SalesReportText.Change((decimal?)change)));
    }

    /// <summary>
    /// Each granularity names the table column, the table title, the grouping choice and the
    /// net-sales chart title.
    /// </summary>
    [Theory]
    [InlineData(ReportGranularity.Hour, "Hora", "Ventas por hora", "Por hora", "Ventas netas por hora")]
    [InlineData(ReportGranularity.Day, "Día", "Ventas por día", "Por día", "Ventas netas por día")]
    [InlineData(ReportGranularity.Week, "Semana", "Ventas por semana", "Por semana", "Ventas netas por semana")]
    [InlineData(ReportGranularity.Month, "Mes", "Ventas por mes", "Por mes", "Ventas netas por mes")]
    [InlineData(ReportGranularity.Year, "Año", "Ventas por año", "Por año", "Ventas netas por año")]
    public void Granularity_names_the_rows_the_grouping_and_the_chart(
        ReportGranularity granularity, string header, string title, string grouping, string chart)
    {
        Assert.Equal(header, SalesReportText.RowHeader(granularity));
        Assert.Equal(title, SalesReportText.RowsTitle(granularity));
        Assert.Equal(grouping, SalesReportText.Grouping(granularity));
        Assert.Equal(chart, SalesReportText.ChartTitle(ReportMetric.NetSales, granularity));
    }

    [Theory]
    [InlineData(ReportGranularity.Hour, "14:00", "14:00")]
    [InlineData(ReportGranularity.Day, "03/08/2026", "03/08")]
    [InlineData(ReportGranularity.Week, "Semana del 03/08/2026", "03/08")]
    [InlineData(ReportGranularity.Month, "Agosto de 2026", "ago 2026")]
    [InlineData(ReportGranularity.Year, "2026", "2026")]
    public void Periods_are_named_in_the_table_and_under_the_chart(
        ReportGranularity granularity, string bucket, string axis)
    {
        // 2026-08-03 at 14:00 is a Monday. The day and week labels print it day first, the axis
        // shortens it, and the month axis uses a short Spanish month name.
        var start = new DateTime(2026, 8, 3, 14, 0, 0);
        Assert.Equal(bucket, SalesReportText.BucketLabel(start, granularity, Display));
        Assert.Equal(axis, SalesReportText.AxisLabel(start, granularity, Display));
        // The tooltip is the full bucket label, a line break and the value text passed in.
        Assert.Equal(bucket + "\nS/ 5.00", SalesReportText.BarToolTip(start, granularity, "S/ 5.00", Display));
    }

    /// <summary>
    /// Axis figures drop the symbol and the fixed two places, so 1234.5 keeps a single decimal.
    /// </summary>
    [Theory]
    [InlineData(ReportMetric.SalesCount, 1500, "1,500")]
    [InlineData(ReportMetric.Margin, 12.5, "12.5 %")]
    [InlineData(ReportMetric.NetSales, 1234.5, "1,234.5")]
    public void ScaleValue_writes_axis_figures_without_symbol(ReportMetric metric, double value, string expected)
    {
        Assert.Equal(expected, Invariant(() => SalesReportText.ScaleValue(metric, value)));
    }

    /// <summary>
    /// A nonzero cash rounding adds its row after the discounts; without profit, the cost, profit
    /// and margin rows are left out.
    /// </summary>
    [Theory]
    [InlineData(0, true, "Ventas brutas|Descuentos|Devoluciones|Ventas netas|N.º de ventas|Venta promedio|Costo|Ganancia|Margen")]
    [InlineData(0.02, false, "Ventas brutas|Descuentos|Redondeo del efectivo|Devoluciones|Ventas netas|N.º de ventas|Venta promedio")]
    public void SummaryRows_list_the_figures_in_order(double rounding, bool showsProfit, string labels)
    {
        var rows = Invariant(() => SalesReportText.SummaryRows(Totals(cashRounding: (decimal)rounding), showsProfit, "S/"));

        Assert.Equal(labels.Split('|'), rows.Select(row => row.Label));
        var discounts = rows.Single(row => row.Label == "Descuentos");
        // Deductions are both printed and stored as negative numbers, here -10 for the discounts.
        Assert.Equal(("-S/ 10.00", -10m, ReportFigureKind.Money), (discounts.Text, discounts.Number, discounts.Kind));
        // Only net sales and, when it is shown, profit are marked as totals.
        Assert.Equal(["Ventas netas", .. showsProfit ? new[] { "Ganancia" } : []], rows.Where(row => row.IsTotal).Select(row => row.Label));
        Assert.Equal(ReportFigureKind.Count, rows.Single(row => row.Label == "N.º de ventas").Kind);
    }

    /// <summary>
    /// 110 - 10 + 0.02 - 5 = 95.02, so the breakdown ends at the net sales it adds up to.
    /// </summary>
    [Theory]
    [InlineData(0, "Ventas brutas=S/ 110.00|Descuentos=-S/ 10.00|Devoluciones=-S/ 5.00|Ventas netas=S/ 95.00")]
    [InlineData(0.02, "Ventas brutas=S/ 110.00|Descuentos=-S/ 10.00|Redondeo del efectivo=S/ 0.02|Devoluciones=-S/ 5.00|Ventas netas=S/ 95.02")]
    public void NetSalesBreakdown_adds_up_to_the_net_sales(double rounding, string expected)
    {
        var rows = Invariant(() => SalesReportText.NetSalesBreakdown(Totals(cashRounding: (decimal)rounding), "S/"));

        Assert.Equal(expected, string.Join("|", rows.Select(row => row.Label + "=" + row.Value)));
        Assert.True(rows[^1].IsTotal);
    }

    /// <summary>
    /// With nothing uncosted and nothing annulled, both notes are null; 30 uncosted and one
    /// annulled sale of 12 give a note each.
    /// </summary>
    [Theory]
    [InlineData(0, 0, null, null)]
    [InlineData(30, 1, "S/ 30.00 vendidos sin costo registrado", "1 anulada (S/ 12.00)")]
    public void Notes_appear_only_when_there_is_something_to_say(double uncosted, int annulledCount, string? uncostedNote, string? annulledNote)
    {
        var annulled = Enumerable.Range(1, annulledCount).Select(n => new AnnulledSale(n, new DateTime(2026, 8, 3, 9, 30, 0), 12m)).ToList();
        var totals = Totals(uncosted: (decimal)uncosted, annulled: annulled);

        Assert.Equal(uncostedNote, Invariant(() => SalesReportText.Uncosted(totals, "S/")));
        Assert.Equal(annulledNote, Invariant(() => SalesReportText.Annulled(totals, "S/")));
        if (annulledCount > 0)
        {
            // The tooltip lists each annulled sale by number, date, time and amount.
            Assert.Equal("Venta N.º 1 del 03/08/2026 09:30: S/ 12.00", Invariant(() => SalesReportText.AnnulledToolTip(totals, "S/", Display)));
        }
    }

    /// <summary>
    /// Today, while ongoing, ends at the range end of 14:30; last month's exclusive end of 08-01 is
    /// printed as its last day, 31/07.
    /// </summary>
    [Theory]
    [InlineData(ReportPeriodKind.Today, true, "Hoy hasta las 14:30")]
    [InlineData(ReportPeriodKind.Yesterday, false, "Ayer")]
    [InlineData(ReportPeriodKind.LastMonth, false, "Del 01/07/2026 al 31/07/2026")]
    public void CurrentPeriod_names_the_legend(ReportPeriodKind kind, bool ongoing, string expected)
    {
        var range = kind switch
        {
            ReportPeriodKind.Today => new ReportRange(new DateTime(2026, 8, 3), new DateTime(2026, 8, 3, 14, 30, 0), ongoing),
            ReportPeriodKind.Yesterday => new ReportRange(new DateTime(2026, 8, 2), new DateTime(2026, 8, 3), ongoing),
            _ => new ReportRange(new DateTime(2026, 7, 1), new DateTime(2026, 8, 1), ongoing),
        };

        Assert.Equal(expected, SalesReportText.CurrentPeriod(kind, range, Display));
    }
}
