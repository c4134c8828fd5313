/*
 * Builds a sales report PDF with QuestPDF and writes it to a file. The A4 page layout has a header
 * with the title, period and generation time, and a footer with page numbering. The content column
 * holds, in order, a summary table, a chart, a per-period table, product and category tables, a
 * payment method table and, optionally, a users table. Every detail table goes through
 * AddReportTable, which pairs (label, relative width, is-figure) headers with rows of already
 * formatted strings by position. The data.ShowsProfit flag picks both the profit headers and the
 * matching row shapes, so the two always line up. The second half holds internal cell styles and
 * line helpers for a cash-closing report.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;
using WeldeRia.Domain.Reports;
using WeldeRia.Domain.Sales;

namespace WeldeRia.WPF.Services;

public partial class PdfExportService
{
    /// <summary>
    /// Builds the whole document and writes it to filePath in one call through GeneratePdf at the
    /// end. The page template below repeats on every page, and the content flows across as many
    /// pages as it needs.
    /// </summary>
    public void ExportSalesReportToPdf(SalesReportExportData data, string filePath)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                // The 9-point Arial default applies to all text on the page unless a call
                // overrides the size, as the titles do.
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                page.Header().Column(column =>
                {
                    column.Item().Text("Reporte de ventas").FontSize(20).SemiBold();
                    column.Item().Text(data.Period).FontSize(11);
                    column.Item().Text("Generado el: " + Dates.DateAndTimeWithSeconds(data.GeneratedAt))
                        .FontSize(10).FontColor(Colors.Grey.Darken1);
                });

                page.Content().PaddingVertical(0.6f, Unit.Centimetre).Column(column =>
                {
                    // Puts 14 points between each section: summary, chart and the tables.
                    column.Spacing(14);
                    // The summary is a fixed 300-point-wide table split 3:2 between label and
                    // value. Values use ReportMoneyCell, so they are right-aligned.
                    column.Item().Width(300).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(2);
                        });
                        foreach (var row in SalesReportText.SummaryRows(data.Report.Totals, data.ShowsProfit, data.Currency))
                        {
                            var label = table.Cell().Element(ReportCell).Text(row.Label);
                            var value = table.Cell().Element(ReportMoneyCell).Text(row.Text);
                            // A total row bolds both of its cells, which keeps the label and the
                            // figure visually paired.
                            if (row.IsTotal) { label.SemiBold(); value.SemiBold(); }
                        }
                    });
                    AddReportChart(column, data);

                    // Las columnas de ganancia solo se imprimen si el reporte muestra ganancia; las
                    // demas — incluida la cantidad — van siempre.
                    var bucketHeaders = data.ShowsProfit
                        ? new[]
                        {
                            (SalesReportText.RowHeader(data.Granularity), 3.4f, false),
                            ("N.º de ventas", 1.5f, true),
                            ("Ventas netas", 1.8f, true),
                            ("Venta promedio", 1.8f, true),
                            ("Ganancia", 1.8f, true),
                            ("Margen", 1.2f, true)
                        }
                        : new[]
                        {
                            (SalesReportText.RowHeader(data.Granularity), 3.4f, false),
                            ("N.º de ventas", 1.5f, true),
                            ("Ventas netas", 1.8f, true),
                            ("Venta promedio", 1.8f, true)
                        };
                    // Each row array must match bucketHeaders in length and order: six strings
                    // with profit and four without. The values are taken as strings, so the period
                    // rows arrive already formatted.
                    AddReportTable(column, SalesReportText.RowsTitle(data.Granularity),
                        bucketHeaders,
                        data.Rows.Select(r => data.ShowsProfit
                            ? new[] { r.Period, r.SalesCount, r.NetSales, r.AverageSale, r.Profit, r.Margin }
                            : new[] { r.Period, r.SalesCount, r.NetSales, r.AverageSale }));

                    // Products and categories share one layout and differ only in the title and
                    // the name column header.
                    AddItemsTable(column, "Productos", "Producto", data.Report.Products, data.ShowsProfit, data.Currency);
                    AddItemsTable(column, "Categorías", "Categoría", data.Report.Categories, data.ShowsProfit, data.Currency);
                    // The sale count uses "N0" with the invariant culture, so 1234 prints as
                    // "1,234" whatever the machine's locale is.
                    AddReportTable(column, "Métodos de pago",
                        new[] { ("Método de pago", 3f, false), ("N.º de ventas", 1.5f, true), ("Monto", 2f, true) },
                        data.Report.Methods.Select(m => new[]
                        {
                            m.Method,
                            m.SalesCount.ToString("N0", CultureInfo.InvariantCulture),
                            SalesReportText.Money(m.Amount, data.Currency)
                        }));

                    // The users section is left out entirely, title included, when ShowsUsers is
                    // false.
                    if (data.ShowsUsers)
                        AddReportTable(column, "Usuarios",
                            new[] { ("Usuario", 3f, false), ("N.º de ventas", 1.5f, true), ("Ventas netas", 2f, true), ("Venta promedio", 2f, true) },
                            data.Users.Select(u => new[] { u.User, u.SalesCount, u.NetSales, u.AverageSale }));
                });

                // QuestPDF fills in the current and total page numbers while rendering, producing
                // text such as "... - Página 2 de 5".
                page.Footer().AlignCenter().Text(text =>
                {
                    text.Span("Generado automáticamente por WeldeRia").FontSize(9).FontColor(Colors.Grey.Medium);
                    text.Span(" - Página ");
                    text.CurrentPageNumber();
                    text.Span(" de ");
                    text.TotalPages();
                });
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>Una tabla de ventas para productos o categorías. Las columnas de costo, ganancia
    /// y margen salen solo si el reporte muestra ganancia.</summary>
    private static void AddItemsTable(
        ColumnDescriptor column, string title, string nameHeader, IReadOnlyList<ReportItemRow> items,
        bool showsProfit, string? currency)
    {
        // The name column is the widest at 4 relative units and is not a figure, so its header and
        // cells stay left-aligned.
        var firstHeader = (nameHeader, 4f, false);
        // Both branches build the same tuple type: a header array and a deferred Select of string
        // rows. Cost, profit and margin are nullable, and a missing value prints "—" rather than a
        // misleading zero.
        var (headers, rows) = showsProfit
            ? (new[]
                {
                    firstHeader,
                    ("Cantidad", 1.4f, true),
                    ("Ventas netas", 1.8f, true),
                    ("Costo", 1.8f, true),
                    ("Ganancia", 1.8f, true),
                    ("Margen", 1.2f, true)
                },
                items.Select(item => new[]
                {
                    item.Name,
                    QuantityInput.Render(item.Quantity, CultureInfo.InvariantCulture),
                    SalesReportText.Money(item.NetSales, currency),
                    item.Cost is { } cost ? SalesReportText.Money(cost, currency) : "—",
                    item.Profit is { } profit ? SalesReportText.Money(profit, currency) : "—",
                    item.Margin is { } margin ? SalesReportText.Percent(margin) : "—"
                }))
            : (new[]
                {
                    firstHeader,
                    ("Cantidad", 1.4f, true),
                    ("Ventas netas", 1.8f, true)
                },
                items.Select(item => new[]
                {
                    item.Name,
                    QuantityInput.Render(item.Quantity, CultureInfo.InvariantCulture),
                    SalesReportText.Money(item.NetSales, currency)
                }));

        // The rows are still an unevaluated query here, and AddReportTable's row loop is what
        // enumerates them.
        AddReportTable(column, title, headers, rows);
    }

    /// <summary>Gráfico del reporte, con la leyenda de los períodos comparados.</summary>
    private static void AddReportChart(ColumnDescriptor column, SalesReportExportData data)
    {
        // ShowEntire keeps the title, legend and image together. If they do not fit in the space
        // left on a page, they move to the next page instead of splitting.
        column.Item().ShowEntire().Column(chart =>
        {
            chart.Spacing(4);
            chart.Item().Text(data.ChartTitle).FontSize(12).SemiBold();

            // The legend row is drawn only when both labels are non-null. If either is null, the
            // chart appears without a legend.
            if (data.Legends is ({ } current, { } previous))
                chart.Item().Row(legend =>
                {
                    legend.Spacing(4);
                    // The 8×8 swatches use the same ReportChartColors.Paper colours as the chart
                    // series, converted to hex for QuestPDF.
                    legend.AutoItem().AlignMiddle().Width(8).Height(8).Background(ToHex(ReportChartColors.Paper.Current));
                    legend.AutoItem().PaddingRight(12).Text(current).FontSize(9).FontColor(Colors.Grey.Darken2);
                    legend.AutoItem().AlignMiddle().Width(8).Height(8).Background(ToHex(ReportChartColors.Paper.Previous));
                    legend.AutoItem().Text(previous).FontSize(9).FontColor(Colors.Grey.Darken2);
                });

            // The callback receives the slot's real pixel size and DPI, so the PNG is rendered to
            // fit the 190-point height and the full column width, not scaled afterwards.
            chart.Item().Height(190).Image(request =>
                SalesReportChart.RenderPng(data.Chart, request.ImageSize.Width, request.ImageSize.Height, request.Dpi));
        });
    }

    /// <summary>
    /// Builds an uppercase #RRGGBB string and drops alpha, so SKColor(255, 128, 0) becomes
    /// "#FF8000".
    /// </summary>
    private static string ToHex(SKColor color) =>
        $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";

    /// <summary>
    /// Writes a bold title and then a table whose columns take relative widths from the headers.
    /// Each row must hold exactly headers.Length strings, because cells fill the grid in order and
    /// headers[i] is indexed by the row position.
    /// </summary>
    private static void AddReportTable(
        ColumnDescriptor column,
        string title,
        (string Label, float Width, bool IsFigure)[] headers,
        IEnumerable<string[]> rows)
    {
        column.Item().Text(title).FontSize(12).SemiBold();
        column.Item().Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                foreach (var header in headers) columns.RelativeColumn(header.Width);
            });

            table.Header(header =>
            {
                // IsFigure right-aligns the header so it sits over its right-aligned numbers.
                foreach (var (label, _, isFigure) in headers)
                    header.Cell().Element(isFigure ? ReportFigureHeaderCell : ReportHeaderCell).Text(label).SemiBold();
            });

            foreach (var row in rows)
            {
                // The style for each cell follows its column: figure columns get ReportMoneyCell
                // and text columns get ReportCell.
                for (var i = 0; i < row.Length; i++)
                    table.Cell().Element(headers[i].IsFigure ? ReportMoneyCell : ReportCell).Text(row[i]);
            }
        });
    }

    /// <summary>
    /// Header cells get a light grey fill and 5-point padding. Body cells use 4-point padding, so
    /// headers stand slightly taller.
    /// </summary>
    private static IContainer ReportHeaderCell(IContainer container) =>
        container.Border(1).BorderColor(Colors.Grey.Lighten1).Background(Colors.Grey.Lighten3).Padding(5);

    private static IContainer ReportFigureHeaderCell(IContainer container) =>
        ReportHeaderCell(container).AlignRight();

    private static IContainer ReportCell(IContainer container) =>
        container.Border(1).BorderColor(Colors.Grey.Lighten1).Padding(4);

    private static IContainer ReportMoneyCell(IContainer container) =>
        container.Border(1).BorderColor(Colors.Grey.Lighten1).Padding(4).AlignRight();

    // ── Reporte de cierre de caja ────────────────────────────────────────

    /// <summary>Título de la fila de diferencia: null → sin detalle; positivo → sobrante;
    /// negativo → faltante; cero → la caja cuadra.</summary>
    internal static string DescribeDifference(decimal? difference) => difference switch
    {
        null => "Diferencia",
        > 0 => "Diferencia (sobrante)",
        < 0 => "Diferencia (faltante)",
        _ => "Diferencia (la caja cuadra)"
    };

    /// <summary>
    /// The Summary, Methods, Movements, Sales and Count header styles shown here are identical: a
    /// grey border, a dark blue fill and 5-point padding. Their matching body cells drop the fill.
    /// </summary>
    internal static IContainer SummaryHeaderCell(IContainer container) => container
        .Border(1).BorderColor(Colors.Grey.Lighten1)
        .Background(Colors.Blue.Darken3).Padding(5);

    internal static IContainer SummaryCell(IContainer container) => container
        .Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5);

    /// <summary>
    /// The label takes the remaining width, and the amount gets only the width it needs, 2 mm to
    /// the right. Replacing " %" with a non-breaking space keeps a percent sign from wrapping away
    /// from the word before it, so "IVA 16 %" stays on one line.
    /// </summary>
    internal static void AmountLine(ColumnDescriptor col, string label, string amount) => col.Item()
        .Row(row =>
        {
            row.RelativeItem().Text(label.Replace(" %", "\u00A0%"));
            row.AutoItem().PaddingLeft(2, Unit.Millimetre)
                .Text(amount);
        });

    /// <summary>
    /// Draws a 1-point dark grey horizontal line, with 2 points of space above it unless the caller
    /// passes another value.
    /// </summary>
    internal static void Rule(
        ColumnDescriptor col,
        float topPadding = 2) => col.Item()
            .PaddingTop(topPadding)
            .LineHorizontal(1).LineColor(Colors.Grey.Darken2);

    /// <summary>
    /// Lays out exactly like AmountLine, including the non-breaking space before "%".
    /// </summary>
    internal static void TotalLine(ColumnDescriptor col, string label, string amount) => col.Item()
        .Row(row =>
        {
            row.RelativeItem().Text(label.Replace(" %", "\u00A0%"));
            row.AutoItem().PaddingLeft(2, Unit.Millimetre)
                .Text(amount);
        });

    internal static IContainer MethodsHeaderCell(IContainer container) => container
        .Border(1).BorderColor(Colors.Grey.Lighten1)
        .Background(Colors.Blue.Darken3).Padding(5);

    internal static IContainer MethodsCell(IContainer container) => container
        .Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5);

    internal static IContainer MovementsHeaderCell(IContainer container) => container
        .Border(1).BorderColor(Colors.Grey.Lighten1)
        .Background(Colors.Blue.Darken3).Padding(5);

    internal static IContainer MovementsCell(IContainer container) => container
        .Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5);

    internal static IContainer SalesHeaderCell(IContainer container) => container
        .Border(1).BorderColor(Colors.Grey.Lighten1)
        .Background(Colors.Blue.Darken3).Padding(5);

    internal static IContainer SalesCell(IContainer container) => container
        .Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5);

    internal static IContainer CountHeaderCell(IContainer container) => container
        .Border(1).BorderColor(Colors.Grey.Lighten1)
        .Background(Colors.Blue.Darken3).Padding(5);

    /// <summary>
    /// Pairs with CountHeaderCell as the body style: a border and 5-point padding with no fill.
    /// </summary>
    internal static IContainer CountCell(IContainer container) => container
        .Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5);
}
