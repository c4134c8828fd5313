using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WeldeRia.Domain.Text;

namespace WeldeRia.WPF.Services;

public partial class PdfExportService
{
    /// <summary>
    /// This adds the returns page to a document container supplied by the caller. It does not
    /// generate or write a file itself, so the caller owns the document and its output. An empty
    /// list still produces the header and a table with only its header row.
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

                // The fixed suffix tells the reader that the filter applies to the return date,
                // not the sale date.
                column.Item().Text(filterDescription + "  |  Por la fecha de la devolución")
                    .FontSize(10)
                    .FontColor(Colors.Grey.Darken1);
            });

            page.Content()
                .PaddingVertical(1, Unit.Centimetre)
                .Table(table =>
                {
                    // There are nine relative widths for eight text headers plus the money header.
                    // Each return row adds nine cells in the same order, so adding or removing a
                    // field means changing all three places together.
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
                                .Element(HeaderCellStyle)
                                .Text(headerText)
                                .FontColor(Colors.White)
                                .SemiBold();
                        }

                        header.Cell()
                            .Element(MoneyHeaderCellStyle)
                            .Text("Total devuelto")
                            .FontColor(Colors.White)
                            .SemiBold();
                    });

                    // Rows keep the order of the list supplied by the caller. No sorting happens
                    // here.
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

                    // Page numbers are resolved at layout time, so the footer reads "Página 2 de
                    // 5" without counting pages in this code.
                    text.Span(" - Página ");
                    text.CurrentPageNumber();
                    text.Span(" de ");
                    text.TotalPages();
                });
        });
    }

    /// <summary>
    /// This builds the whole ledger and writes it to filePath in one call. The movements are
    /// enumerated while the document is composed, so a deferred query runs at that point.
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
                        // There are seven columns: four text headers plus three money headers.
                        // Each movement row below adds seven cells in this order.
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
                                    .Element(HeaderCellStyle)
                                    .Text(headerText)
                                    .FontColor(Colors.White)
                                    .SemiBold();
                            }

                            foreach (string headerText in new[] { "Monto", "Saldo antes", "Saldo después" })
                            {
                                header.Cell()
                                    .Element(MoneyHeaderCellStyle)
                                    .Text(headerText)
                                    .FontColor(Colors.White)
                                    .SemiBold();
                            }
                        });

                        // Rows appear in the order the sequence yields them. This method does no
                        // sorting, so "Saldo antes" and "Saldo después" read as a running balance
                        // only if the caller has already ordered the movements.
                        foreach (CustomerKardexExportData movement in movements)
                        {
                            table.Cell().Element(CellStyle).Text(Dates.DateAndTimeWithSeconds(movement.MovementDateTimeLocal));
                            table.Cell().Element(CellStyle).Text(movement.MovementTypeLabel);
                            table.Cell().Element(CellStyle).Text(movement.CustomerNameSnapshot);
                            table.Cell().Element(CellStyle).Text(movement.Detail);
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

    public void ExportCashSessionReportToPdf(CashSessionReportExportData report, string filePath, DateTime generationDate)
    {
        string currencySymbol = report.CurrencySymbol;
        // The report counts as multi-currency when it has any currency lines or when any
        // payment-method line carries a currency code. This one flag switches the header and title
        // colours and adds the "Moneda" column to the payment-method table, so all of those must
        // stay tied to it.
        bool multiCurrency = report.CurrencyLines.Count > 0 ||
                             report.SalesByPaymentMethod.Any(p => p.CurrencyCode != null);
        // The multi-currency layout uses a light grey header with black text in place of blue with
        // white. headerForeground is also applied to the total rows, so it must stay readable on
        // the cell style used there.
        string headerBackground = multiCurrency ? Colors.Grey.Lighten2 : Colors.Blue.Darken3;
        string headerForeground = multiCurrency ? Colors.Black : Colors.White;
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

                page.Content()
                    .PaddingVertical(1, Unit.Centimetre)
                    .Column(column =>
                    {
                        column.Spacing(12);

                        // The summary rows below are printed in a fixed order: movements first,
                        // then expected, closing and difference, then sales, returns and supplier
                        // totals.
                        var resumen = report.Summary;
                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                            });

                            // This always adds two cells, a label and a value, so the two-column
                            // summary stays aligned even when a value is missing. A null value
                            // prints "—" instead of an amount. A non-null value is formatted with
                            // N2, so 1500 prints as the symbol followed by "1,500.00" under the
                            // current culture.
                            void SummaryRow(string label, decimal? value)
                            {
                                table.Cell().Element(CellStyle).Text(label);
                                if (value.HasValue)
                                    table.Cell().Element(MoneyCellStyle).Text($"{currencySymbol}{value.Value:N2}");
                                else
                                    table.Cell().Element(CellStyle).Text("—");
                            }

                            SummaryRow(report.OpeningCashLabel, resumen.OpeningCash);
                            SummaryRow("Efectivo ventas", resumen.SalesCashOnly);
                            SummaryRow("Depósitos extra", resumen.ExtraCashDrawerDeposits);
                            SummaryRow("Depósitos bancarios", resumen.CashDeposits);
                            SummaryRow("Retiros bancarios", resumen.CashWithdrawals);
                            SummaryRow("Retiros extra", resumen.ExtraCashDrawerWithdrawals);

                            SummaryRow("Efectivo esperado", resumen.ExpectedCashOnHand);
                            SummaryRow(report.ClosingCashLabel, resumen.ClosingCash);
                            SummaryRow(report.CashDifferenceLabel, resumen.CashDifference);

                            SummaryRow("Ventas totales", resumen.ActualSalesTotal);
                            SummaryRow("Ventas realizadas", resumen.ActualSalesCount);
                            SummaryRow("Ventas devueltas", resumen.ReturnsTotal);
                            SummaryRow("Devoluciones realizadas", resumen.ReturnsCount);
                            SummaryRow("Pagos a proveedores", resumen.SupplierPaymentsTotal);
                            SummaryRow("Deudas a proveedores", resumen.SupplierDebtsRegisteredTotal);
                        });

                        // The currency table and its title are rendered only when there are
                        // currency lines. With none, the section is skipped completely.
                        if (report.CurrencyLines.Count > 0)
                        {
                            column.Item().Text(report.CurrencySectionTitle).SemiBold().FontSize(11);
                            column.Item().Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn();
                                    columns.RelativeColumn();
                                    columns.RelativeColumn();
                                    columns.RelativeColumn();
                                    columns.RelativeColumn();
                                });

                                // There are five headers for the five columns defined above. Each
                                // line in the loop below must also add five cells in this order.
                                foreach (string headerText in new[] { "Moneda", "Apertura", "Cierre", "Diferencia", "Cotización" })
                                {
                                    table.Cell()
                                        .Element(HeaderCellStyle)
                                        .Text(headerText)
                                        .FontColor(headerForeground)
                                        .SemiBold();
                                }

                                foreach (CashSessionCurrencyLine line in report.CurrencyLines)
                                {
                                    table.Cell().Element(CellStyle).Text(DisplayValue(line.DisplayValueFrom(line.CurrencyName)));
                                    table.Cell().Element(MoneyCellStyle).Text(DisplayValue(line.DisplayValueFrom(FormatAmount(line.OpeningCash))));
                                    table.Cell().Element(MoneyCellStyle).Text(DisplayValue(line.DisplayValueFrom(FormatAmount(line.ClosingCash))));
                                    table.Cell().Element(MoneyCellStyle).Text(DisplayValue(line.DisplayValueFrom(FormatAmount(line.CashDifference))));
                                    table.Cell().Element(CellStyle).Text(DisplayValue(line.ExchangeRateDisplay));
                                }
                            });
                        }

                        column.Item().Text("Ventas por método de pago").SemiBold().FontSize(11);
                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // This is two columns for a single-currency report and three for a
                                // multi-currency one. Each header row and each data row below must
                                // add exactly that many cells, or QuestPDF will shift the later
                                // cells onto the wrong columns.
                                columns.RelativeColumn(3);
                                if (multiCurrency)
                                    columns.RelativeColumn(10);
                                columns.RelativeColumn();
                            });

                            table.Cell().Element(HeaderCellStyle).Text("Método").SemiBold().FontColor(headerForeground);
                            // This is added only in multi-currency mode, to match the conditional
                            // column in the column definition.
                            if (multiCurrency)
                                table.Cell().Element(HeaderCellStyle).Text("Moneda").SemiBold().FontColor(headerForeground);
                            table.Cell().Element(MoneyHeaderCellStyle).Text("Total").SemiBold().FontColor(headerForeground);

                            foreach (CashSessionReportLine line in report.SalesByPaymentMethod)
                            {
                                table.Cell().Element(CellStyle).Text(line.PaymentMethodName);
                                // A null code is shown as "—" so the cell still exists and the row
                                // keeps its column count.
                                if (multiCurrency)
                                    table.Cell().Element(CellStyle).Text(line.CurrencyCode ?? "—");
                                // A line with a currency code is prefixed with that code instead
                                // of the report's symbol, so amounts in other currencies are never
                                // shown under the base symbol. For example, code "USD" with a
                                // total of 1234.5 gives "USD" followed by the FormatAmount text.
                                table.Cell().Element(MoneyCellStyle).Text(
                                    (line.CurrencyCode is null
                                        ? ReportMoney(currencySymbol, line.TotalAmount)
                                        : $"{line.CurrencyCode}{FormatAmount(line.TotalAmount)}"));
                            }

                            string[] extraRows = multiCurrency
                                ? ["", ""]
                                : [""];

                            // A totals row puts its label in the first column, fills the middle
                            // cells with the empty strings in extraRows, and places the amount
                            // last.
                            void TotalRow(string label, string amount)
                            {
                                table.Cell().Element(CellStyle).Text(label).FontColor(headerForeground);
                                foreach (string extra in extraRows)
                                    table.Cell().Element(CellStyle).Text(extra);
                                table.Cell().Element(MoneyCellStyle).Text(amount).FontColor(headerForeground);
                            }

                            // These totals come pre-formatted from report.Totals and go through
                            // DisplayValue instead of ReportMoney.
                            TotalRow(report.TotalSalesLabel, DisplayValue(report.Totals.SalesTotal));
                            TotalRow("Depósitos caja (marcados)", DisplayValue(report.Totals.CashDeposits));
                            TotalRow("Retiros caja (marcados)", DisplayValue(report.Totals.CashWithdrawals));
                        });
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
    /// This is internal, so the subtitle text can be built without rendering a PDF.
    /// </summary>
    internal static string BuildCashSessionSubtitle(CashSessionReportExportData report)
    {
        // A session with no close time is shown as "Abierta" instead of a date.
        string closedAt = report.ClosedAtLocal.HasValue
            ? Dates.DateAndTime(report.ClosedAtLocal.Value)
            : "Abierta";

        // User names are appended only when ShowsUsers is set and the name is not empty, so a
        // blank name never leaves a dangling separator.
        string openedBy = report.ShowsUsers && report.OpenedByName.Length > 0
            ? $" · {report.OpenedByName}"
            : string.Empty;
        string closedBy = report.ShowsUsers && report.ClosedByName.Length > 0
            ? $" · {report.ClosedByName}"
            : string.Empty;

        // For example, a session opened by Ana and still open gives "Apertura: <date> · Ana  |
        // Cierre: Abierta".
        return $"Apertura: {Dates.DateAndTime(report.OpenedAtLocal)}{openedBy}  |  Cierre: {closedAt}{closedBy}";
    }
}
