namespace WeldeRia.WPF.Services;

/// <summary>
/// Paper sizes tickets can be printed on, with their labels and the format menu.
/// </summary>
public static class TicketPapers
{
    /// <summary>The most copies a ticket can be printed with (see <see cref="Copies"/>).</summary>
    public const int MaxCopies = 3;

    /// <summary>Whether <paramref name="paper"/> is a sheet rather than a roll.</summary>
    public static bool IsSheet(TicketPaper paper)
        => paper is TicketPaper.SheetA4 or TicketPaper.SheetLetter;

    /// <summary>The label shown for a paper size.</summary>
    public static string Label(TicketPaper paper) => paper switch
    {
        TicketPaper.Roll58 => "Rollo de 58 mm",
        TicketPaper.SheetA4 => "Hoja A4",
        TicketPaper.SheetLetter => "Hoja carta",
        _ => "Rollo de 80 mm",
    };

    /// <summary>
    /// The label the settings list shows a paper size as: sheets carry their dimensions,
    /// rolls read as <see cref="Label"/>.
    /// </summary>
    public static string SettingsLabel(TicketPaper paper) => paper switch
    {
        TicketPaper.SheetA4 => "Hoja A4 (210 × 297 mm)",
        TicketPaper.SheetLetter => "Hoja carta (216 × 279 mm)",
        _ => Label(paper),
    };

    /// <summary>
    /// The size the footer offers to switch to: the region's sheet for a roll, the 80 mm roll
    /// for a sheet.
    /// </summary>
    public static TicketPaper Other(TicketPaper configured, TicketPaper regionSheet)
        => IsSheet(configured) ? TicketPaper.Roll80 : regionSheet;

    /// <summary>
    /// The format menu: the configured format, and the one the click changes to (see
    /// <see cref="Other"/>).
    /// </summary>
    public static IReadOnlyList<TicketFormatChoice> Menu(TicketPaper configured, TicketPaper regionSheet)
        => [new(configured, Label(configured)), new(Other(configured, regionSheet), Label(Other(configured, regionSheet)))];

    /// <summary>
    /// The sheet a locale calls its paper: US Letter for <c>"1"</c> or <c>"5"</c>, A4 otherwise.
    /// </summary>
    public static TicketPaper RegionSheet(string? localePaperSize)
        => localePaperSize?.Trim() is "1" or "5" ? TicketPaper.SheetLetter : TicketPaper.SheetA4;

    /// <summary>
    /// The copies a stored value means, bounded to <c>1..<see cref="MaxCopies"/></c>: anything
    /// outside is one copy.
    /// </summary>
    public static int Copies(int stored)
        => stored is >= 1 and <= MaxCopies ? stored : 1;

    /// <summary>
    /// Every paper the list offers, the 80 mm roll first.
    /// </summary>
    public static IReadOnlyList<TicketPaper> All { get; } = [TicketPaper.Roll80, TicketPaper.Roll58, TicketPaper.SheetA4, TicketPaper.SheetLetter];
}
