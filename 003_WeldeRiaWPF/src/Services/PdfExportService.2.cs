using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Swp = WeldeRia.WPF.Services.Printing;
using Dom = WeldeRia.Domain;

namespace WeldeRia.WPF.Services
{
    public partial class PdfExportService
    {
        /// <summary>
        /// Builds the thermal refund ticket as a single page whose layout comes from
        /// ticket.Profile. Line order within the column is the print order on paper.
        /// </summary>
        private static IDocument BuildSaleReturnTicketDocument(SaleReturnTicketData ticket)
        {
            var profile = ticket.Profile;

            return Document.Create((IDocumentContainer container) =>
            {
                _ = container.Page((PageDescriptor page) =>
                {
                    ConfigureTicketPage(page, profile);

                    page.Content()
                        .Column((ColumnDescriptor col) =>
                        {
                            // The business header and the first separator come before the
                            // "DEVOLUCIÓN" title, so the title never appears above the business
                            // identity.
                            AddTicketBusinessHeader(col, profile, ticket.LogoPath, ticket.BusinessName, ticket.BusinessAddress, ticket.BusinessPhone);
                            AddTicketSeparator(col, 2);

                            _ = col.Item().AlignCenter().PaddingTop(2).Text("DEVOLUCIÓN");
                            _ = col.Item().Text($"Venta #:   {ticket.SaleNumber}");
                            // Both timestamps are laid out with the profile's PdfCharsPerLine, so
                            // the label, date and time fit on one line of the thermal paper width.
                            _ = col.Item().Text(Swp.TicketHeaderLine.Format("Vendida:", Dates.Date(ticket.SaleDateTime), Dates.Time(ticket.SaleDateTime), profile.PdfCharsPerLine));
                            _ = col.Item().Text(Swp.TicketHeaderLine.Format("Devuelta:", Dates.Date(ticket.ReturnDateTime), Dates.Time(ticket.ReturnDateTime), profile.PdfCharsPerLine));
                            // The cashier line is optional here. When CashierName is null the line
                            // is left out entirely rather than printed with an empty value.
                            if (ticket.CashierName is { } cajero)
                            {
                                _ = col.Item().Text(Swp.TicketHeaderLine.Labeled("Cajero:", cajero, profile.PdfCharsPerLine));
                            }

                            _ = col.Item().Text(Swp.TicketHeaderLine.Labeled("Cliente:", ticket.CustomerName, profile.PdfCharsPerLine));
                            AddTicketSeparator(col, 2);

                            // Each returned line takes two rows: the product name on its own row,
                            // then the quantity text and amount. Long names therefore never
                            // squeeze the amount column.
                            foreach (var line in ticket.Lines)
                            {
                                _ = col.Item().PaddingTop(2).Text(line.ProductName);
                                col.Item().Row(row =>
                                {
                                    // RelativeItem takes the width the amount does not use, so the
                                    // quantity text absorbs any spare space. The AutoItem amount
                                    // keeps its natural width.
                                    _ = row.RelativeItem().PaddingLeft(profile.DescPaddingLeftMm, Unit.Millimetre).Text(line.QuantityText);
                                    _ = row.AutoItem().PaddingLeft(2, Unit.Millimetre).Text(ReportMoney(ticket.CurrencySymbol, line.Amount));
                                });
                            }

                            AddTicketSeparator(col, 2);
                            // The rounding row appears only when Rounding is nonzero, and Signed
                            // renders its sign. A ticket without rounding shows no zero line.
                            if (ticket.Rounding != 0)
                            {
                                col.Item().Row(row =>
                                {
                                    _ = row.RelativeItem().Text("Redondeo:");
                                    _ = row.AutoItem().PaddingLeft(2, Unit.Millimetre).Text(Dom.Sales.CashRounding.Signed(ticket.Rounding, System.Globalization.CultureInfo.CurrentCulture, ticket.CurrencySymbol));
                                });
                            }

                            col.Item().PaddingTop(2).Row(row =>
                            {
                                _ = row.RelativeItem().Text("DEVUELTO:").FontSize(profile.FontTotal);
                                // The returned total is formatted with N2 under the current
                                // culture and has no space after the symbol.
                                _ = row.AutoItem().PaddingLeft(2, Unit.Millimetre).Text($"{ticket.CurrencySymbol}{ticket.Total:N2}").FontSize(profile.FontTotal);
                            });
                            // One row is added per refund line that TicketRefundLines yields for
                            // this ticket. An empty sequence adds nothing below the total.
                            foreach (var payment in Swp.TicketRefundLines.For(ticket))
                            {
                                AddTicketLabeledAmount(col, payment.Label, payment.Amount);
                            }

                            // A null, empty or whitespace-only reason leaves out the whole
                            // "Motivo" line.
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
        /// Builds the thermal sale ticket document.
        /// </summary>
        private static IDocument BuildSaleTicketDocument(SaleTicketExportData ticket)
        {
            // This method reads the currency symbol once, and every money value on the sale ticket
            // uses that same symbol.
            var profile = ticket.Profile;
            var currencySymbol = ticket.CurrencySymbol;

            return Document.Create((IDocumentContainer container) =>
            {
                _ = container.Page((PageDescriptor page) =>
                {
                    ConfigureTicketPage(page, profile);

                    page.Content()
                        .Column((ColumnDescriptor col) =>
                        {
                            AddTicketBusinessHeader(col, profile, ticket.LogoPath, ticket.BusinessName, ticket.BusinessAddress, ticket.BusinessPhone);
                            AddTicketSeparator(col, 2);

                            // The total appears twice on the ticket: here at large size under the
                            // header, and again on the "Su pago" row below the lines.
                            _ = col.Item().PaddingTop(2).Text(ReportMoney(currencySymbol, ticket.Total)).FontSize(profile.FontTotal);
                            _ = col.Item().Text(Swp.TicketHeaderLine.Format("Fecha:", Dates.Date(ticket.IssuedAt), Dates.Time(ticket.IssuedAt), profile.PdfCharsPerLine));
                            // Unlike the refund ticket, the cashier line is always printed, even
                            // if CashierName has no value.
                            _ = col.Item().Text(Swp.TicketHeaderLine.Labeled("Cajero:", ticket.CashierName, profile.PdfCharsPerLine));
                            _ = col.Item().Text(Swp.TicketHeaderLine.Labeled("Cliente:", ticket.CustomerName, profile.PdfCharsPerLine));
                            AddTicketSeparator(col, 2);

                            foreach (var line in ticket.Lines)
                            {
                                _ = col.Item().PaddingTop(2).Text(line.ProductName);
                                col.Item().Row(row =>
                                {
                                    _ = row.RelativeItem().PaddingLeft(profile.DescPaddingLeftMm, Unit.Millimetre).Text(line.QuantityText);
                                    _ = row.AutoItem().PaddingLeft(2, Unit.Millimetre).Text(ReportMoney(currencySymbol, line.Amount));
                                });
                            }

                            AddTicketSeparator(col, 2);
                            // The rounding row appears only when Rounding is nonzero, matching the
                            // refund ticket.
                            if (ticket.Rounding != 0)
                            {
                                col.Item().Row(row =>
                                {
                                    _ = row.RelativeItem().Text("Redondeo:");
                                    _ = row.AutoItem().PaddingLeft(2, Unit.Millimetre).Text(Dom.Sales.CashRounding.Signed(ticket.Rounding, System.Globalization.CultureInfo.CurrentCulture, currencySymbol));
                                });
                            }

                            col.Item().PaddingTop(2).Row(row =>
                            {
                                _ = row.RelativeItem().Text("Su pago:").FontSize(profile.FontTotal);
                                _ = row.AutoItem().PaddingLeft(2, Unit.Millimetre).Text(ReportMoney(currencySymbol, ticket.Total)).FontSize(profile.FontTotal);
                            });
                            // Payment rows follow the "Su pago" total, one per entry from
                            // TicketPaymentLines.
                            foreach (var payment in Swp.TicketPaymentLines.For(ticket))
                            {
                                AddTicketLabeledAmount(col, payment.Label, payment.Amount);
                            }

                            // Change is shown only when it is positive. A zero or negative Change
                            // prints no "Vuelto" row.
                            if (ticket.Change > 0)
                            {
                                col.Item().PaddingTop(2).Row(row =>
                                {
                                    _ = row.RelativeItem().Text("Vuelto:").FontSize(profile.FontTotal);
                                    _ = row.AutoItem().PaddingLeft(2, Unit.Millimetre).Text($"{currencySymbol}{ticket.Change:N2}").FontSize(profile.FontTotal);
                                });
                            }

                            AddTicketSeparator(col, 2);
                            _ = col.Item().AlignCenter().PaddingTop(4).Text("Gracias por su compra").FontSize(profile.FontTotal);
                            // The extra note is printed only when FbrEnabled is set. Otherwise the
                            // ticket ends with the thanks line.
                            if (ticket.FbrEnabled)
                            {
                                _ = col.Item().AlignCenter().Text("Documento sin valor tributario").FontSize(profile.FontFooter);
                            }
                        });
                });
            });
        }

        /// <summary>
        /// Writes the customer list to filePath as a landscape A4 PDF. Each customer becomes one
        /// row of six cells.
        /// </summary>
        public void ExportCustomersToPdf(IEnumerable<CustomerExportData> customers, string filePath, DateTime generationDate, string currencySymbol)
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
                            // Six relative widths that sum to 15.2. For example, the name column
                            // gets 3/15.2, about 20% of the usable width. The number of widths
                            // must stay equal to the header cells and to the cells per row.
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
                                // Five text headers plus the "Deuda" money header make six,
                                // matching the six column widths.
                                foreach (var titulo in new[] { "Nombre del cliente", "Teléfono", "Correo", "Dirección", "Nota" })
                                {
                                    _ = header.Cell().Element(HeaderCellStyle).Text(titulo).SemiBold().FontColor(Colors.White);
                                }

                                _ = header.Cell().Element(MoneyHeaderCellStyle).Text("Deuda").SemiBold().FontColor(Colors.White);
                            });

                            // An empty sequence still produces the header row and the footer, with
                            // no data rows.
                            foreach (var customer in customers)
                            {
                                _ = table.Cell().Element(CellStyle).Text(customer.CustomerName);
                                // Null optional fields become empty text so each row still emits
                                // exactly six cells. A skipped cell would shift every following
                                // value into the wrong column.
                                _ = table.Cell().Element(CellStyle).Text(customer.Phone ?? string.Empty);
                                _ = table.Cell().Element(CellStyle).Text(customer.Email ?? string.Empty);
                                _ = table.Cell().Element(CellStyle).Text(customer.Address ?? string.Empty);
                                _ = table.Cell().Element(CellStyle).Text(customer.Note ?? string.Empty);
                                // The balance has a space between the symbol and the amount and
                                // uses two decimals under the current culture.
                                _ = table.Cell().Element(MoneyCellStyle).Text($"{currencySymbol} {customer.Balance:N2}");
                            }
                        });

                    page.Footer()
                        .AlignCenter()
                        .Text(text =>
                        {
                            _ = text.Span("Generado automáticamente por WeldeRia").FontSize(9).FontColor(Colors.Grey.Medium);
                            _ = text.Span(" - Página ");
                            // The page numbers in "Página X de Y" are filled in by QuestPDF at
                            // layout time, so Y counts every page of the final document.
                            _ = text.CurrentPageNumber();
                            _ = text.Span(" de ");
                            _ = text.TotalPages();
                        });
                });
            }).GeneratePdf(filePath);
        }

        /// <summary>
        /// Writes stock movements as a seven-column landscape table. The filter description is
        /// printed under the date so the reader knows which subset is listed.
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
                        // Seven widths that sum to 11.1. They must match the seven header titles
                        // and the seven cells written per movement.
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
                                _ = header.Cell().Element(HeaderCellStyle).Text(titulo).SemiBold().FontColor(Colors.White);
                            }
                        });

                        foreach (var movimiento in movements)
                        {
                            _ = table.Cell().Element(CellStyle).Text(Dates.DateAndTimeWithSeconds(movimiento.MovementDateTimeLocal));
                            _ = table.Cell().Element(CellStyle).Text(movimiento.MovementTypeLabel);
                            _ = table.Cell().Element(CellStyle).Text(movimiento.ProductNameSnapshot);
                            // Quantity, stock before and stock after all go through
                            // QuantityInput.Render with the current culture, so the three columns
                            // share one number format.
                            _ = table.Cell().Element(CellStyle).Text(Dom.Sales.QuantityInput.Render(movimiento.Quantity, System.Globalization.CultureInfo.CurrentCulture));
                            _ = table.Cell().Element(CellStyle).Text(Dom.Sales.QuantityInput.Render(movimiento.StockSnapshot, System.Globalization.CultureInfo.CurrentCulture));
                            _ = table.Cell().Element(CellStyle).Text(Dom.Sales.QuantityInput.Render(movimiento.StockAfterMovement, System.Globalization.CultureInfo.CurrentCulture));
                            // A missing or whitespace-only reason is printed as "No especificado"
                            // instead of a blank cell.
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
        /// Writes sales and returns into one table. Every sale row comes first, in input order,
        /// followed by every returned item. The rows are not merged by date.
        /// </summary>
        public void ExportSalesRecordToPdf(IEnumerable<SalesRecordExportData> sales, IReadOnlyList<SaleReturnExportData> returns, string filePath, DateTime generationDate, string filterDescription, string currencySymbol, bool showsUsers = false)
        {
            // The sales are materialized once because they are enumerated twice: once to decide on
            // rounding and once to write rows.
            var materializedSales = sales.ToList();
            // A single sale with nonzero CashRounding switches the whole report to the rounded
            // layout. That layout adds the Gravado, IVA and Redondeo columns and relabels the
            // first header as "Factura". Return rows follow the same choice.
            var rounded = materializedSales.Any(sale => sale.CashRounding != 0);
            Document.Create(container =>
            {
                _ = container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    // This report uses a 1 cm margin, narrower than the 1.5 cm of the other
                    // reports, to leave room for up to thirteen columns.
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
                        // Column count is 9, plus 1 when showsUsers, plus 3 when rounded, giving 9
                        // to 13. The header and every row must emit exactly that many cells,
                        // because QuestPDF places cells left to right and wraps to the next row by
                        // count.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                            if (showsUsers) columns.RelativeColumn(1);
                            if (rounded)
                            {
                                columns.RelativeColumn(1); // Gravado
                                columns.RelativeColumn(1); // IVA
                                columns.RelativeColumn(1); // Redondeo
                            }
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                        });

                        table.Header(header =>
                        {
                            // Both title sets have six entries, matching the six leading widths.
                            string[] titulos = rounded
                                ? ["Factura", "Fecha", "Cliente", "Estado", "Pago", "Producto"]
                                : ["Numero de venta", "Fecha", "Cliente", "Estado", "Pago", "Producto"];
                            foreach (var titulo in titulos)
                            {
                                _ = header.Cell().Element(HeaderCellStyle).Text(titulo).SemiBold().FontColor(Colors.White);
                            }

                            if (rounded)
                            {
                                _ = header.Cell().Element(MoneyHeaderCellStyle).Text("Gravado").SemiBold().FontColor(Colors.White);
                                _ = header.Cell().Element(MoneyHeaderCellStyle).Text("IVA").SemiBold().FontColor(Colors.White);
                                _ = header.Cell().Element(MoneyHeaderCellStyle).Text("Redondeo").SemiBold().FontColor(Colors.White);
                            }

                            _ = header.Cell().Element(QuantityHeaderCellStyle).Text("Cantidad").SemiBold().FontColor(Colors.White);
                            _ = header.Cell().Element(MoneyHeaderCellStyle).Text("Precio").SemiBold().FontColor(Colors.White);

                            _ = header.Cell().Element(MoneyHeaderCellStyle).Text("Total").SemiBold().FontColor(Colors.White);

                            if (showsUsers)
                                _ = header.Cell().Element(HeaderCellStyle).Text("Vendedor").SemiBold().FontColor(Colors.White);
                        });

                        foreach (var sale in materializedSales)
                        {
                            // ReportNumber receives the rounded flag, so the first column shows
                            // the number that fits its header for the chosen layout.
                            _ = table.Cell().Element(CellStyle).Text(ReportNumber(sale.SaleNumber, sale.DocumentNumber, rounded));
                            _ = table.Cell().Element(CellStyle).Text(Dates.DateAndTimeWithSeconds(sale.EntryDateTime));
                            _ = table.Cell().Element(CellStyle).Text(sale.CustomerName);
                            _ = table.Cell().Element(CellStyle).Text(sale.StateLabel);
                            _ = table.Cell().Element(CellStyle).Text(sale.PaymentMethodLabel);
                            _ = table.Cell().Element(CellStyle).Text(sale.ProductNames);
                            // These three cells must be written under the same rounded condition
                            // as the widths and headers, or every later cell in the table shifts.
                            if (rounded)
                            {
                                _ = table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, sale.TaxadQuantity));
                                _ = table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, sale.AppliedTax));
                                _ = table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, sale.Rounding));
                            }

                            _ = table.Cell().Element(QuantityCellStyle).Text(sale.QuantitySold);
                            _ = table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, sale.UnitPrice));

                            _ = table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, sale.TotalPrice));

                            // The seller cell is added only when showsUsers is set, keeping sale
                            // rows the same length as the header.
                            if (showsUsers)
                                _ = table.Cell().Element(CellStyle).Text(sale.UserName);
                        }

                        // Each return adds one row per item, and a return with no items adds no
                        // row. The date is taken from the return, not from the original sale.
                        foreach (var saleReturn in returns)
                        {
                            foreach (var item in saleReturn.Items)
                            {
                                _ = table.Cell().Element(CellStyle).Text(ReportNumber(item.SaleNumber, item.DocumentNumber, rounded));
                                _ = table.Cell().Element(CellStyle).Text(Dates.DateAndTimeWithSeconds(saleReturn.EntryDateTime));
                                _ = table.Cell().Element(CellStyle).Text(item.CustomerName);
                                // The state column is fixed to "DEVOLUCION" for every returned
                                // item instead of using a state label.
                                _ = table.Cell().Element(CellStyle).Text("DEVOLUCION");
                                _ = table.Cell().Element(CellStyle).Text(item.PaymentMethodLabel);
                                _ = table.Cell().Element(CellStyle).Text(item.ProductName);
                                if (rounded)
                                {
                                    _ = table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, item.TaxableTotal));
                                    _ = table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, item.TaxAmount));
                                    _ = table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, item.Rounding));
                                }

                                // Return rows mirror the sale row layout cell for cell. Any column
                                // added to sale rows needs the matching cell here too.
                                _ = table.Cell().Element(QuantityCellStyle).Text(item.ReturnedQuantity);
                                _ = table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, item.UnitPrice));
                                _ = table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, item.RefundAmount));

                                if (showsUsers)
                                    _ = table.Cell().Element(CellStyle).Text(item.UserName);
                            }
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
    }
}
