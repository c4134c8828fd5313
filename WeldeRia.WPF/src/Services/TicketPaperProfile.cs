/*
 * Holds the fixed layout measures for printing a sale ticket on one roll width: page and margin
 * sizes in millimetres, printable dots, characters per line for print and PDF, and font sizes.
 * ForRoll picks one of two presets from a TicketPaper value.
 */
namespace WeldeRia.WPF.Services;

public class TicketPaperProfile
{
    public required float PageWidthMm { get; init; }
    public required float MarginLeftMm { get; init; }
    public required float MarginRightMm { get; init; }
    public required float MarginVerticalMm { get; init; }
    public required float DescPaddingLeftMm { get; init; }
    public required float LogoMaxHeightMm { get; init; }

    /// <summary>How many dots the printer's printable area is wide.</summary>
    public required int PrintableDots { get; init; }

    /// <summary>How many characters fit on one printed line.</summary>
    public required int CharsPerLine { get; init; }

    /// <summary>How many characters fit on one line of the PDF rendering.</summary>
    public required int PdfCharsPerLine { get; init; }

    public required float FontTitle { get; init; }
    public required float FontBody { get; init; }
    public required float FontTotal { get; init; }
    public required float FontFooter { get; init; }

    /// <summary>
    /// Wider preset: 576 dots and 48 characters per line, used for any paper other than Roll58.
    /// </summary>
    public static readonly TicketPaperProfile Mm80 = new()
    {
        PageWidthMm = 72,
        MarginLeftMm = 2,
        MarginRightMm = 2,
        MarginVerticalMm = 4,
        DescPaddingLeftMm = 3,
        LogoMaxHeightMm = 22,
        PrintableDots = 576,
        CharsPerLine = 48,
        PdfCharsPerLine = 31,
        FontTitle = 18,
        FontBody = 11,
        FontTotal = 13,
        FontFooter = 9
    };

    /// <summary>
    /// Narrower preset: 384 dots is two thirds of 576, just as 32 characters is two thirds of 48.
    /// </summary>
    public static readonly TicketPaperProfile Mm57 = new()
    {
        PageWidthMm = 48,
        MarginLeftMm = 1.5f,
        MarginRightMm = 1.5f,
        MarginVerticalMm = 2,
        DescPaddingLeftMm = 2,
        LogoMaxHeightMm = 14,
        PrintableDots = 384,
        CharsPerLine = 32,
        PdfCharsPerLine = 29,
        FontTitle = 14,
        FontBody = 8,
        FontTotal = 10,
        FontFooter = 7
    };

    /// <summary>
    /// Only TicketPaper.Roll58 maps to Mm57; every other value falls back to Mm80.
    /// </summary>
    public static TicketPaperProfile ForRoll(TicketPaper paper) => paper == TicketPaper.Roll58 ? Mm57 : Mm80;
}
