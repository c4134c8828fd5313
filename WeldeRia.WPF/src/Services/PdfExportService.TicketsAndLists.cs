/*
 * Builds PDFs with QuestPDF: a thermal return ticket, returned as an unrendered IDocument, and
 * three A4 landscape reports (customers, product kardex, sales record) that are generated and
 * written to filePath in the same call. The ticket is one column laid out from the ticket's
 * profile (characters per line, font sizes, indent), with the class's ticket helpers adding the
 * header, separators, amount lines and page setup. Each report declares its table columns, then a
 * header row, then one cell per column for each input item, with a page footer that QuestPDF
 * numbers at render time. The sales record can add pages for returns, through AddReturnsPages,
 * into the same document container.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Printing = WeldeRia.WPF.Services.Printing;
using Dom = WeldeRia.Domain;

namespace WeldeRia.WPF.Services
{
    public partial class PdfExportService
    {
        /// <summary>
        /// Returns the document description only; nothing is rendered until the caller generates
        /// it. Everything is drawn top to bottom in one content column, so the order of the calls
        /// below is the order on the printed roll.
        /// </summary>
        private static IDocument BuildSaleReturnTicketDocument(SaleReturnTicketData ticket)
        {
            // The profile drives widths and sizes throughout the ticket: PdfCharsPerLine for the
            // aligned header lines, DescPaddingLeftMm for the quantity indent, and FontTotal and
            // FontFooter for the emphasized rows.
            var profile = ticket.Profile;

            return Document.Create((IDocumentContainer container) =>
            {
                _ = container.Page((PageDescriptor page) =>
                {
                    // Page size, margins and default text style for the roll come from the profile
                    // through ConfigureTicketPage, the same setup the other tickets use.
                    ConfigureTicketPage(page, profile);

                    page.Content()
                        .Column((ColumnDescriptor col) =>
                        {
                            AddTicketBusinessHeader(col, profile, ticket.LogoPath, ticket.BusinessName, ticket.BusinessAddress, ticket.BusinessPhone);
                            AddTicketSeparator(col, 2);

                            _ = col.Item().AlignCenter().PaddingTop(2).Text("DEVOLUCIÓN");
                            _ = col.Item().Text($"Venta #:   {ticket.SaleNumber}");
                            // TicketHeaderLine.Format receives the label, the date and the time
                            // separately, plus the characters-per-line of the profile, so the sale
                            // and return timestamps are laid out to the roll's text width.
                            _ = col.Item().Text(Printing.TicketHeaderLine.Format("Vendida:", Dates.Date(ticket.SaleDateTime), Dates.Time(ticket.SaleDateTime), profile.PdfCharsPerLine));
                            _ = col.Item().Text(Printing.TicketHeaderLine.Format("Devuelta:", Dates.Date(ticket.ReturnDateTime), Dates.Time(ticket.ReturnDateTime), profile.PdfCharsPerLine));
                            // The cashier line is printed only when CashierName is not null; the
                            // pattern binds it to cajero, so an empty string would still print a
                            // labeled line with no name.
                            if (ticket.CashierName is { } cajero)
                            {
                                _ = col.Item().Text(Printing.TicketHeaderLine.Labeled("Cajero:", cajero, profile.PdfCharsPerLine));
                            }

                            // The customer line has no null check, unlike the cashier line, so it
                            // is always printed.
                            _ = col.Item().Text(Printing.TicketHeaderLine.Labeled("Cliente:", ticket.CustomerName, profile.PdfCharsPerLine));
                            AddTicketSeparator(col, 2);

                            // Each returned line takes two rows: the product name on its own, then
                            // a row with the quantity text indented by the profile's padding and
                            // the amount in an auto-sized item, so the amount sits at the right
                            // edge while the quantity takes the remaining width.
                            foreach (var line in ticket.Lines)
                            {
                                _ = col.Item().PaddingTop(2).Text(line.ProductName);
                                col.Item().Row(row =>
                                {
                                    _ = row.RelativeItem().PaddingLeft(profile.DescPaddingLeftMm, Unit.Millimetre).Text(line.QuantityText);
                                    _ = row.AutoItem().PaddingLeft(2, Unit.Millimetre).Text(ReportMoney(ticket.CurrencySymbol, line.Amount));
                                });
                            }

                            AddTicketSeparator(col, 2);
                            // The rounding row appears only for a nonzero rounding;
                            // CashRounding.Signed formats it with the current culture and the
                            // currency symbol.
                            if (ticket.Rounding != 0)
                            {
                                col.Item().Row(row =>
                                {
                                    _ = row.RelativeItem().Text("Redondeo:");
                                    _ = row.AutoItem().PaddingLeft(2, Unit.Millimetre).Text(Dom.Sales.CashRounding.Signed(ticket.Rounding, System.Globalization.CultureInfo.CurrentCulture, ticket.CurrencySymbol));
                                });
                            }

                            // The total is formatted here with N2 and the symbol directly in
                            // front, not through ReportMoney; with the symbol "$" and a total of
                            // 12.5 under an en-US culture it prints "$12.50".
                            col.Item().PaddingTop(2).Row(row =>
                            {
                                _ = row.RelativeItem().Text("DEVUELTO:").FontSize(profile.FontTotal);
                                _ = row.AutoItem().PaddingLeft(2, Unit.Millimetre).Text($"{ticket.CurrencySymbol}{ticket.Total:N2}").FontSize(profile.FontTotal);
                            });
                            // TicketRefundLines.For derives the label and amount pairs from the
                            // ticket; each pair becomes one AmountLine under the total, and if it
                            // yields none, no refund lines are printed.
                            foreach (var payment in Printing.TicketRefundLines.For(ticket))
                            {
                                AmountLine(col, payment.Label, payment.Amount);
                            }

                            // A null, empty or whitespace-only reason leaves the Motivo line out
                            // entirely.
                            if (!string.IsNullOrWhiteSpace(ticket.Reason))
                            {
                                _ = col.Item().PaddingTop(2).Text("Motivo: " + ticket.Reason);
                            }

                            AddTicketSeparator(col, 2);
                            _ = col.Item().AlignCenter().PaddingTop(4).Text(TicketFooterNote).FontSize(profile.FontFooter);
                        });
                });
            });
        }

        /// <summary>
        /// Builds the thermal sale ticket document: the roll layout of
        /// <see cref="GenerateTicketDocumentAsync"/>, which builds synchronously, in the ticket's own profile.
        /// </summary>
        private static IDocument BuildSaleTicketDocument(SaleTicketExportData ticket) =>
            GenerateTicketDocumentAsync(ticket, ticket.Profile).GetAwaiter().GetResult();

        /// <summary>
        /// Writes the customer list to filePath in one call. Because the rows are a QuestPDF table
        /// with a header section, a list that spills over several pages repeats the header row on
        /// each page.
        /// </summary>
        public void ExportCustomersToPdf(IEnumerable<CustomerExportData> customers, string filePath, DateTime generationDate, string currencySymbol)
        {
            Document.Create(container =>
            {
                _ = container.Page(page =>
                {
                    // Landscape A4 with 1.5 cm margins; the six columns share the width left
                    // inside these margins.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1.5f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                    page.Header().Column(column =>
                    {
                        _ = column.Item()
                            .Text("Lista de clientes")
                            .FontSize(20)
                            .SemiBold()
                            .FontColor(Colors.Blue.Darken3);

                        _ = column.Item()
                            .Text("Generado el: " + Dates.DateAndTimeWithSeconds(generationDate))
                            .FontSize(10)
                            .FontColor(Colors.Grey.Darken1);
                    });

                    page.Content()
                        .PaddingVertical(1, Unit.Centimetre)
                        .Table(table =>
                        {
                            // Relative weights sum to 15.2, so Nombre, Dirección and Nota each get
                            // 3/15.2, about 20%, of the table width, and Deuda 1.6/15.2, about
                            // 10.5%. The column count must stay equal to the cells added per
                            // header and per row: five text headers plus Deuda, and six cells per
                            // customer; a mismatch shifts cells into the next row.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(3);
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(2.6f);
                                columns.RelativeColumn(3);
                                columns.RelativeColumn(3);
                                columns.RelativeColumn(1.6f);
                            });

                            table.Header(header =>
                            {
                                foreach (var titulo in new[] { "Nombre del cliente", "Teléfono", "Correo", "Dirección", "Nota" })
                                {
                                    _ = header.Cell().Element(HeaderStyle).Text(titulo).SemiBold().FontColor(Colors.White);
                                }

                                _ = header.Cell().Element(MoneyHeaderCellStyle).Text("Deuda").SemiBold().FontColor(Colors.White);
                            });

                            foreach (var customer in customers)
                            {
                                _ = table.Cell().Element(CellStyle).Text(customer.CustomerName);
                                // Null optional fields become empty text so every customer still
                                // adds exactly six cells and the grid stays aligned.
                                _ = table.Cell().Element(CellStyle).Text(customer.Phone ?? string.Empty);
                                _ = table.Cell().Element(CellStyle).Text(customer.Email ?? string.Empty);
                                _ = table.Cell().Element(CellStyle).Text(customer.Address ?? string.Empty);
                                _ = table.Cell().Element(CellStyle).Text(customer.Note ?? string.Empty);
                                // The balance is N2 in the current culture with a space after the
                                // symbol; 1234.5 under an en-US culture with "$" prints "$
                                // 1,234.50".
                                _ = table.Cell().Element(MoneyCellStyle).Text($"{currencySymbol} {customer.Balance:N2}");
                            }
                        });

                    // The page numbers in the footer are placeholders that QuestPDF fills in while
                    // laying out the document, so "Página 2 de 5" is correct for every page.
                    page.Footer()
                        .AlignCenter()
                        .Text(text =>
                        {
                            _ = text.Span("Generado automáticamente por WeldeRia").FontSize(9).FontColor(Colors.Grey.Medium);
                            _ = text.Span(" - Página ");
                            _ = text.CurrentPageNumber();
                            _ = text.Span(" de ");
                            _ = text.TotalPages();
                        });
                });
            }).GeneratePdf(filePath);
        }

        /// <summary>
        /// Writes stock movements as a seven-column table; filterDescription is printed under the
        /// generation date as given, so an empty string leaves a blank header line.
        /// </summary>
        public void ExportProductKardexToPdf(IEnumerable<ProductKardexExportData> movements, string filePath, DateTime generationDate, string filterDescription)
        {
            Document.Create(container =>
            {
                _ = container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1.5f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                    page.Header().Column(column =>
                    {
                        _ = column.Item().Text("Kardex de productos").FontSize(20).SemiBold().FontColor(Colors.Blue.Darken3);
                        _ = column.Item().Text("Generado el: " + Dates.DateAndTimeWithSeconds(generationDate)).FontSize(10).FontColor(Colors.Grey.Darken1);
                        _ = column.Item().Text(filterDescription).FontSize(10).FontColor(Colors.Grey.Darken1);
                    });

                    page.Content().PaddingVertical(1, Unit.Centimetre).Table(table =>
                    {
                        // Seven weights for seven headers and seven cells per movement; adding a
                        // column means changing all three places together.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(2.5f);
                        });

                        table.Header(header =>
                        {
                            foreach (var titulo in new[] { "Fecha", "Tipo", "Nombre del producto", "Cantidad", "Stock antes", "Stock después", "Motivo" })
                            {
                                _ = header.Cell().Element(HeaderStyle).Text(titulo).SemiBold().FontColor(Colors.White);
                            }
                        });

                        foreach (var movimiento in movements)
                        {
                            // The movement date is shown with seconds, so movements within the
                            // same minute can still be told apart.
                            _ = table.Cell().Element(CellStyle).Text(Dates.DateAndTimeWithSeconds(movimiento.MovementDateTimeLocal));
                            _ = table.Cell().Element(CellStyle).Text(movimiento.MovementTypeLabel);
                            _ = table.Cell().Element(CellStyle).Text(movimiento.ProductNameSnapshot);
                            // Quantity and both stock snapshots are rendered through
                            // QuantityInput.Render with the current culture, so the three numeric
                            // columns follow one format.
                            _ = table.Cell().Element(CellStyle).Text(Dom.Sales.QuantityInput.Render(movimiento.Quantity, System.Globalization.CultureInfo.CurrentCulture));
                            _ = table.Cell().Element(CellStyle).Text(Dom.Sales.QuantityInput.Render(movimiento.StockSnapshot, System.Globalization.CultureInfo.CurrentCulture));
                            _ = table.Cell().Element(CellStyle).Text(Dom.Sales.QuantityInput.Render(movimiento.StockAfterMovement, System.Globalization.CultureInfo.CurrentCulture));
                            // A missing or blank reason is replaced with "No especificado" instead
                            // of leaving the cell empty.
                            _ = table.Cell().Element(CellStyle).Text(string.IsNullOrWhiteSpace(movimiento.Reason) ? "No especificado" : movimiento.Reason);
                        }
                    });

                    page.Footer().AlignCenter().Text(text =>
                    {
                        _ = text.Span("Generado automáticamente por WeldeRia").FontSize(9).FontColor(Colors.Grey.Medium);
                        _ = text.Span(" - Página ");
                        _ = text.CurrentPageNumber();
                        _ = text.Span(" de ");
                        _ = text.TotalPages();
                    });
                });
            }).GeneratePdf(filePath);
        }

        /// <summary>
        /// Writes the sales into one table, in input order, and the returns on pages of their own
        /// after it.
        /// </summary>
        public void ExportSalesRecordToPdf(IEnumerable<SalesRecordExportData> sales, IReadOnlyList<SaleReturnExportData> returns, string filePath, DateTime generationDate, string filterDescription, string currencySymbol, bool showsUsers = false)
        {
            // The sales are listed once here because they are enumerated twice, by Any and by the
            // row loop; enumerating a deferred sequence twice could repeat its work or return
            // different items.
            var materializedSales = sales.ToList();
            // A single sale with nonzero CashRounding switches the whole report to the rounded
            // layout, which adds the Redondeo column.
            var rounded = materializedSales.Any(sale => sale.CashRounding != 0);
            Document.Create(container =>
            {
                _ = container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    // The margin is 1 cm, narrower than the 1.5 cm of the other two reports,
                    // leaving more width for up to ten columns.
                    page.Margin(1f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                    page.Header().Column(column =>
                    {
                        _ = column.Item().Text("Historial de ventas y devoluciones").FontSize(20).SemiBold().FontColor(Colors.Blue.Darken3);
                        _ = column.Item().Text("Generado el: " + Dates.DateAndTimeWithSeconds(generationDate)).FontSize(10).FontColor(Colors.Grey.Darken1);
                        _ = column.Item().Text(filterDescription).FontSize(10).FontColor(Colors.Grey.Darken1);
                    });

                    page.Content().PaddingVertical(1, Unit.Centimetre).Table(table =>
                    {
                        // Eight columns are always present, Usuario is added when showsUsers is
                        // true and Redondeo when rounded is true, so the table has eight to ten
                        // columns; the header and each row test the same two flags in the same
                        // positions, and all three must change together.
                        table.ColumnsDefinition(columns =>
                        {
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
                            // Usuario is part of the list but is skipped below when users are not
                            // shown, matching the column that was left out of the definition.
                            var headerColumns = new[] { "N.º de venta", "Fecha", "Método de pago", "Referencia", "Cliente", "Usuario" };
                            foreach (var column in headerColumns)
                            {
                                if (column == "Usuario" && !showsUsers)
                                    continue;

                                header.Cell().Element(HeaderStyle)
                                     .Text(column)
                                     .SemiBold().FontColor(Colors.White);
                            }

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
                            // Devolución uses the plain header style, not the money style, because
                            // its cells hold the ReturnLabel text rather than an amount.
                            header.Cell().Element(HeaderStyle)
                                 .Text("Devolución")
                                 .SemiBold().FontColor(Colors.White);
                        });

                        foreach (var item in materializedSales)
                        {
                            table.Cell().Element(CellStyle).Text(item.SaleNumber.ToString());
                            table.Cell().Element(CellStyle).Text($"{Dates.DateAndTime(item.SaleDateTimeLocal)}");
                            table.Cell().Element(CellStyle).Text(item.PaymentMethod);
                            table.Cell().Element(CellStyle).Text(item.Reference);
                            table.Cell().Element(CellStyle).Text(item.CustomerName);
                            if (showsUsers)
                            {
                                table.Cell().Element(CellStyle).Text(item.UserName ?? string.Empty);
                            }
                            // Only a positive discount is printed; zero or a negative value leaves
                            // the cell blank, but the cell is still added so the row keeps its
                            // width.
                            table.Cell().Element(MoneyCellStyle).Text(item.DiscountAmount > 0 ? ReportMoney(currencySymbol, item.DiscountAmount) : string.Empty);
                            if (rounded)
                            {
                                // With the rounded layout on, a sale without rounding gets a blank
                                // cell; for sales rounded by 0.02 and 0, the column appears and
                                // only the first row shows an amount.
                                table.Cell().Element(MoneyCellStyle).Text(item.CashRounding != 0 ? ReportMoney(currencySymbol, item.CashRounding) : string.Empty);
                            }
                            // The total of every sale is printed, including zero, through
                            // ReportMoney with the report's currency symbol.
                            table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, item.TotalSaleAmount));
                            table.Cell().Element(CellStyle).Text(item.ReturnLabel);
                        }
                    });

                    page.Footer().AlignCenter().Text(text =>
                    {
                        _ = text.Span("Generado automáticamente por WeldeRia").FontSize(9).FontColor(Colors.Grey.Medium);
                        _ = text.Span(" - Página ");
                        _ = text.CurrentPageNumber();
                        _ = text.Span(" de ");
                        _ = text.TotalPages();
                    });
                });

                // The returns follow on pages of their own, as the spreadsheet puts them on a sheet of their own.
                if (returns.Count > 0)
                {
                    // The returns pages are added to the same container after the sales page, so
                    // they share the output file; with an empty list no returns pages are added.
                    AddReturnsPages(container, returns, generationDate, filterDescription, currencySymbol);
                }
            }).GeneratePdf(filePath);
        }
    }
}
