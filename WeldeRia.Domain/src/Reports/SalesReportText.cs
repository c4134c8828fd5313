using System.Globalization;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Text;

namespace WeldeRia.Domain.Reports;

/// <summary>
/// The sales report's words and figures as the screen, the PDF and the spreadsheet show them:
/// labels, money, percentages, breakdowns and the period names of the rows and the chart.
/// </summary>
public static class SalesReportText
{
    /// <summary>What a missing figure shows, so it never reads as zero.</summary>
    public const string NoFigure = "—";

    private static readonly string[] MonthNames =
    [
        "enero", "febrero", "marzo", "abril", "mayo", "junio",
        "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre",
    ];

    private static readonly string[] MonthShortNames =
    [
        "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic",
    ];

    private static CultureInfo Culture => CultureInfo.CurrentCulture;

    /// <summary>The name of a metric, as its card and the chart title show it.</summary>
    public static string Label(ReportMetric metric) => metric switch
    {
        ReportMetric.SalesCount => "N.º de ventas",
        ReportMetric.AverageSale => "Venta promedio",
        ReportMetric.Profit => "Ganancia",
        ReportMetric.Margin => "Margen",
        _ => "Ventas netas",
    };

    /// <summary>The title of the table with one row per period, such as "Ventas por día".</summary>
    public static string RowsTitle(ReportGranularity granularity) => "Ventas " + By(granularity);

    /// <summary>The header of the period column, such as "Día".</summary>
    public static string RowHeader(ReportGranularity granularity) => granularity switch
    {
        ReportGranularity.Hour => "Hora",
        ReportGranularity.Week => "Semana",
        ReportGranularity.Month => "Mes",
        ReportGranularity.Year => "Año",
        _ => "Día",
    };

    /// <summary>The grouping choice, such as "Por día".</summary>
    public static string Grouping(ReportGranularity granularity)
    {
        var by = By(granularity);
        return char.ToUpperInvariant(by[0]) + by[1..];
    }

    /// <summary>
    /// Money with the report's currency symbol, such as "S/ 1,234.50"; a loss puts its minus
    /// ahead of the symbol, as in "-S/ 10.00".
    /// </summary>
    public static string Money(decimal amount, string currency) =>
        (amount < 0m ? "-" : "") + ForeignMoney.MainText(currency, Math.Abs(amount), Culture);

    /// <summary>A percentage given as a whole number, such as 25.5 → "25.5 %".</summary>
    public static string Percent(decimal percent) =>
        percent.ToString("N1", Culture) + " %";

    /// <summary>
    /// A metric's figure: a count, a percentage or money; a missing figure shows
    /// <see cref="NoFigure"/>.
    /// </summary>
    public static string Value(ReportMetric metric, decimal? value, string currency) => value switch
    {
        null => NoFigure,
        { } figure when metric == ReportMetric.SalesCount => figure.ToString("N0", Culture),
        { } figure when metric == ReportMetric.Margin => Percent(figure),
        { } figure => Money(figure, currency),
    };

    /// <summary>
    /// The change against the previous period, in percent, with its sign, such as "+12.5 %";
    /// empty when there is nothing to compare with.
    /// </summary>
    public static string Change(decimal? change) => change switch
    {
        null => string.Empty,
        > 0m => "+" + Percent(change.Value),
        _ => Percent(change.Value),
    };

    /// <summary>
    /// What the change compares with: the previous period and its figure, or that it had no sales.
    /// </summary>
    public static string ChangeToolTip(string previousPeriod, string? previousValue) =>
        previousValue is null
            ? $"{previousPeriod}: sin ventas"
            : $"{previousPeriod}: {previousValue}";

