/*
 * Lays out letter- or A4-sized PDF tickets with QuestPDF, one document for a sale and one for a
 * sale return. Both follow the same path: configure the page and its dynamic footer, then draw the
 * shared business header with a document-specific side column, the customer block, a table of
 * lines and a totals block. The shared helpers keep the two tickets alike in fonts, cell borders,
 * money column widths and logo box size. LogoPlacement works out the same logo box in points, from
 * the image's pixel size, for code that needs its position outside the PDF.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media.Imaging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Text;
using WeldeRia.WPF.Services.Printing;
namespace WeldeRia.WPF.Services;

/// <summary>Builds the sheet-paper tickets for sales and for returns.</summary>
public static class TicketSheetDocuments
{
    private const string FooterNote = "Documento sin valor tributario";

    private const float TotalsWidthMm = 92;

    private const float ProductGapPt = 10;

    private const float MarginMm = 15;

    private const float LogoWidthMm = 24;

    private const float LogoHeightMm = 20;

    /// <summary>
    /// Points per millimetre, 72 / 25.4, used to turn the millimetre margins and logo box into
    /// points.
    /// </summary>
    private const float PointsPerMm = 2.8346457f;

    /// <summary>
    /// A static constructor runs before any static member is first used, so the license and font
    /// settings are in place before Sale, Return or LogoPlacement builds anything.
    /// </summary>
    static TicketSheetDocuments()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        // The sheets ask for Arial, a system font, which QuestPDF ignores unless told.
        QuestPDF.Settings.UseSystemFonts = true;
    }

    /// <summary>
    /// Read on every use rather than cached, so a change to the date display or to the current
    /// culture shows up on the next ticket built.
    /// </summary>
    private static DateTimeDisplay Dates => DateTimeDisplayService.Current;

    private static CultureInfo Culture => CultureInfo.CurrentCulture;

    public static IDocument Sale(SaleTicketExportData ticket, TicketPaper sheet)
    {
        var symbol = ticket.CurrencySymbol;
        // Materialised once because the lines are walked three times: two width measurements and
        // the table rows.
        var lines = ticket.Lines.ToList();

        // Each money column is sized from the longest formatted amount it will hold, so the widest
        // price or amount fits on one line.
        var priceWidth = MoneyColumnMm(lines.Select(line => Money(symbol, line.UnitPrice)));
        var amountWidth = MoneyColumnMm(lines.Select(line => Money(symbol, line.Amount)));

        return Document.Create(container => container.Page(page =>
        {
            ConfigurePage(page, sheet);
            // The footer repeats the sale description so that pages after the first can still be
            // told apart; PageFooter only fills it in when the ticket runs past one page.
            page.Footer()
                .Dynamic(new PageFooter(WeldeRia.Domain.Sales.SaleNumbering.Describe(ticket.SaleNumber)));

            page.Content().Column(col =>
            {
                AddHeader(col, ticket.LogoPath, ticket.BusinessName, ticket.BusinessAddress, ticket.BusinessPhone,
                    side =>
                    {
                        side.Item().AlignRight().Text(WeldeRia.Domain.Sales.SaleNumbering.Describe(ticket.SaleNumber)).FontSize(14).SemiBold();
                        side.Item().AlignRight().Text($"Fecha: {Dates.DateAndTime(ticket.SaleDateTime)}");
                        if (ticket.CashierName is { } cashierName)
                        {
                            side.Item().AlignRight().Text($"Cajero: {cashierName}");
                        }
                    });
                AddCustomer(col, ticket.CustomerName, ticket.CustomerAddress, ticket.CustomerPhone);

                col.Item().PaddingTop(14).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The quantity and product columns share the width left after the two
                        // fixed money columns, in a 1.1 to 4 ratio.
                        columns.RelativeColumn(1.1f);
                        columns.RelativeColumn(4);
                        columns.ConstantColumn(priceWidth, Unit.Millimetre);
                        columns.ConstantColumn(amountWidth, Unit.Millimetre);
                    });

                    // Table headers in QuestPDF repeat at the top of each page the table continues
                    // on.
                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderCell).AlignRight().Text("Cantidad");
                        header.Cell().Element(HeaderCell).PaddingLeft(ProductGapPt).Text("Producto");
                        header.Cell().Element(HeaderCell).AlignRight().Text("Precio");
                        header.Cell().Element(HeaderCell).AlignRight().Text("Importe");
                    });

                    foreach (var line in lines)
                    {
                        table.Cell().Element(BodyCell).AlignRight()
                            .Text(WeldeRia.Domain.Sales.QuantityInput.Render(line.Quantity, Culture));
                        table.Cell().Element(BodyCell).PaddingLeft(ProductGapPt).Column(product =>
                        {
                            product.Item().Text(line.ProductName);
                            // The discount note goes in the same cell as the product name, in
                            // smaller type, so the line keeps a single row in the table.
                            if (TicketDiscountLines.NoteFor(line, symbol) is { } discountNote)
                            {
                                product.Item().Text(discountNote).FontSize(9);
                            }
                        });
                        table.Cell().Element(BodyCell).AlignRight().Text(Money(symbol, line.UnitPrice));
                        table.Cell().Element(BodyCell).AlignRight().Text(Money(symbol, line.Amount));
                    }
                });

                // ShowEntire keeps the totals and the closing note together, moving the whole
                // block to the next page instead of splitting it.
                col.Item().ShowEntire().Column(end =>
                {
                    // Totals are printed in a fixed order: fees and discounts listed before the
                    // total, the total itself, savings, payments, then customer balance lines.
                    end.Item().PaddingTop(ProductGapPt).AlignRight().Width(TotalsWidthMm, Unit.Millimetre).Column(totals =>
                    {
                        foreach (var fee in TicketDiscountLines.BeforeTotal(ticket))
                        {
                            AddAmountRow(totals, fee.Label, fee.Amount);
                        }

                        totals.Item().PaddingVertical(2).Row(row =>
                        {
                            row.RelativeItem().Text("TOTAL:").FontSize(12).Bold();
                            row.AutoItem().PaddingLeft(8).Text(Money(symbol, ticket.Total)).FontSize(12).Bold();
                        });

                        if (TicketDiscountLines.Savings(ticket) is { } savings)
                        {
                            AddAmountRow(totals, savings.Label, savings.Amount);
                        }

                        foreach (var payment in TicketPaymentLines.For(ticket))
                        {
                            AddAmountRow(totals, payment.Label, payment.Amount);
                        }

                        var balanceLines = TicketBalanceLines.For(ticket.CustomerBalance, ticket.CurrencySymbol);
                        // The extra padding item separates balance lines from payments, and is
                        // only added when there are balance lines to show.
                        if (balanceLines.Count > 0)
                        {
                            totals.Item().PaddingTop(ProductGapPt);
                            foreach (var balanceLine in balanceLines)
                            {
                                AddAmountRow(totals, balanceLine.Label, balanceLine.Amount);
                            }
                        }
                    });

                    end.Item().PaddingTop(LogoHeightMm).AlignCenter().Text(FooterNote).FontSize(9);
                });
            });
        }));
    }

    public static IDocument Return(SaleReturnTicketData ticket, TicketPaper sheet)
    {
        var symbol = ticket.CurrencySymbol;
        // Return has no unit price column, so only the amount column is measured.
        var amountWidth = MoneyColumnMm(ticket.Lines.Select(line => Money(symbol, line.Amount)));

        return Document.Create(container => container.Page(page =>
        {
            ConfigurePage(page, sheet);
            page.Footer()
                .Dynamic(new PageFooter(WeldeRia.Domain.Sales.SaleReturns.Describe(ticket.SaleNumber)));

            page.Content().Column(col =>
            {
                AddHeader(col, ticket.LogoPath, ticket.BusinessName, ticket.BusinessAddress, ticket.BusinessPhone,
                    side =>
                    {
                        side.Item().AlignRight().Text("Devolución").FontSize(14).SemiBold();
                        side.Item().AlignRight().Text($"de la venta N.º {ticket.SaleNumber.ToString(CultureInfo.InvariantCulture)}");
                        side.Item().AlignRight().Text($"Vendida: {Dates.DateAndTime(ticket.SaleDateTime)}");
                        side.Item().AlignRight().Text($"Devuelta: {Dates.DateAndTime(ticket.ReturnDateTime)}");
                        if (ticket.CashierName is { } cashierName)
                        {
                            side.Item().AlignRight().Text($"Cajero: {cashierName}");
                        }
                    });
                AddCustomer(col, ticket.CustomerName, ticket.CustomerAddress, ticket.CustomerPhone);

                col.Item().PaddingTop(14).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.1f);
                        // With one fewer fixed column, the product column's relative share grows
                        // from 4 to 5.6 so it takes up the freed width.
                        columns.RelativeColumn(5.6f);
                        columns.ConstantColumn(amountWidth, Unit.Millimetre);
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderCell).AlignRight().Text("Cantidad");
                        header.Cell().Element(HeaderCell).PaddingLeft(ProductGapPt).Text("Producto");
                        header.Cell().Element(HeaderCell).AlignRight().Text("Importe");
                    });

                    foreach (var line in ticket.Lines)
                    {
                        table.Cell().Element(BodyCell).AlignRight()
                            .Text(WeldeRia.Domain.Sales.QuantityInput.Render(line.Quantity, Culture));
                        table.Cell().Element(BodyCell).PaddingLeft(ProductGapPt).Text(line.ProductName);
                        table.Cell().Element(BodyCell).AlignRight().Text(Money(symbol, line.Amount));
                    }
                });

                col.Item().ShowEntire().Column(end =>
                {
                    end.Item().PaddingTop(ProductGapPt).Row(row =>
                    {
                        // A blank reason still renders an empty text, so the relative item keeps
                        // the totals pushed to the right-hand fixed-width column.
                        row.RelativeItem().PaddingRight(16)
                            .Text(string.IsNullOrWhiteSpace(ticket.Reason) ? string.Empty : $"Motivo: {ticket.Reason}");

                        row.ConstantItem(TotalsWidthMm, Unit.Millimetre).Column(totals =>
                        {
                            // The rounding row appears only when rounding moved the refund; Signed
                            // prints it with its sign.
                            if (ticket.Rounding != 0)
                            {
                                totals.Item().Row(rounding =>
                                {
                                    rounding.RelativeItem().Text("Redondeo:");
                                    rounding.AutoItem().PaddingLeft(8).Text(
                                        WeldeRia.Domain.Sales.CashRounding.Signed(ticket.Rounding, Culture, symbol));
                                });
                            }

                            totals.Item().PaddingVertical(2).Row(total =>
                            {
                                total.RelativeItem().Text("DEVUELTO:").FontSize(12).Bold();
                                total.AutoItem().PaddingLeft(8).Text(Money(symbol, ticket.Total)).FontSize(12).Bold();
                            });

                            foreach (var refund in TicketRefundLines.For(ticket))
                            {
                                AddAmountRow(totals, refund.Label, refund.Amount);
                            }
                        });
                    });

                    end.Item().PaddingTop(LogoHeightMm).AlignCenter().Text(FooterNote).FontSize(9);
                });
            });
        }));
    }

    /// <summary>
    /// Returns where the header logo lands on the page, in points from the top-left corner, or null
    /// when there is no readable logo file or its size is zero. The image is scaled to fit the 24
    /// by 20 mm box while keeping its aspect ratio, like FitArea in AddHeader.
    /// </summary>
    public static Rect? LogoPlacement(string? logoPath)
    {
        if (string.IsNullOrWhiteSpace(logoPath) || !File.Exists(logoPath))
        {
            return null;
        }

        int pixelWidth;
        int pixelHeight;
        using (var stream = File.OpenRead(logoPath))
        {
            // DelayCreation lets WPF read the pixel size without decoding the whole image; with
            // BitmapCacheOption.None the frame depends on the stream, so both sizes are copied out
            // before the stream is closed.
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            pixelWidth = frame.PixelWidth;
            pixelHeight = frame.PixelHeight;
        }

        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            return null;
        }

        const double MaxWidth = LogoWidthMm * PointsPerMm;
        const double MaxHeight = LogoHeightMm * PointsPerMm;
        // The smaller of the two ratios makes the limiting side touch the box. For a 400 by 200
        // pixel logo: max width is 68.03 pt and max height 56.69 pt, so the scale is min(0.170,
        // 0.283) = 0.170 and the result is 68.03 by 34.02 pt.
        var scale = Math.Min(MaxWidth / pixelWidth, MaxHeight / pixelHeight);

        var width = pixelWidth * scale;
        var height = pixelHeight * scale;
        // The origin is the page margin, 15 mm, or about 42.52 pt on both axes, which is where the
        // header row begins.
        return new Rect(MarginMm * PointsPerMm, MarginMm * PointsPerMm, width, height);
    }

    private static void ConfigurePage(PageDescriptor page, TicketPaper sheet)
    {
        // Only SheetLetter gives Letter; any other TicketPaper value falls back to A4.
        page.Size(sheet == TicketPaper.SheetLetter ? PageSizes.Letter : PageSizes.A4);
        page.Margin(MarginMm, Unit.Millimetre);
        page.PageColor(Colors.White);
        page.DefaultTextStyle(text => text.FontSize(ProductGapPt).FontFamily("Arial").FontColor(Colors.Black));
    }

    /// <summary>
    /// Draws the header row and the rule under it; documentSide fills the right-hand column with
    /// the lines that differ between sales and returns.
    /// </summary>
    private static void AddHeader(ColumnDescriptor col, string? logoPath, string businessName, string businessAddress,
        string businessPhone, Action<ColumnDescriptor> documentSide)
    {
        col.Item().Row(row =>
        {
            // The logo and its 4 mm spacer are left out together when there is no file, so the
            // business name moves to the left edge.
            if (!string.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath))
            {
                row.ConstantItem(LogoWidthMm, Unit.Millimetre).Height(LogoHeightMm, Unit.Millimetre)
                    .Image(logoPath).FitArea();
                row.ConstantItem(4, Unit.Millimetre);
            }

            row.RelativeItem().Column(business =>
            {
                business.Item().Text(businessName).FontSize(15).SemiBold();
                if (!string.IsNullOrWhiteSpace(businessAddress))
                {
                    business.Item().Text(businessAddress);
                }

                if (!string.IsNullOrWhiteSpace(businessPhone))
                {
                    business.Item().Text($"Tel: {businessPhone}");
                }
            });

            // AutoItem sizes this column to its widest line, and the business column takes
            // whatever is left.
            row.AutoItem().PaddingLeft(12).Column(documentSide);
        });

        col.Item().PaddingTop(ProductGapPt).LineHorizontal(0.75f).LineColor(Colors.Grey.Darken2);
    }

    /// <summary>
    /// The name row is always printed, while address and phone rows appear only when they have
    /// non-blank text.
    /// </summary>
    private static void AddCustomer(ColumnDescriptor col, string customerName, string? address, string? phone)
    {
        col.Item().PaddingTop(ProductGapPt).Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The label column reuses the logo width, so the customer labels line up with the
                // logo edge above them.
                columns.ConstantColumn(LogoWidthMm, Unit.Millimetre);
                columns.RelativeColumn();
            });

            // Each call adds two cells, which fill exactly one row of the two-column table.
            void Row(string label, string value)
            {
                table.Cell().PaddingBottom(2).Text(label);
                table.Cell().PaddingBottom(2).Text(value);
            }

            Row("Cliente:", customerName);
            if (!string.IsNullOrWhiteSpace(address))
            {
                Row("Dirección:", address!);
            }

            if (!string.IsNullOrWhiteSpace(phone))
            {
                Row("Teléfono:", phone!);
            }
        });
    }

    /// <summary>
    /// Used through Element so that every header cell gets the same darker bottom border, padding
    /// and semibold text.
    /// </summary>
    private static IContainer HeaderCell(IContainer cell) =>
        cell.BorderBottom(0.75f).BorderColor(Colors.Grey.Darken2).PaddingVertical(4).PaddingHorizontal(4)
            .DefaultTextStyle(text => text.SemiBold());

    /// <summary>
    /// Body rows get a lighter and thinner bottom border than the header, with the same padding so
    /// the columns line up.
    /// </summary>
    private static IContainer BodyCell(IContainer cell) =>
        cell.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4);

    /// <summary>
    /// An empty amount leaves a row with the label alone, with nothing on the right.
    /// </summary>
    private static void AddAmountRow(ColumnDescriptor col, string label, string amount)
    {
        col.Item().PaddingVertical(1).Row(row =>
        {
            row.RelativeItem().Text(label.Replace(" %", " %"));
            if (amount.Length > 0)
            {
                row.AutoItem().PaddingLeft(8).Text(amount);
            }
        });
    }

    /// <summary>
    /// Turns the longest formatted amount into a column width in millimetres, allowing 2 mm per
    /// character plus 4 mm, and never less than 26 mm. For example, a 14-character amount gives 32
    /// mm, while an 8-character one gives 20, which is raised to 26; an empty list counts as 0
    /// characters and also gives 26.
    /// </summary>
    private static float MoneyColumnMm(IEnumerable<string> amounts)
    {
        var characters = amounts.Select(amount => amount.Length).DefaultIfEmpty(0).Max();
        return Math.Max(26, (characters * 2) + 4);
    }

    /// <summary>
    /// All money text on the sheets goes through this, so amounts in the table and in the totals
    /// are formatted the same way under the current culture.
    /// </summary>
    private static string Money(string symbol, decimal amount) => ForeignMoney.MainText(symbol, amount, Culture);

    /// <summary>
    /// A dynamic footer, composed again for each page so it can read the page number and page
    /// count.
    /// </summary>
    private sealed class PageFooter(string document) : IDynamicComponent
    {
        public DynamicComponentComposeResult Compose(QuestPDF.Elements.DynamicContext context)
        {
            var content = context.CreateElement(element =>
            {
                // The 14-point area is created on every page, so the footer takes up the same
                // height whether or not text is drawn.
                var area = element.Height(14).AlignBottom().AlignCenter();
                // A single-page ticket gets no page numbering; the text appears only from two
                // pages up.
                if (context.TotalPages > 1)
                {
                    area.Text($"{document} · Página {context.PageNumber} de {context.TotalPages}")
                        .FontSize(8);
                }
            });

            // HasMoreContent is false because the footer is complete on each page and never
            // carries over.
            return new DynamicComponentComposeResult { Content = content, HasMoreContent = false };
        }
    }
}
