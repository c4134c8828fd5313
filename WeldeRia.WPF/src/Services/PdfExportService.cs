/*
 * Builds PDFs with QuestPDF: a landscape A4 product list, plus sale and return tickets. Ticket
 * exports that take a paper send sheet papers to TicketSheetDocuments. For roll papers, a roll
 * profile is written onto the ticket data before the roll builders lay it out. The constructor
 * sets QuestPDF's process-wide license and system-font settings, and the static document methods
 * do not set them, so an instance should be created before any document is generated. Shared
 * helpers configure the continuous roll page, draw the business header and draw separators for the
 * roll ticket layouts.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WeldeRia.Domain.Sales;
using WeldeRia.Domain.Text;

namespace WeldeRia.WPF.Services;

/// <summary>
/// Generates the product list PDF and the sale / return tickets for roll and sheet papers.
/// </summary>
public partial class PdfExportService
{
    internal const string TicketFooterNote = "Documento sin valor tributario";

    /// <summary>
    /// Read from DateTimeDisplayService.Current on every access, so each export uses whatever
    /// display instance is current at that moment.
    /// </summary>
    private static DateTimeDisplay Dates => DateTimeDisplayService.Current;

    public PdfExportService()
    {
        // QuestPDF requires explicit license acceptance; this app uses the community license.
        QuestPDF.Settings.License = LicenseType.Community;
        // Arial and Consolas are system fonts, which QuestPDF ignores unless told.
        QuestPDF.Settings.UseSystemFonts = true;
    }

    /// <summary>
    /// Right-aligned so that N2-formatted amounts line up on their decimals down the column.
    /// </summary>
    private static IContainer MoneyCellStyle(IContainer container) => container
        .Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5).AlignRight();

    /// <summary>
    /// Same border and alignment as the money cells, with the dark blue fill the white header text
    /// relies on to be readable.
    /// </summary>
    private static IContainer MoneyHeaderCellStyle(IContainer container) => container
        .Border(1).BorderColor(Colors.Grey.Lighten1).Background(Colors.Blue.Darken3).Padding(5).AlignRight();

    /// <summary>
    /// Symbol, a space, then two decimals with current-culture grouping; for example, "$" and
    /// 1234.5 give "$ 1,234.50" in a culture that groups with commas.
    /// </summary>
    private static string ReportMoney(string currencySymbol, decimal amount) =>
        $"{currencySymbol} {amount:N2}";

    /// <summary>
    /// The whole page is composed inside the Document.Create callback and written by GeneratePdf,
    /// which overwrites filePath; products is enumerated while the document is rendered.
    /// </summary>
    public void ExportProductsToPdf(IEnumerable<ProductExportData> products, string filePath,
        System.DateTime generationDate, string currencySymbol, bool withCost = true)
    {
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
                    column.Item().Text("Lista de productos").FontSize(20).SemiBold().FontColor(Colors.Blue.Darken3);
                    column.Item().Text("Generado el: " + Dates.DateAndTimeWithSeconds(generationDate)).FontSize(10).FontColor(Colors.Grey.Darken1);
                });

                // QuestPDF repeats the table header on every page the table spans, so long product
                // lists keep their column titles.
                page.Content().PaddingVertical(1, Unit.Centimetre).Table(table =>
                {
                    // Columns are relative to total width. Numeric columns narrow, descriptions wide.
                    // The cost column is optional — when off, that one narrow column disappears.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(2); // Código
                        columns.RelativeColumn(3); // Nombre
                        columns.RelativeColumn(1.5f); // Precio unitario
                        columns.RelativeColumn(1.5f); // Precio por mayor
                        columns.RelativeColumn(1); // Por mayor desde
                        if (withCost)
                        {
                            columns.RelativeColumn(1.5f); // Precio de costo
                        }
                        columns.RelativeColumn(1); // Stock
                        columns.RelativeColumn(1.2f); // Se vende por
                        columns.RelativeColumn(2); // Categoría
                        columns.RelativeColumn(1.2f); // Estado
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderStyle).Text("Código").SemiBold().FontColor(Colors.White);
                        header.Cell().Element(HeaderStyle).Text("Nombre del producto").SemiBold().FontColor(Colors.White);
                        header.Cell().Element(MoneyHeaderCellStyle).Text("Precio unitario").SemiBold().FontColor(Colors.White);
                        header.Cell().Element(MoneyHeaderCellStyle).Text("Precio por mayor").SemiBold().FontColor(Colors.White);
                        header.Cell().Element(HeaderStyle).Text("Por mayor desde").SemiBold().FontColor(Colors.White);
                        // Header cells must match the column definitions in count and order, so
                        // the cost check sits at the same position here.
                        if (withCost)
                        {
                            header.Cell().Element(MoneyHeaderCellStyle).Text("Precio de costo").SemiBold().FontColor(Colors.White);
                        }
                        header.Cell().Element(HeaderStyle).Text("Stock").SemiBold().FontColor(Colors.White);
                        header.Cell().Element(HeaderStyle).Text("Se vende por").SemiBold().FontColor(Colors.White);
                        header.Cell().Element(HeaderStyle).Text("Categoría").SemiBold().FontColor(Colors.White);
                        header.Cell().Element(HeaderStyle).Text("Estado").SemiBold().FontColor(Colors.White);
                    });

                    // Cells fill the table left to right and wrap into rows by column count: 9
                    // cells per product without cost and 10 with it. Skipping or adding a cell
                    // would shift every later value into the wrong column.
                    foreach (var p in products)
                    {
                        // A product with no barcode gets an empty cell rather than a missing one,
                        // which keeps the row aligned.
                        table.Cell().Element(CellStyle).Text(p.Barcode ?? string.Empty);
                        table.Cell().Element(CellStyle).Text(p.ProductName);
                        table.Cell().Element(MoneyCellStyle).Text($"{currencySymbol} {p.UnitPrice:N2}");
                        table.Cell().Element(MoneyCellStyle).Text($"{currencySymbol} {p.WholesalePrice:N2}");
                        // A product with no wholesale minimum gets a blank cell; otherwise the
                        // quantity is formatted by QuantityInput using the current culture.
                        table.Cell().Element(CellStyle).Text(p.WholesaleMinimum.HasValue
                            ? QuantityInput.Render(p.WholesaleMinimum.Value, CultureInfo.CurrentCulture)
                            : string.Empty);
                        // This must mirror the cost column and header checks above, or the row
                        // would be one cell short or long.
                        if (withCost)
                        {
                            table.Cell().Element(MoneyCellStyle).Text($"{currencySymbol} {p.CostPrice:N2}");
                        }
                        // Products that do not track stock show a dash instead of a quantity.
                        table.Cell().Element(CellStyle).Text(p.TracksStock ? QuantityInput.Render(p.Stock, CultureInfo.CurrentCulture) : "—");
                        table.Cell().Element(CellStyle).Text(p.SoldByLabel);
                        table.Cell().Element(CellStyle).Text(p.CategoryName ?? "Sin categoría");
                        table.Cell().Element(CellStyle).Text(p.Status ? "Activo" : "Inactivo");
                    }
                });

                // The page number and page total are filled in by QuestPDF at render time, giving
                // "Página 2 de 5" style text.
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

    /// <summary>
    /// Generates the customer-facing receipt using the ticket's own paper profile.
    /// </summary>
    public void ExportSaleTicketToPdf(SaleTicketExportData ticket, string filePath)
    {
        // No paper is applied here, so the layout depends entirely on the Profile already set on
        // the ticket.
        IDocument document = BuildSaleTicketDocument(ticket);
        document.GeneratePdf(filePath);
    }

    /// <summary>Generates the sale ticket for the selected paper.</summary>
    public void ExportSaleTicketToPdf(SaleTicketExportData ticket, string filePath, TicketPaper paper)
    {
        // Goes through SaleTicketDocument, which for roll papers replaces the ticket's Profile
        // before building.
        SaleTicketDocument(ticket, paper).GeneratePdf(filePath);
    }

    /// <summary>
    /// Generates the customer-facing return ticket.
    /// </summary>
    public void ExportSaleReturnTicketToPdf(SaleReturnTicketData ticket, string filePath)
    {
        // Like the sale overload without a paper, this relies on the Profile already carried by
        // the ticket.
        BuildSaleReturnTicketDocument(ticket).GeneratePdf(filePath);
    }

    public void ExportSaleReturnTicketToPdf(SaleReturnTicketData ticket, string filePath, TicketPaper paper)
    {
        SaleReturnTicketDocument(ticket, paper).GeneratePdf(filePath);
    }

    /// <summary>Sale ticket document for roll and sheet papers.</summary>
    public static IDocument SaleTicketDocument(SaleTicketExportData ticket, TicketPaper paper)
    {
        // Sheet papers pass the ticket and paper through unchanged. Roll papers first get their
        // profile from TicketPaperProfile.ForRoll, then use the roll builder.
        return TicketPapers.IsSheet(paper) ? TicketSheetDocuments.Sale(ticket, paper) : BuildSaleTicketDocument(WithRoll(ticket, paper));
    }

    /// <summary>Sale-return document for roll and sheet.</summary>
    public static IDocument SaleReturnTicketDocument(SaleReturnTicketData ticket, TicketPaper paper)
    {
        return TicketPapers.IsSheet(paper) ? TicketSheetDocuments.Return(ticket, paper) : BuildSaleReturnTicketDocument(WithRoll(ticket, paper));
    }

    /// <summary>
    /// Mutates and returns the same instance, so the caller's ticket keeps the roll profile after
    /// the export.
    /// </summary>
    private static SaleTicketExportData WithRoll(SaleTicketExportData ticket, TicketPaper paper)
    {
        ticket.Profile = TicketPaperProfile.ForRoll(paper);
        return ticket;
    }

    private static SaleReturnTicketData WithRoll(SaleReturnTicketData ticket, TicketPaper paper)
    {
        ticket.Profile = TicketPaperProfile.ForRoll(paper);
        return ticket;
    }

    private static void ConfigureTicketPage(PageDescriptor page, TicketPaperProfile profile)
    {
        // Fixed width with no fixed height: the receipt becomes a single page as long as its
        // content.
        page.ContinuousSize(profile.PageWidthMm, Unit.Millimetre);
        page.MarginLeft(profile.MarginLeftMm, Unit.Millimetre);
        page.MarginRight(profile.MarginRightMm, Unit.Millimetre);
        page.MarginVertical(profile.MarginVerticalMm, Unit.Millimetre);
        page.PageColor(Colors.White);
        // Bold Consolas is monospaced, so character-counted columns on the receipt stay aligned.
        page.DefaultTextStyle(x => x.FontSize(profile.FontBody).FontFamily("Consolas").Bold());
    }

    private static void AddTicketBusinessHeader(ColumnDescriptor col, TicketPaperProfile profile,
        string logoPath, string businessName, string businessAddress, string businessPhone)
    {
        // The logo is skipped when the path is blank or the file does not exist, so a stale logo
        // setting does not stop the ticket from being produced.
        if (!string.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath))
        {
            col.Item().AlignCenter().PaddingBottom(2)
                .Width(profile.LogoMaxHeightMm, Unit.Millimetre)
                .Image(logoPath);
        }

        // The business name is always printed, even when it is empty; the address and phone lines
        // below are printed only when they are not blank.
        col.Item().AlignCenter().Text(businessName).FontSize(profile.FontTitle);
        if (!string.IsNullOrWhiteSpace(businessAddress))
        {
            col.Item().AlignCenter().Text(businessAddress).FontSize(profile.FontFooter);
        }

        if (!string.IsNullOrWhiteSpace(businessPhone))
        {
            col.Item().AlignCenter().Text("Tel: " + businessPhone).FontSize(profile.FontFooter);
        }
    }

    /// <summary>
    /// A grey rule with configurable space above; the default of 2 is in QuestPDF's default unit,
    /// points.
    /// </summary>
    private static void AddTicketSeparator(ColumnDescriptor col, float topPadding = 2f)
    {
        col.Item().PaddingTop(topPadding).LineHorizontal(1).LineColor(Colors.Grey.Darken2);
    }
}