    /// <summary>How the net sales are reached, mentioning cash rounding only when there was some.</summary>
    public static string NetSalesHelpFor(SalesReportTotals totals, string currency)
    {
        ArgumentNullException.ThrowIfNull(totals);
        return totals.CashRounding == 0m
            ? "Ventas brutas menos descuentos y devoluciones."
            : "Ventas brutas menos descuentos y devoluciones, con el redondeo del efectivo " +
              $"({Money(totals.CashRounding, currency)}).";
    }

    /// <summary>The net sales line by line: gross, discounts, rounding (when any), returns, net.</summary>
    public static IReadOnlyList<ReportBreakdownRow> NetSalesBreakdown(SalesReportTotals totals, string currency)
    {
        ArgumentNullException.ThrowIfNull(totals);
        return NetSales(totals.GrossSales, totals.Discounts, totals.CashRounding, totals.Returns, totals.NetSales, currency);
    }

    /// <inheritdoc cref="NetSalesBreakdown(SalesReportTotals, string)"/>
    public static IReadOnlyList<ReportBreakdownRow> NetSalesBreakdown(ReportBucket bucket, string currency)
    {
        ArgumentNullException.ThrowIfNull(bucket);
        return NetSales(bucket.GrossSales, bucket.Discounts, bucket.CashRounding, bucket.Returns, bucket.NetSales, currency);
    }

    /// <summary>The gross sales under the net figure; null when the period sold nothing.</summary>
    public static string? GrossSales(SalesReportTotals totals, string currency)
    {
        ArgumentNullException.ThrowIfNull(totals);
        return totals.IsEmpty ? null : "Ventas brutas: " + Money(totals.GrossSales, currency);
    }

    /// <summary>The annulled sales of the period, such as "2 anuladas (S/ 40.00)"; null when none.</summary>
    public static string? Annulled(SalesReportTotals totals, string currency)
    {
        ArgumentNullException.ThrowIfNull(totals);
        return totals.Annulled.Count == 0
            ? null
            : $"{Plural.Count(totals.Annulled.Count, "anulada", "anuladas")} ({Money(totals.AnnulledAmount, currency)})";
    }

    /// <summary>One line per annulled sale: its number, when it was sold and its amount.</summary>
    public static string AnnulledToolTip(SalesReportTotals totals, string currency, DateTimeDisplay display)
    {
        ArgumentNullException.ThrowIfNull(totals);
        ArgumentNullException.ThrowIfNull(display);
        return string.Join("\n", totals.Annulled.Select(sale =>
            $"Venta N.º {sale.SaleNumber.ToString(CultureInfo.InvariantCulture)} del {display.DateAndTime(sale.SoldAt)}: {Money(sale.Amount, currency)}"));
    }

    /// <summary>How the average is reached: the net sales over the number of sales.</summary>
    public static string AverageSaleBreakdown(SalesReportTotals totals, string currency)
    {
        ArgumentNullException.ThrowIfNull(totals);
        return $"{Money(totals.NetSales, currency)} en ventas netas ÷ {Plural.Count(totals.SalesCount, "venta", "ventas")}";
    }

    /// <summary>The profit line by line: what was sold with a cost, the cost, the profit.</summary>
    public static IReadOnlyList<ReportBreakdownRow> ProfitBreakdown(SalesReportTotals totals, string currency)
    {
        ArgumentNullException.ThrowIfNull(totals);
        return Profit(totals.CostedSales, totals.Cost, totals.Profit, currency);
    }

    /// <inheritdoc cref="ProfitBreakdown(SalesReportTotals, string)"/>
    public static IReadOnlyList<ReportBreakdownRow> ProfitBreakdown(ReportBucket bucket, string currency)
    {
        ArgumentNullException.ThrowIfNull(bucket);
        return Profit(bucket.CostedSales, bucket.Cost, bucket.Profit, currency);
    }

    /// <summary>What was sold without a cost and so is left out of the profit; null when nothing was.</summary>
    public static string? Uncosted(SalesReportTotals totals, string currency)
    {
        ArgumentNullException.ThrowIfNull(totals);
        return totals.UncostedSales > 0m
            ? $"{Money(totals.UncostedSales, currency)} vendidos sin costo registrado"
            : null;
    }

