namespace WeldeRia.WPF.Services;

/// <summary>
/// The paper a ticket is printed on. The settings file stores it under the older name
/// <c>PaperWidth</c>, so the two rolls keep that setting's numbers (0 = 80 mm, 1 = 58 mm).
/// </summary>
public enum TicketPaper
{
    /// <summary>An 80 mm roll; the default for a new or older settings file.</summary>
    Roll80 = 0,

    /// <summary>A 58 mm roll.</summary>
    Roll58 = 1,

    /// <summary>An A4 sheet.</summary>
    SheetA4,

    /// <summary>A US Letter sheet.</summary>
    SheetLetter,
}
