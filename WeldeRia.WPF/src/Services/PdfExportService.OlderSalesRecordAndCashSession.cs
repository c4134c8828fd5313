/*
 * Builds PDF reports with QuestPDF from export data prepared elsewhere, then passes the generated
 * bytes to SaveReportToDisk. ExportSalesRecordToPdf lays out a landscape A4 sales table whose
 * columns depend on whether users and cash rounding are shown. ExportCashSessionReportToPdf has
 * ExportCashSessionReportCore build a portrait cash-session report, then adds a file name before
 * saving. Both methods render the whole document in memory with GeneratePdf before anything is
 * saved, and both print a "page / total pages" footer. Small private records carry the filter
 * values and the byte-plus-name results between the layout and save steps.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace WeldeRia.WPF.Services;

public partial class PdfExportService
{
    private sealed record ExportSalesRecordFilters(
        string StatusFilter = "Todos",
        string? CustomerFilter = null,
        long BusinessCustomerId = 0,
        long UserId = 0,
        long CashSessionId = 0,
        long RegisterId = 0,
        DateTime? DateFrom = null,
        DateTime? DateTo = null);

    /// <summary>
    /// Pairs the rendered PDF bytes with the file name to save under; the cash-session export
    /// reuses it so both reports reach SaveReportToDisk in the same shape.
    /// </summary>
    private sealed record ExportSalesRecordResult(byte[] PdfBytes, string FileName);

    /// <summary>
    /// Holds only bytes: the cash-session layout does not choose a file name, and its public caller
    /// adds one.
    /// </summary>
    private sealed record ExportCashSessionResult(byte[] PdfBytes);

    /// <summary>
    /// Renders one table row per sale, in enumeration order, with columns that vary by role and
    /// rounding. The document is generated fully in memory before SaveReportToDisk is called with
    /// the "Reporte de Ventas" title.
    /// </summary>
    public void ExportSalesRecordToPdf(
        IEnumerable<SalesRecordExportData> sales,
        bool includesTax,
        string currencySymbol,
        bool isCashier = false,
        bool rounded = false,
        string reportTitle = "Reporte de Ventas",
        Func<decimal, string?> provisionalSubtotalRenderer = null,
        Func<decimal, string?> includedAmountRenderer = null)
    {
        var filters = new ExportSalesRecordFilters();
        // Cashiers get no "Usuario" column. The same flag also switches the header subtitle to the
        // limited operational wording.
        bool showsUsers = !isCashier;
        bool isExportingForReports = string.Equals(filters.StatusFilter, "Todos", StringComparison.Ordinal);

        string currencyInfoText = $"Moneda: {currencySymbol}";
        // An empty string means the tax line is left out; the header checks for whitespace before
        // adding it.
        string taxInfoText = isExportingForReports
            ? $"Impuestos: {(includesTax ? "Incluidos" : "Excluidos")}"
            : string.Empty;

        // The name uses only the date, so exports on the same day share a name. The "Generado el"
        // stamp below reads the clock separately and includes seconds.
        var fileName = $"ventas_{DateTime.Now:yyyyMMdd}.pdf";
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape gives room for up to ten columns: 8 base columns, plus 1 for users and
                // 1 for rounding.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(2, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header()
                    .Column(column =>
                    {
                        column.Item().Text(text =>
                        {
                            text.Span("WeldeRia - Contabilidad").FontSize(20).SemiBold().FontColor(Colors.Blue.Darken2);
                        });

                        // The subtitle is chosen by showsUsers, so a cashier export never
                        // describes user-level review.
                        column.Item().Text(text =>
                        {
                            text.Span(showsUsers
                                    ? "Interesa confirmar cobro, método, total y ajustes del corte"
                                    : "Vista operativa limitada a métodos de pago y montos del corte")
                                .FontSize(12);
                        });

                        column.Item().Text(text =>
                        {
                            text.Span($"Generado el: {DateTime.Now:dd/MM/yyyy HH:mm:ss}").FontSize(10);
                        });

                        column.Item().Text(text =>
                        {
                            text.Span(currencyInfoText).FontSize(10);
                        });

                        if (!string.IsNullOrWhiteSpace(taxInfoText))
                        {
                            column.Item().Text(text =>
                            {
                                text.Span(taxInfoText).FontSize(10);
                            });
                        }

                        // GetSalesReportRangeDescription receives the nullable DateFrom and
                        // DateTo, which are both null with the default filters.
                        column.Item().Text(text =>
                        {
                            text.Span($"Rango del reporte: {GetSalesReportRangeDescription(filters.DateFrom, filters.DateTo)}")
                                .FontSize(10);
                        });

                        column.Item().Text(text =>
                        {
                            text.Span($"Filtros del reporte: {BuildFilterSummary(filters)}").FontSize(10);
                        });
                    });

                page.Content()
                    .PaddingVertical(1, Unit.Centimetre)
                    .Column(column =>
                    {
                        column.Spacing(15);

                        // QuestPDF places cells left to right and wraps them by the number of
                        // defined columns. The showsUsers and rounded checks must match in the
                        // column definitions, the header and each row, or every later cell would
                        // shift into the wrong column.
                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // Relative widths share the page width by ratio. For example, with
                                // all ten columns the weights add up to 18.6, so "Cliente" at 2.6
                                // gets about 14 percent.
                                columns.RelativeColumn(1.2f);  // N. venta
                                columns.RelativeColumn(2.2f);  // Fecha
                                columns.RelativeColumn(2.0f);  // Método de pago
                                columns.RelativeColumn(1.8f);  // Referencia
                                columns.RelativeColumn(2.6f);  // Cliente
                                if (showsUsers)
                                {
                                    columns.RelativeColumn(2.2f);  // Usuario
                                }
                                columns.RelativeColumn(1.6f);  // Descuento
                                if (rounded)
                                {
                                    columns.RelativeColumn(1.6f);  // Redondeo
                                }
                                columns.RelativeColumn(1.8f);  // Total
                                columns.RelativeColumn(1.6f);  // Devolución
                            });

                            table.Header(header =>
                            {
                                // "Usuario" is last in this list so that skipping it for cashiers
                                // still leaves the first five headers in column order.
                                var headerColumns = new[] { "N.º de venta", "Fecha", "Método de pago", "Referencia", "Cliente", "Usuario" };
                                foreach (var column in headerColumns)
                                {
                                    if (column == "Usuario" && !showsUsers)
                                        continue;

                                    header.Cell().Element(HeaderCellStyle)
                                         .Text(column)
                                         .SemiBold().FontColor(Colors.White);
                                }

                                // Money headers use a separate style from the text headers,
                                // matching the MoneyCellStyle used in the data rows below.
                                header.Cell().Element(MoneyHeaderCellStyle)
                                     .Text("Descuento")
                                     .SemiBold().FontColor(Colors.White);
                                if (rounded)
                                {
                                    header.Cell().Element(MoneyHeaderCellStyle)
                                         .Text("Redondeo")
                                         .SemiBold().FontColor(Colors.White);
                                }
                                header.Cell().Element(MoneyHeaderCellStyle)
                                     .Text("Total")
                                     .SemiBold().FontColor(Colors.White);
                                header.Cell().Element(HeaderCellStyle)
                                     .Text("Devolución")
                                     .SemiBold().FontColor(Colors.White);
                            });

                            // Each pass must emit exactly one cell per defined column. An empty
                            // sequence leaves only the header row.
                            foreach (var item in sales)
                            {
                                table.Cell().Element(CellStyle).Text(item.SaleNumber.ToString());
                                // Dates.DateAndTime formats the sale's local timestamp, so no time
                                // zone conversion happens here.
                                table.Cell().Element(CellStyle).Text($"{Dates.DateAndTime(item.SaleDateTimeLocal)}");
                                table.Cell().Element(CellStyle).Text(item.PaymentMethod);
                                table.Cell().Element(CellStyle).Text(item.Reference);
                                table.Cell().Element(CellStyle).Text(item.CustomerName);
                                if (showsUsers)
                                {
                                    // A null user name prints as an empty cell instead of dropping
                                    // the cell, which keeps the row aligned.
                                    table.Cell().Element(CellStyle).Text(item.UserName ?? string.Empty);
                                }
                                // A discount is printed only when it is positive. Zero or a
                                // negative value leaves the cell blank, but the cell is still
                                // emitted.
                                table.Cell().Element(MoneyCellStyle).Text(item.DiscountAmount > 0 ? ReportMoney(currencySymbol, item.DiscountAmount) : string.Empty);
                                if (rounded)
                                {
                                    // Rounding can be positive or negative, so any non-zero value
                                    // is printed. For example, -0.30 appears and 0 leaves a blank
                                    // cell.
                                    table.Cell().Element(MoneyCellStyle).Text(item.CashRounding != 0 ? ReportMoney(currencySymbol, item.CashRounding) : string.Empty);
                                }
                                // The total is always printed, even when it is zero.
                                table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, item.TotalSaleAmount));
                                table.Cell().Element(CellStyle).Text(item.ReturnLabel);
                            }
                        });
                    });

                page.Footer()
                    .AlignCenter()
                    .Text(text =>
                    {
                        // The footer reads "current / total", for example "2 / 5". QuestPDF fills
                        // these in after layout.
                        text.CurrentPageNumber();
                        text.Span(" / ");
                        text.TotalPages();
                    });
            });
        });

        // GeneratePdf runs the layout callbacks above, so the sales sequence is enumerated here
        // and not when the document is declared.
        var bytes = document.GeneratePdf();
        var result = new ExportSalesRecordResult(bytes, fileName);

        // The save step gets the bytes together with the date-based name from above.
        SaveReportToDisk(result, "Reporte de Ventas");
    }

    /// <summary>
    /// Keeps layout separate from naming: the core builds the bytes and this method adds the
    /// session id and the minute-level time to the file name.
    /// </summary>
    public void ExportCashSessionReportToPdf(
        CashSessionReportExportData report,
        string currencySymbol)
    {
        var result = ExportCashSessionReportCore(report, currencySymbol);

        // The name follows corte_caja_{SessionId}_{yyyyMMdd_HHmm}.pdf. For session 42 exported at
        // 14:05, the name ends in "42_..._1405.pdf", so repeated exports within one minute share a
        // name.
        SaveReportToDisk(new ExportSalesRecordResult(result.PdfBytes, $"corte_caja_{report.SessionId}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"), "Corte de caja");
    }

    /// <summary>
    /// Builds a portrait A4 report from a fixed sequence of sections: payment methods, sales by
    /// user when present, cash count, shift operations, then the optional opening and closing
    /// notes.
    /// </summary>
    private ExportCashSessionResult ExportCashSessionReportCore(
        CashSessionReportExportData report,
        string currencySymbol)
    {
        // Binds the report's currency symbol once. Per-currency cash lines below call ReportMoney
        // with each line's own symbol instead.
        string Money(decimal amount) => ReportMoney(currencySymbol, amount);
        string titleColor = "#0D47A1";
        string headerBackground = "#E3F2FD";
        string headerForeground = "#0D47A1";
        // The clock is read once, so the stamp printed in the header does not move while the
        // layout runs.
        var generationDate = DateTime.Now;

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(2, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header()
                    .Column(column =>
                    {
                        column.Item().Text("Corte de caja").FontSize(20).SemiBold().FontColor(titleColor);
                        column.Item().Text(report.BusinessName).FontSize(12).FontColor(Colors.Grey.Darken2);
                        column.Item().Text($"Generado el: {Dates.DateAndTimeWithSeconds(generationDate)}").FontSize(10).FontColor(Colors.Grey.Darken1);
                        // BuildCashSessionSubtitle derives the line under the business name from
                        // the report itself.
                        column.Item().Text(BuildCashSessionSubtitle(report)).FontSize(10).FontColor(Colors.Grey.Darken1);
                    });

                page.Content()
                    .PaddingVertical(1, Unit.Centimetre)
                    .Column(column =>
                    {
                        column.Spacing(18);

                        column.Item().Text("Ventas por método de pago").FontSize(13).SemiBold();
                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // The three columns are weighted 1 : 0.8 : 1, so the count column
                                // gets 0.8 / 2.8, about 29 percent, of the width.
                                columns.RelativeColumn();
                                columns.RelativeColumn(0.8f);
                                columns.RelativeColumn();
                            });

                            table.Header(header =>
                            {
                                header.Cell().Background(headerBackground).Padding(8).Text("Método de pago").FontColor(headerForeground).SemiBold();
                                header.Cell().Background(headerBackground).Padding(8).Text("Ventas").FontColor(headerForeground).SemiBold();
                                header.Cell().Background(headerBackground).Padding(8).Text("Monto").FontColor(headerForeground).SemiBold();
                            });

                            // Each method adds one three-cell row of label, sales count and
                            // amount, in the order the breakdown supplies.
                            foreach (var payment in report.PaymentBreakdown)
                            {
                                // The raw method name is passed through BuildPaymentMethodLabel
                                // before printing.
                                table.Cell().Padding(8).Text(BuildPaymentMethodLabel(payment.PaymentMethodName));
                                table.Cell().Padding(8).Text(payment.SalesCount.ToString());
                                table.Cell().Padding(8).Text(Money(payment.Amount));
                            }
                        });

                        // The whole "Ventas por usuario" section, title included, is left out when
                        // there are no user rows.
                        if (report.SalesByUser.Count > 0)
                        {
                            column.Item().Text("Ventas por usuario").FontSize(13).SemiBold();
                            column.Item().Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn();
                                    columns.RelativeColumn(0.8f);
                                    columns.RelativeColumn();
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Background(headerBackground).Padding(8).Text("Usuario").FontColor(headerForeground).SemiBold();
                                    header.Cell().Background(headerBackground).Padding(8).Text("Ventas").FontColor(headerForeground).SemiBold();
                                    header.Cell().Background(headerBackground).Padding(8).Text("Monto").FontColor(headerForeground).SemiBold();
                                });

                                foreach (var user in report.SalesByUser)
                                {
                                    table.Cell().Padding(8).Text(user.UserName);
                                    table.Cell().Padding(8).Text(user.SalesCount.ToString());
                                    table.Cell().Padding(8).Text(Money(user.Amount));
                                }
                            });
                        }

                        column.Item().Text("Arqueo de efectivo").FontSize(13).SemiBold();
                        // Currency lines switch the cash section to a per-currency layout. Without
                        // them, the single-currency totals table in the else branch is printed.
                        if (report.CurrencyLines.Count > 0)
                        {
                            // Chunk(3) splits the lines into groups of at most three, and each
                            // group becomes its own table. For example, five currencies give one
                            // table of 3 columns and one of 2.
                            foreach (var chunk in report.CurrencyLines.Chunk(3))
                            {
                                column.Item().Table(table =>
                                {
                                    table.ColumnsDefinition(columns =>
                                    {
                                        // The column count follows the size of the group, so the
                                        // last table is narrower when the count is not a multiple
                                        // of three.
                                        for (var index = 0; index < chunk.Length; index++)
                                        {
                                            columns.RelativeColumn();
                                        }
                                    });

                                    table.Header(header =>
                                    {
                                        foreach (var line in chunk)
                                        {
                                            header.Cell().Background(headerBackground).Padding(8).Text($"{line.CurrencyName} ({line.CurrencySymbol})").FontColor(headerForeground).SemiBold();
                                        }
                                    });

                                    // One legend cell spans all the group's columns and fills a
                                    // full row before the per-currency cells. The cast to uint is
                                    // fine because a group never holds more than three lines.
                                    table.Cell().ColumnSpan((uint)chunk.Length).Padding(8).Text(text =>
                                    {
                                        text.Span("Esperado").SemiBold();
                                        text.Span(" | ");
                                        text.Span("Contado").SemiBold();
                                        text.Span(" | ");
                                        text.Span("Diferencia").SemiBold();
                                    });

                                    // Each currency gets one cell showing expected, counted and
                                    // difference, joined by " | " in the order the legend row
                                    // gives.
                                    foreach (var line in chunk)
                                    {
                                        table.Cell().Padding(8).Text(text =>
                                        {
                                            // Each line is formatted with its own symbol, not the
                                            // report's currencySymbol.
                                            text.Span(ReportMoney(line.CurrencySymbol, line.Expected));
                                            text.Span(" | ");
                                            text.Span(ReportMoney(line.CurrencySymbol, line.Counted));
                                            text.Span(" | ");
                                            text.Span(ReportMoney(line.CurrencySymbol, line.Difference));
                                        });
                                    }
                                });
                            }
                        }
                        else
                        {
                            column.Item().Table(table =>
                            {
                                // With three columns, the six cells below fill two rows: the
                                // label, the first amount, then the variation or difference.
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn();
                                    columns.RelativeColumn(0.8f);
                                    columns.RelativeColumn();
                                });

                                table.Cell().Padding(8).Text("Esperado");
                                // The "Esperado" row pairs ExpectedCash with VariationCash, and
                                // the "Contado" row below pairs CountedCash with CashDifference.
                                table.Cell().Padding(8).Text(Money(report.ExpectedCash));
                                table.Cell().Padding(8).Text(Money(report.VariationCash));

                                table.Cell().Padding(8).Text("Contado");
                                table.Cell().Padding(8).Text(Money(report.CountedCash));
                                table.Cell().Padding(8).Text(Money(report.CashDifference));
                            });
                        }

                        column.Item().Text("Operaciones del turno").FontSize(13).SemiBold();
                        // This note tells the reader whether the list below is limited to
                        // operations that moved cash, based on OperationsAreCashOnly.
                        column.Item().Text(
                            report.OperationsAreCashOnly
                                ? "Solo las operaciones que movieron efectivo."
                                : "Todas las operaciones del turno, hayan movido efectivo o no.")
                            .FontSize(9)
                            .FontColor(Colors.Grey.Darken1);

                        // An empty operation list prints a plain message instead of a table with
                        // only a header.
                        if (report.Operations.Count == 0)
                        {
                            column.Item().Text("Sin operaciones registradas en este turno.").FontSize(10).FontColor(Colors.Grey.Darken1);
                        }
                        else
                        {
                            column.Item().Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    // Six relative widths; Descripción and Notas get the widest
                                    // shares, at 1.8 and 2.
                                    columns.RelativeColumn(1.1f);
                                    columns.RelativeColumn(1.8f);
                                    columns.RelativeColumn(1.5f);
                                    columns.RelativeColumn(0.9f);
                                    columns.RelativeColumn(1.1f);
                                    columns.RelativeColumn(2f);
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Background(headerBackground).Padding(8).Text("Fecha y hora").FontColor(headerForeground).SemiBold();
                                    header.Cell().Background(headerBackground).Padding(8).Text("Descripción").FontColor(headerForeground).SemiBold();
                                    header.Cell().Background(headerBackground).Padding(8).Text("Usuario").FontColor(headerForeground).SemiBold();
                                    header.Cell().Background(headerBackground).Padding(8).Text("Tipo").FontColor(headerForeground).SemiBold();
                                    header.Cell().Background(headerBackground).Padding(8).Text("Monto").FontColor(headerForeground).SemiBold();
                                    header.Cell().Background(headerBackground).Padding(8).Text("Notas").FontColor(headerForeground).SemiBold();
                                });

                                foreach (var operation in report.Operations)
                                {
                                    // Operation times are stored in UTC and converted to the
                                    // machine's local time before formatting.
                                    table.Cell().Padding(8).Text(Dates.DateAndTimeWithSeconds(operation.OccurredAtUtc.ToLocalTime()));
                                    table.Cell().Padding(8).Text(operation.Description);
                                    // Null values get fixed placeholders ("Sin usuario", "-") so
                                    // that every row still fills all six cells.
                                    table.Cell().Padding(8).Text(operation.UserName ?? "Sin usuario");
                                    table.Cell().Padding(8).Text(operation.MovementLabel);
                                    table.Cell().Padding(8).Text(Money(operation.Amount));
                                    table.Cell().Padding(8).Text(operation.Notes ?? "-");
                                }
                            });
                        }

                        // Notes that are null, empty or whitespace only are left out entirely,
                        // with no heading.
                        if (!string.IsNullOrWhiteSpace(report.OpeningNote))
                        {
                            column.Item().Text($"Nota de apertura: {report.OpeningNote}").FontSize(10).FontColor(Colors.Grey.Darken2);
                        }

                        if (!string.IsNullOrWhiteSpace(report.ClosingNote))
                        {
                            column.Item().Text($"Nota de cierre: {report.ClosingNote}").FontSize(10).FontColor(Colors.Grey.Darken2);
                        }
                    });

                page.Footer()
                    .AlignCenter()
                    .Text(text =>
                    {
                        text.CurrentPageNumber();
                        text.Span(" / ");
                        text.TotalPages();
                    });
            });
        });

        // The layout callbacks run here. The bytes are returned without a name, because naming is
        // left to ExportCashSessionReportToPdf.
        var bytes = document.GeneratePdf();
        return new ExportCashSessionResult(bytes);
    }
}