    /// <summary>The margin line by line: the profit over what was sold with a cost.</summary>
    public static IReadOnlyList<ReportBreakdownRow> MarginBreakdown(SalesReportTotals totals, string currency)
    {
        ArgumentNullException.ThrowIfNull(totals);
        return
        [
            new("Ganancia", Money(totals.Profit, currency)),
            new("Vendido con costo", Money(totals.CostedSales, currency)),
            new("Margen", totals.Margin is { } margin ? Percent(margin) : NoFigure, IsTotal: true),
        ];
    }

    /// <summary>The previous period's margin, the one figure the margin card is set against.</summary>
    public static string MarginToolTip(decimal? previousMargin) =>
        previousMargin is { } margin
            ? "Periodo anterior: " + Percent(margin)
            : "El periodo anterior no tiene margen.";

    /// <summary>What the margin measures, and that sales without a cost are left out.</summary>
    public static string MarginHelp(SalesReportTotals totals, string currency)
    {
        ArgumentNullException.ThrowIfNull(totals);
        const string help = "La ganancia sobre lo vendido con costo, en porcentaje.";
        return totals.UncostedSales > 0m
            ? $"{help} No cuenta {Money(totals.UncostedSales, currency)} vendidos sin costo."
            : help;
    }

    /// <summary>
    /// The name of a period in the table: the hour, the date, the week's first day, the month
    /// and year, or the year.
    /// </summary>
    public static string BucketLabel(DateTime start, ReportGranularity granularity, DateTimeDisplay display)
    {
        ArgumentNullException.ThrowIfNull(display);
        return granularity switch
        {
            ReportGranularity.Hour => display.Time(start),
            ReportGranularity.Week => "Semana del " + display.Date(start),
            ReportGranularity.Month => Capital(MonthNames[start.Month - 1]) + " de " + Year(start),
            ReportGranularity.Year => Year(start),
            _ => display.Date(start),
        };
    }

    /// <summary>The short name of a period under the chart, such as "14:00", "01/08" or "ago 2026".</summary>
    public static string AxisLabel(DateTime start, ReportGranularity granularity, DateTimeDisplay display)
    {
        ArgumentNullException.ThrowIfNull(display);
        return granularity switch
        {
            ReportGranularity.Hour => display.Time(start),
            ReportGranularity.Month => MonthShortNames[start.Month - 1] + " " + Year(start),
            ReportGranularity.Year => Year(start),
            _ => display.DayMonth(start),
        };
    }

    /// <summary>A bar's tooltip: its period over its figure.</summary>
    public static string BarToolTip(DateTime start, ReportGranularity granularity, string value, DateTimeDisplay display) =>
        BucketLabel(start, granularity, display) + "\n" + value;

    /// <summary>The chart's title, such as "Ventas netas por día".</summary>
    public static string ChartTitle(ReportMetric metric, ReportGranularity granularity) =>
        Label(metric) + " " + By(granularity);

    /// <summary>
    /// The legend of the current period: "Hoy" or "Ayer", else its dates; an ongoing one adds
    /// up to when, as in "Hoy hasta las 14:30".
    /// </summary>
    public static string CurrentPeriod(ReportPeriodKind kind, ReportRange range, DateTimeDisplay display)
    {
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(display);
        var until = range.IsOngoing ? " hasta " + SpanishTime.WithArticle(display.Time(range.End)) : "";
        var name = kind is ReportPeriodKind.Today or ReportPeriodKind.Yesterday
            ? ReportPeriods.Label(kind)
            : ReportPeriods.DescribeRange(range, display);
        return name + until;
    }

    /// <summary>A value on the chart's scale: a whole count, a percentage, or money without its symbol.</summary>
    public static string ScaleValue(ReportMetric metric, double value) => metric switch
    {
        ReportMetric.SalesCount => value.ToString("#,##0", Culture),
        ReportMetric.Margin => value.ToString("#,##0.#", Culture) + " %",
        _ => value.ToString("#,##0.##", Culture),
    };

