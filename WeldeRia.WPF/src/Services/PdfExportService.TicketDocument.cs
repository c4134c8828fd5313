/*
 * Builds an in-memory QuestPDF receipt for one sale on a roll-style page sized from a paper
 * profile, and provides bordered cell-style helpers for report tables. GenerateTicketDocumentAsync
 * lays everything out in one column: optional logo, business header, sale header lines, product
 * lines with discount notes, discount lines, the total, savings, payment lines, an optional
 * balance block and a footer. Helper types such as TicketHeaderLine, TicketDiscountLines,
 * TicketPaymentLines and TicketBalanceLines supply the texts and amounts, and this method places
 * them. Nothing is written to disk.
 */
using WeldeRia.Domain.Sales;
using WeldeRia.WPF.Services.Printing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Collections.Generic;
using System.Globalization;

namespace WeldeRia.WPF.Services;

/// <summary>
/// Exportación de reportes de ventas a PDF usando QuestPDF.
/// </summary>
public partial class PdfExportService
{
    /// <summary>
    /// Each of these helpers adds a one-point light grey border and 5 points of padding; CellStyle
    /// and the return and summary variants are identical.
    /// </summary>
    internal static QuestPDF.Infrastructure.IContainer CellStyle(QuestPDF.Infrastructure.IContainer container) =>
        container.Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5);

    /// <summary>
    /// Differs from the other helpers only by its dark blue background.
    /// </summary>
    internal static QuestPDF.Infrastructure.IContainer HeaderStyle(QuestPDF.Infrastructure.IContainer container) =>
        container.Border(1).BorderColor(Colors.Grey.Lighten1)
                 .Background(Colors.Blue.Darken3).Padding(5);

    internal static QuestPDF.Infrastructure.IContainer ReturnCellStyle(QuestPDF.Infrastructure.IContainer container) =>
        container.Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5);

    internal static QuestPDF.Infrastructure.IContainer ReturnTotalCellStyle(QuestPDF.Infrastructure.IContainer container) =>
        container.Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5);

    internal static QuestPDF.Infrastructure.IContainer SummaryCellStyle(QuestPDF.Infrastructure.IContainer container) =>
        container.Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5);

    /// <summary>
    /// Documento QuestPDF del ticket (sin guardar en disco), para vista previa o impresión.
    /// </summary>
    public static Task<IDocument> GenerateTicketDocumentAsync(
        SaleTicketExportData ticket,
        TicketPaperProfile? profile = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before the layout is built; the token is not consulted
        // after this line.
        cancellationToken.ThrowIfCancellationRequested();
        // A null profile falls back to the 80 mm paper profile.
        profile ??= TicketPaperProfile.Mm80;
        string currencySymbol = ticket.CurrencySymbol;
        var document = Document.Create(container => container.Page(page =>
        {
            // ContinuousSize fixes the width and lets the page height grow with the content, so a
            // long ticket stays on one page.
            page.ContinuousSize(profile.PageWidthMm, Unit.Millimetre);
            page.MarginLeft(profile.MarginLeftMm, Unit.Millimetre);
            page.MarginRight(profile.MarginRightMm, Unit.Millimetre);
            page.MarginVertical(profile.MarginVerticalMm, Unit.Millimetre);
            page.PageColor(Colors.White);
            // Every text is bold Consolas unless overridden. The monospace font keeps the
            // PdfCharsPerLine character counts used below in step with the printed width.
            page.DefaultTextStyle(x => x
                .FontFamily("Consolas")
                .FontSize(profile.FontBody)
                .Bold());

            page.Content().Column(col =>
            {
                // The logo is drawn only when the path is non-blank and the file exists. A missing
                // file skips the image instead of passing a bad path to Image.
                if (!string.IsNullOrWhiteSpace(ticket.LogoPath) && System.IO.File.Exists(ticket.LogoPath))
                {
                    col.Item()
                        .AlignCenter()
                        .PaddingBottom(2)
                        .Width(profile.LogoMaxHeightMm, Unit.Millimetre)
                        .Image(ticket.LogoPath);
                }

                col.Item().AlignCenter().Text(ticket.BusinessName).FontSize(profile.FontTitle);
                if (!string.IsNullOrWhiteSpace(ticket.BusinessAddress))
                {
                    col.Item().AlignCenter().Text(ticket.BusinessAddress).FontSize(profile.FontFooter);
                }
                if (!string.IsNullOrWhiteSpace(ticket.BusinessPhone))
                {
                    col.Item().AlignCenter().Text("Tel: " + ticket.BusinessPhone).FontSize(profile.FontFooter);
                }

                AddTicketSeparator(col, 2);

                col.Item().PaddingTop(2).Text($"Venta #:   {ticket.SaleNumber}");
                col.Item().Text(TicketHeaderLine.Format("Fecha:", Dates.Date(ticket.SaleDateTime), Dates.Time(ticket.SaleDateTime), profile.PdfCharsPerLine));
                // The cashier line appears only when CashierName is not null; an empty name still
                // prints the label.
                if (ticket.CashierName is { } pdfCashier)
                {
                    col.Item().Text(TicketHeaderLine.Labeled("Cajero:", pdfCashier, profile.PdfCharsPerLine));
                }
                // The customer line is always printed, unlike the address, phone and cashier
                // lines.
                col.Item().Text(TicketHeaderLine.Labeled("Cliente:", ticket.CustomerName, profile.PdfCharsPerLine));

                AddTicketSeparator(col, 2);

                foreach (var line in ticket.Lines)
                {
                    col.Item().PaddingTop(2).Text(line.ProductName).FontSize(profile.FontBody);
                    // RelativeItem takes the remaining width and AutoItem sizes to its text, which
                    // keeps the line amount at the right edge. For example, "2 x $10.00" sits on
                    // the left and "$20.00" on the right, with a 2 mm gap.
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().PaddingLeft(profile.DescPaddingLeftMm, Unit.Millimetre)
                            .Text($"{QuantityInput.Render(line.Quantity, CultureInfo.CurrentCulture)} x {ReportMoney(currencySymbol, line.UnitPrice)}")
                            .FontSize(profile.FontBody);
                        row.AutoItem().PaddingLeft(2, Unit.Millimetre).Text(ReportMoney(currencySymbol, line.Amount)).FontSize(profile.FontBody);
                    });
                    // A null note means the line has no discount text to show.
                    var noteP = TicketDiscountLines.NoteFor(line, currencySymbol);
                    if (noteP != null)
                    {
                        col.Item().PaddingLeft(profile.DescPaddingLeftMm, Unit.Millimetre).Text(noteP).FontSize(profile.FontBody);
                    }
                }

                AddTicketSeparator(col, 2);

                foreach (var d in TicketDiscountLines.BeforeTotal(ticket))
                {
                    AmountLine(col, d.Label, d.Amount);
                }

                // The total is formatted here with N2 in the current culture, not through
                // ReportMoney. In en-US, "$" and 1234.5 give "$1,234.50".
                col.Item().PaddingTop(2).Row(row =>
                {
                    row.RelativeItem().Text("TOTAL:").FontSize(profile.FontTotal);
                    row.AutoItem()
                        .PaddingLeft(2, Unit.Millimetre)
                        .Text($"{currencySymbol}{ticket.Total:N2}")
                        .FontSize(profile.FontTotal);
                });

                // The savings line is printed only when Savings returns a value.
                if (TicketDiscountLines.Savings(ticket) is { } s)
                {
                    AmountLine(col, s.Label, s.Amount);
                }

                foreach (var line in TicketPaymentLines.For(ticket))
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Text(line.Label);
                        row.AutoItem().PaddingLeft(2, Unit.Millimetre).Text(line.Amount);
                    });
                }

                // Balance lines use the ticket's currency symbol too.
                var balanceLines = TicketBalanceLines.For(ticket.CustomerBalance, ticket.CurrencySymbol);
                // The separator and balance block appear only when TicketBalanceLines yields at
                // least one line.
                if (balanceLines.Count > 0)
                {
                    AddTicketSeparator(col, 2);
                    foreach (var line in balanceLines)
                    {
                        // si no cabe, etiqueta arriba y valor a la derecha debajo
                        if (line.Label.Length + line.Amount.Length + 2 > profile.PdfCharsPerLine)
                        {
                            // The 2 reserves room between label and amount. With 32 characters per
                            // line, a 22-character label and a 9-character amount give 33, so they
                            // are stacked.
                            col.Item().Text(line.Label);
                            col.Item().AlignRight().Text(line.Amount);
                        }
                        else
                        {
                            AmountLine(col, line.Label, line.Amount);
                        }
                    }
                }

                AddTicketSeparator(col, 2);
                col.Item().PaddingTop(4).AlignCenter().Text(TicketFooterNote).FontSize(profile.FontFooter);
            });
        }));

        // All the work above runs synchronously, so an already completed task is returned.
        return Task.FromResult<IDocument>(document);
    }
}
