/*
 * Lays out three PDF reports with QuestPDF: a table of sale returns, a customer debt kardex and a
 * cash session report. The returns layout only adds a page to a container its caller supplies. The
 * other two each build a whole document and write it to the given path. All three share one page
 * frame: A4 landscape, white background, Arial, a header with a title and the generation time, and
 * a centred footer reading "Página X de Y". Table rows are built by adding cells in column order,
 * so each row's cell count must match its column definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WeldeRia.WPF.Services;

public partial class PdfExportService
{
    /// <summary>
    /// Adds one page definition to the caller's container and writes no file itself. QuestPDF flows
    /// the table onto as many physical pages as the rows need, so one call can yield several pages.
    /// </summary>
    private static void AddReturnsPages(
        IDocumentContainer container,
        IReadOnlyList<SaleReturnExportData> returns,
        DateTime generationDate,
        string filterDescription,
        string currencySymbol)
    {
        container.Page(page =>
        {
            // A 1.5 cm margin and 9-point text, smaller than the kardex page, which leaves room
            // for nine columns across the landscape width.
            page.Size(PageSizes.A4.Landscape());
            page.Margin(1.5f, Unit.Centimetre);
            page.PageColor(Colors.White);
            page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

            page.Header().Column(column =>
            {
                column.Item().Text("Devoluciones")
                    .FontSize(20)
                    .SemiBold()
                    .FontColor(Colors.Blue.Darken3);

                column.Item().Text($"Generado el: {Dates.DateAndTimeWithSeconds(generationDate)}")
                    .FontSize(10)
                    .FontColor(Colors.Grey.Darken1);

                // The suffix is fixed text, so the header always says the filter is by return
                // date, whatever filterDescription contains.
                column.Item().Text(filterDescription + "  |  Por la fecha de la devolución")
                    .FontSize(10)
                    .FontColor(Colors.Grey.Darken1);
            });

            page.Content()
                .PaddingVertical(1, Unit.Centimetre)
                .Table(table =>
                {
                    // Nine relative widths summing to 18.2. The products column, for example, gets
                    // 3.6/18.2, about 20% of the usable width. The count must equal the eight left
                    // headers plus the money header.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(2.1f);
                        columns.RelativeColumn(1.1f);
                        columns.RelativeColumn(2.2f);
                        columns.RelativeColumn(1.4f);
                        columns.RelativeColumn(3.6f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(2.6f);
                        columns.RelativeColumn(2.4f);
                        columns.RelativeColumn(1.6f);
                    });

                    // QuestPDF repeats a table header on every page the table spans, so column
                    // titles stay visible on long lists.
                    table.Header(header =>
                    {
                        string[] leftHeaders =
                        [
                            "Fecha",
                            "N.º de venta",
                            "Cliente",
                            "Tipo",
                            "Productos devueltos",
                            "Vuelve al stock",
                            "Cómo se devolvió",
                            "Motivo"
                        ];

                        foreach (string headerText in leftHeaders)
                        {
                            header.Cell()
                                .Element(HeaderStyle)
                                .Text(headerText)
                                .FontColor(Colors.White)
                                .SemiBold();
                        }

                        // The money column is defined last and styled on its own. It must stay the
                        // final definition and the final cell added in each row.
                        header.Cell()
                            .Element(MoneyHeaderCellStyle)
                            .Text("Total devuelto")
                            .FontColor(Colors.White)
                            .SemiBold();
                    });

                    // Cells fill the grid left to right and wrap after the ninth, so the order of
                    // these nine calls must match the header order. An empty list still draws the
                    // table with only its header row.
                    foreach (SaleReturnExportData item in returns)
                    {
                        table.Cell().Element(CellStyle).Text(Dates.DateAndTime(item.ReturnDateTimeLocal));
                        table.Cell().Element(CellStyle).Text(item.SaleNumber.ToString());
                        table.Cell().Element(CellStyle).Text(item.CustomerName);
                        table.Cell().Element(CellStyle).Text(item.Kind);
                        table.Cell().Element(CellStyle).Text(item.Products);
                        table.Cell().Element(CellStyle).AlignCenter().Text(item.BackToStock);
                        table.Cell().Element(CellStyle).Text(item.HowReturned);
                        table.Cell().Element(CellStyle).Text(item.Reason);
                        // The total is printed through ReportMoney with the currency symbol the
                        // caller passed in, not one read from the item.
                        table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, item.Total));
                    }
                });

            page.Footer()
                .AlignCenter()
                .Text(text =>
                {
                    text.Span("Generado automáticamente por WeldeRia")
                        .FontSize(9)
                        .FontColor(Colors.Grey.Medium);

                    text.Span(" - Página ");
                    text.CurrentPageNumber();
                    text.Span(" de ");
                    text.TotalPages();
                });
        });
    }

    /// <summary>
    /// Builds a single-page-definition document and writes it to filePath through GeneratePdf. The
    /// movements are enumerated once, in the order given, with no sorting or grouping here.
    /// </summary>
    public void ExportCustomerKardexToPdf(
        IEnumerable<CustomerKardexExportData> movements,
        string filePath,
        DateTime generationDate,
        string filterDescription,
        string currencySymbol)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                // A 2 cm margin and 10-point text, larger than the returns and cash layouts.
                page.Margin(2, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));

                page.Header().Column(column =>
                {
                    column.Item().Text("Kardex de deudas de clientes")
                        .FontSize(20)
                        .SemiBold()
                        .FontColor(Colors.Blue.Darken3);

                    column.Item().Text($"Generado el: {Dates.DateAndTimeWithSeconds(generationDate)}")
                        .FontSize(10)
                        .FontColor(Colors.Grey.Darken1);

                    column.Item().Text(filterDescription)
                        .FontSize(10)
                        .FontColor(Colors.Grey.Darken1);
                });

                page.Content()
                    .PaddingVertical(1, Unit.Centimetre)
                    .Table(table =>
                    {
                        // Seven relative widths summing to 13.7: four text columns, then three
                        // money columns of 2.0 each.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2.1f);
                            columns.RelativeColumn(1.4f);
                            columns.RelativeColumn(2.4f);
                            columns.RelativeColumn(1.8f);
                            columns.RelativeColumn(2.0f);
                            columns.RelativeColumn(2.0f);
                            columns.RelativeColumn(2.0f);
                        });

                        table.Header(header =>
                        {
                            string[] left = ["Fecha", "Tipo", "Nombre del cliente", "Detalle"];
                            foreach (string headerText in left)
                            {
                                header.Cell()
                                    .Element(HeaderStyle)
                                    .Text(headerText)
                                    .FontColor(Colors.White)
                                    .SemiBold();
                            }

                            // The three money headers follow the text headers and use the money
                            // header style. They line up with the last three cells added per
                            // movement.
                            foreach (string headerText in new[] { "Monto", "Saldo antes", "Saldo después" })
                            {
                                header.Cell()
                                    .Element(MoneyHeaderCellStyle)
                                    .Text(headerText)
                                    .FontColor(Colors.White)
                                    .SemiBold();
                            }
                        });

                        foreach (CustomerKardexExportData movement in movements)
                        {
                            // Unlike the returns page, the kardex date includes seconds, so
                            // movements within the same minute remain distinguishable.
                            table.Cell().Element(CellStyle).Text(Dates.DateAndTimeWithSeconds(movement.MovementDateTimeLocal));
                            table.Cell().Element(CellStyle).Text(movement.MovementTypeLabel);
                            table.Cell().Element(CellStyle).Text(movement.CustomerNameSnapshot);
                            table.Cell().Element(CellStyle).Text(movement.Detail);
                            // Amount, balance before and balance after are printed as supplied.
                            // Nothing here checks that the balance after equals the balance before
                            // plus the amount.
                            table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, movement.Amount));
                            table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, movement.BalanceBefore));
                            table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, movement.BalanceAfter));
                        }
                    });

                page.Footer()
                    .AlignCenter()
                    .Text(text =>
                    {
                        text.Span("Generado automáticamente por WeldeRia")
                            .FontSize(9)
                            .FontColor(Colors.Grey.Medium);

                        text.Span(" - Página ");
                        text.CurrentPageNumber();
                        text.Span(" de ");
                        text.TotalPages();
                    });
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Derives a colour scheme from the report, then stacks its sections in one content column in a
    /// fixed sequence. That sequence is: business name, payment methods, users, cash count,
    /// operations and the notes.
    /// </summary>
    public void ExportCashSessionReportToPdf(CashSessionReportExportData report, string filePath, DateTime generationDate)
    {
        string currencySymbol = report.CurrencySymbol;
        // The report counts as multi-currency when it has any currency lines or when any
        // payment-method line carries a currency code. This one flag switches the header and title
        // colours, so both must stay tied to it.
        bool multiCurrency = report.CurrencyLines.Count > 0 ||
                             report.SalesByPaymentMethod.Any(p => p.CurrencyCode != null);
        // The multi-currency layout uses a light grey header with black text in place of blue with
        // white.
        string headerBackground = multiCurrency ? Colors.Grey.Lighten2 : Colors.Blue.Darken3;
        string headerForeground = multiCurrency ? Colors.Black : Colors.White;
        // The title colour is used for the main title and, through SectionTitle, for every section
        // heading.
        string titleColor = multiCurrency ? Colors.Black : Colors.Blue.Darken3;

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                page.Header().Column(column =>
                {
                    column.Item().Text("Reporte de sesión de caja")
                        .FontSize(18)
                        .SemiBold()
                        .FontColor(titleColor);

                    column.Item().Text(BuildCashSessionSubtitle(report))
                        .FontSize(9)
                        .FontColor(Colors.Grey.Darken1);

                    column.Item().Text($"Generado el: {Dates.DateAndTimeWithSeconds(generationDate)}")
                        .FontSize(9)
                        .FontColor(Colors.Grey.Darken1);
                });

                // The tables are drawn by the cash-report composer, in the spreadsheet's order.
                var composer = new CashSessionReportComposer(report, currencySymbol, headerBackground, headerForeground);
                page.Content()
                    .PaddingVertical(1, Unit.Centimetre)
                    .Column(column =>
                    {
                        // The 12-point spacing applies between every item, including between a
                        // section title and its table.
                        column.Spacing(12);

                        // Each call adds a new item to the column, so calling it just before a
                        // table places the heading directly above that table.
                        void SectionTitle(string title) =>
                            column.Item().PaddingTop(4).Text(title).FontSize(12).SemiBold().FontColor(titleColor);

                        // The business name is the first content item, ahead of all section
                        // headings.
                        column.Item().Text(report.BusinessName).FontSize(11).FontColor(Colors.Grey.Darken1);

                        SectionTitle("Ventas por método de pago");
                        // The payment-method table is always drawn, even when the list is empty.
                        // The user section below is drawn only when it has rows.
                        column.Item().Table(composer.ComposePaymentMethodTable);

                        if (report.SalesByUser.Count > 0)
                        {
                            SectionTitle("Ventas por usuario");
                            column.Item().Table(composer.ComposeUserTable);
                        }

                        SectionTitle("Arqueo de efectivo");
                        if (report.CurrencyLines.Count > 0)
                        {
                            // One column per currency, a few currencies to a table so the
                            // columns stay readable.
                            foreach (var chunk in report.CurrencyLines.Chunk(4))
                            {
                                // Each chunk is captured per iteration and passed to the composer,
                                // so one table shows only its group. Six currency lines, for
                                // example, give a table of four columns followed by one of two.
                                column.Item().Table(table => composer.ComposeCurrencyCountTable(table, chunk));
                            }
                        }
                        else
                        {
                            // With no currency lines, a single summary table is drawn, capped at
                            // 360 points wide instead of spanning the page.
                            column.Item().Width(360).Table(composer.ComposeCashSummaryTable);
                        }

                        SectionTitle("Operaciones del turno");
                        // The explanatory line is printed even when there are no operations, so
                        // the reader sees which operations were counted.
                        column.Item().Text(report.OperationsAreCashOnly
                                ? "Solo las operaciones que movieron efectivo."
                                : "Todas las operaciones del turno, hayan movido efectivo o no.")
                            .FontSize(8).FontColor(Colors.Grey.Darken1);
                        // With no operations, a grey message takes the place of the table, so the
                        // section never shows an empty grid.
                        if (report.Operations.Count == 0)
                        {
                            column.Item().Text("Sin operaciones registradas en este turno.").FontColor(Colors.Grey.Darken1);
                        }
                        else
                        {
                            column.Item().Table(composer.ComposeOperationsTable);
                        }

                        // Notes appear only when they hold some non-whitespace text. A note of
                        // only spaces is skipped just like a null one.
                        if (!string.IsNullOrWhiteSpace(report.OpeningNote))
                        {
                            column.Item().Text($"Nota de apertura: {report.OpeningNote}");
                        }

                        if (!string.IsNullOrWhiteSpace(report.ClosingNote))
                        {
                            column.Item().Text($"Nota de cierre: {report.ClosingNote}");
                        }
                    });

                page.Footer()
                    .AlignCenter()
                    .Text(text =>
                    {
                        text.Span("Generado automáticamente por WeldeRia")
                            .FontSize(9)
                            .FontColor(Colors.Grey.Medium);

                        text.Span(" - Página ");
                        text.CurrentPageNumber();
                        text.Span(" de ");
                        text.TotalPages();
                    });
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Builds the header line from the open time, the close time and, optionally, the users who
    /// opened and closed the session. An open session, one with no close time, shows "Abierta" in
    /// the close slot.
    /// </summary>
    internal static string BuildCashSessionSubtitle(CashSessionReportExportData report)
    {
        string closedAt = report.ClosedAtLocal.HasValue
            ? Dates.DateAndTime(report.ClosedAtLocal.Value)
            : "Abierta";

        // A name is appended only when ShowsUsers is true and the name is non-empty. The separator
        // carries its own leading space, so omitted names leave no stray spacing.
        string openedBy = report.ShowsUsers && report.OpenedByName.Length > 0
            ? $" · {report.OpenedByName}"
            : string.Empty;
        string closedBy = report.ShowsUsers && report.ClosedByName.Length > 0
            ? $" · {report.ClosedByName}"
            : string.Empty;

        // For example, an open session with ShowsUsers false yields "Apertura: <open time>  |
        // Cierre: Abierta". With users shown and both names set, each name follows its time after
        // " · ".
        return $"Apertura: {Dates.DateAndTime(report.OpenedAtLocal)}{openedBy}  |  Cierre: {closedAt}{closedBy}";
    }
}