    /// <summary>
    /// The summary table: gross, discounts, cash rounding (when any), returns, net, the number of
    /// sales and the average, then cost, profit, margin and unknown-cost sales when profit is shown.
    /// </summary>
    public static IReadOnlyList<ReportSummaryRow> SummaryRows(SalesReportTotals totals, bool showsProfit, string currency)
    {
        ArgumentNullException.ThrowIfNull(totals);
        var rows = new List<ReportSummaryRow>
        {
            MoneyRow("Ventas brutas", totals.GrossSales, currency),
            MoneyRow("Descuentos", -totals.Discounts, currency),
        };
        if (totals.CashRounding != 0m)
        {
            rows.Add(MoneyRow("Redondeo del efectivo", totals.CashRounding, currency));
        }

        rows.Add(MoneyRow("Devoluciones", -totals.Returns, currency));
        rows.Add(MoneyRow("Ventas netas", totals.NetSales, currency, isTotal: true));
        rows.Add(new("N.º de ventas", totals.SalesCount.ToString("N0", Culture), totals.SalesCount, ReportFigureKind.Count));
        rows.Add(totals.AverageSale is { } average
            ? MoneyRow("Venta promedio", average, currency)
            : new("Venta promedio", NoFigure, null, ReportFigureKind.Money));
        if (totals.Annulled.Count > 0)
        {
            rows.Add(MoneyRow("Ventas anuladas", totals.AnnulledAmount, currency));
        }

        if (showsProfit)
        {
            rows.Add(MoneyRow("Costo", -totals.Cost, currency));
            rows.Add(MoneyRow("Ganancia", totals.Profit, currency, isTotal: true));
            rows.Add(totals.Margin is { } margin
                ? new("Margen", Percent(margin), margin, ReportFigureKind.Percent)
                : new("Margen", NoFigure, null, ReportFigureKind.Percent));
            if (totals.UncostedSales > 0m)
            {
                rows.Add(MoneyRow("Vendido sin costo", totals.UncostedSales, currency));
            }
        }

        return rows;
    }

    private static string By(ReportGranularity granularity) => granularity switch
    {
        ReportGranularity.Hour => "por hora",
        ReportGranularity.Week => "por semana",
        ReportGranularity.Month => "por mes",
        ReportGranularity.Year => "por año",
        _ => "por día",
    };

    private static IReadOnlyList<ReportBreakdownRow> NetSales(
        decimal gross, decimal discounts, decimal rounding, decimal returns, decimal net, string currency)
    {
        var rows = new List<ReportBreakdownRow>
        {
            new("Ventas brutas", Money(gross, currency)),
            new("Descuentos", Money(-discounts, currency)),
        };
        if (rounding != 0m)
        {
            rows.Add(new("Redondeo del efectivo", Money(rounding, currency)));
        }

        rows.Add(new("Devoluciones", Money(-returns, currency)));
        rows.Add(new("Ventas netas", Money(net, currency), IsTotal: true));
        return rows;
    }

    private static IReadOnlyList<ReportBreakdownRow> Profit(decimal costedSales, decimal cost, decimal profit, string currency) =>
    [
        new("Vendido con costo", Money(costedSales, currency)),
        new("Costo", Money(-cost, currency)),
        new("Ganancia", Money(profit, currency), IsTotal: true),
    ];

    private static ReportSummaryRow MoneyRow(string label, decimal amount, string currency, bool isTotal = false) =>
        new(label, Money(amount, currency), amount, ReportFigureKind.Money, isTotal);

    private static string Year(DateTime start) => start.Year.ToString(CultureInfo.InvariantCulture);

    private static string Capital(string word) => char.ToUpperInvariant(word[0]) + word[1..];
}
