// Left out of the build (see README): GenerateSalesReportPdfAsync has no caller and reads the
// sales-record fields of an older generation; ExportSalesReportToPdf (PdfExportService.SalesReport.cs)
// is the current sales report.
using System.Collections.Generic;
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WeldeRia.WPF.Services;

public partial class PdfExportService
{
    /// <summary>
    /// Genera un PDF del registro de ventas.
    /// </summary>
    public async Task<string> GenerateSalesReportPdfAsync(
        List<SalesRecordExportData> sales,
        SalesReportPdfExportOptions? options = null,
        IReadOnlyList<SaleReturnExportData>? returns = null)
    {
        // Generar nombre único de archivo en C:\WeldeRia\Data
        string folder = @"C:\WeldeRia\Data";
        // The folder is created on the first export when it is missing, so the file below always
        // has a place to go.
        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
        // The name is stamped with the local time down to the second (yyyyMMdd_HHmmss), so exports
        // made in different seconds get different files.
        string fileName = $"Ventas_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
        string fullPath = Path.Combine(folder, fileName);

        // Preparar datos de la tabla
        var generationDate = options?.GeneratedAt ?? DateTime.Now;
        // The filter text wins over the date range text. When options is null, or both texts are
        // null, the header reads "Rango: -".
        var filterDescription = options?.FilterDescription ?? options?.DateRangeDescription ?? "Rango: -";
        // Comparing with true turns a null options into false, so with no options the user column
        // is left out and amounts are not rounded.
        var showsUsers = options?.ShowUserColumn == true;
        var rounded = options?.RoundTo2Decimals == true;
        // One symbol serves the whole report. It is chosen from the sales list and also handed to
        // the returns pages, so both parts show the same currency.
        string currencySymbol = ReportCurrency.SymbolFromSales(sales);

        // Crear documento PDF
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape A4 gives the fifteen base columns, or sixteen with the user column,
                // their width.
                page.Size(QuestPDF.Helpers.PageSizes.A4.Landscape());
                page.Margin(2, Unit.Centimetre);
                page.PageColor(Colors.White);

                // Every text on the page takes this size and font unless its own call sets
                // another, as the title and the grey lines below do.
                page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));

                // Header
                page.Header().Column(column =>
                {
                    column.Item().Text("Registro de ventas")
                        .FontSize(20).SemiBold().FontColor(Colors.Blue.Darken3);

                    column.Item().Text($"Generado el: {Dates.DateAndTimeWithSeconds(generationDate)}")
                        .FontSize(10).FontColor(Colors.Grey.Darken1);

                    column.Item().Text(filterDescription)
                        .FontSize(10).FontColor(Colors.Grey.Darken1);
                });

                // Content - Tabla
                page.Content().PaddingVertical(1, Unit.Centimetre).Table(table =>
                {
                    // Definir columnas
                    table.ColumnsDefinition(columns =>
                    {
                        // Relative widths share the page in proportion. The fifteen base columns
                        // add up to 17.4 units, so Cliente at 2 gets about 11.5% of the table; the
                        // user column at 1.8 raises the sum to 19.2.
                        columns.RelativeColumn(0.8f); // Nro
                        columns.RelativeColumn(1.5f); // Fecha
                        columns.RelativeColumn(1.2f); // Hora
                        columns.RelativeColumn(1.5f); // No. Factura
                        columns.RelativeColumn(2f);   // Cliente
                        columns.RelativeColumn(1.2f); // Monto
                        columns.RelativeColumn(1f);   // Efectivo
                        columns.RelativeColumn(1f);   // Débito
                        columns.RelativeColumn(1f);   // Crédito
                        columns.RelativeColumn(1f);   // Transf.
                        columns.RelativeColumn(1f);   // Depósito
                        columns.RelativeColumn(1f);   // Cheque
                        columns.RelativeColumn(1f);   // Neto
                        columns.RelativeColumn(1.2f); // Vuelto
                        columns.RelativeColumn(1f);   // Crédito
                        // The user column is added under the same flag here, in the header and in
                        // each row. The table fills cells left to right, so a mismatch would shift
                        // every later cell into the wrong column.
                        if (showsUsers)
                        {
                            columns.RelativeColumn(1.8f); // Usuario
                        }
                    });

                    // Header de la tabla
                    table.Header(header =>
                    {
                        // Header cells must follow the column order declared above. The two
                        // "Crédito" headings belong to the card column and to the last column.
                        header.Cell().Element(HeaderStyle).Text("Nro").Bold();
                        header.Cell().Element(HeaderStyle).Text("Fecha").Bold();
                        header.Cell().Element(HeaderStyle).Text("Hora").Bold();
                        header.Cell().Element(HeaderStyle).Text("No. Factura").Bold();
                        header.Cell().Element(HeaderStyle).Text("Cliente").Bold();
                        header.Cell().Element(HeaderStyle).Text("Monto").Bold();
                        header.Cell().Element(HeaderStyle).Text("Efectivo").Bold();
                        header.Cell().Element(HeaderStyle).Text("Débito").Bold();
                        header.Cell().Element(HeaderStyle).Text("Crédito").Bold();
                        header.Cell().Element(HeaderStyle).Text("Transf.").Bold();
                        header.Cell().Element(HeaderStyle).Text("Depósito").Bold();
                        header.Cell().Element(HeaderStyle).Text("Cheque").Bold();
                        header.Cell().Element(HeaderStyle).Text("Neto").Bold();
                        header.Cell().Element(HeaderStyle).Text("Vuelto").Bold();
                        header.Cell().Element(HeaderStyle).Text("Crédito").Bold();
                        if (showsUsers)
                        {
                            header.Cell().Element(HeaderStyle).Text("Usuario").Bold();
                        }
                    });

                    // Filas de datos
                    foreach (var item in sales)
                    {
                        // Each sale fills one row, cell by cell in column order. An empty sales
                        // list leaves only the header row.
                        table.Cell().Element(CellStyle).Text(item.Index.ToString());
                        table.Cell().Element(CellStyle).Text(item.Date);
                        table.Cell().Element(CellStyle).Text(item.Time);
                        table.Cell().Element(CellStyle).Text(item.InvoiceNumber);
                        table.Cell().Element(CellStyle).Text(item.Customer);
                        // Every amount goes through ReportMoney with the same symbol and rounding
                        // flag, so all money columns agree in format.
                        table.Cell().Element(CellStyle).Text(ReportMoney(currencySymbol, item.Total, rounded));
                        table.Cell().Element(CellStyle).Text(ReportMoney(currencySymbol, item.CashAmount, rounded));
                        table.Cell().Element(CellStyle).Text(ReportMoney(currencySymbol, item.DebitCardAmount, rounded));
                        table.Cell().Element(CellStyle).Text(ReportMoney(currencySymbol, item.CreditCardAmount, rounded));
                        table.Cell().Element(CellStyle).Text(ReportMoney(currencySymbol, item.TransferAmount, rounded));
                        table.Cell().Element(CellStyle).Text(ReportMoney(currencySymbol, item.DepositAmount, rounded));
                        table.Cell().Element(CellStyle).Text(ReportMoney(currencySymbol, item.CheckAmount, rounded));
                        table.Cell().Element(CellStyle).Text(ReportMoney(currencySymbol, item.NetAmount, rounded));
                        table.Cell().Element(CellStyle).Text(ReportMoney(currencySymbol, item.ChangeAmount, rounded));
                        table.Cell().Element(CellStyle).Text(ReportMoney(currencySymbol, item.CreditAmount, rounded));
                        if (showsUsers)
                        {
                            // A sale with no user name shows "-" so the row keeps its full count
                            // of cells.
                            table.Cell().Element(CellStyle).Text(item.UserName ?? "-");
                        }
                    }
                });

                // Footer
                page.Footer().AlignCenter().Text(text =>
                {
                    text.Span("Generado automáticamente por WeldeRia")
                        .FontSize(9).FontColor(Colors.Grey.Medium);
                    text.Span(" - Página ");
                    // The current page number and the total page count are filled in when the
                    // document is laid out.
                    text.CurrentPageNumber();
                    text.Span(" de ");
                    text.TotalPages();
                });
            });

            // Agregar páginas de retornos después de las ventas
            if (returns != null && returns.Count > 0)
            {
                // The returns pages are added to the same document after the sales page, and only
                // when at least one return was given. They reuse the generation date, filter text
                // and symbol so both parts match.
                AddReturnsPages(container, returns, generationDate, filterDescription, currencySymbol);
            }
        });

        // The PDF is rendered and written synchronously at this point. The Task only wraps the
        // finished path, so the method returns after the file exists.
        document.GeneratePdf(fullPath);
        return await Task.FromResult(fullPath);
    }
}
