namespace WeldeRia.Domain.Legal;

/// <summary>
/// A block of the terms of use, parsed from the small markdown subset the document uses:
/// headings, paragraphs, bullet lists, tables, <c>**emphasis**</c> and <c>[links](https://…)</c>.
/// </summary>
public abstract record LegalBlock;

/// <summary>A heading of the given depth — the parser reads up to three levels.</summary>
public sealed record LegalHeading(int Level, string Text) : LegalBlock;

/// <summary>A run of prose; <paramref name="Spans"/> carries the inline emphasis inside it.</summary>
public sealed record LegalParagraph(IReadOnlyList<LegalSpan> Spans) : LegalBlock;

/// <summary>A bulleted list, one inline run per item.</summary>
public sealed record LegalList(IReadOnlyList<IReadOnlyList<LegalSpan>> Items) : LegalBlock;

/// <summary>
/// A table. <paramref name="Rows"/> includes the header row and carries the spans of every cell.
/// </summary>
public sealed record LegalTable(IReadOnlyList<IReadOnlyList<IReadOnlyList<LegalSpan>>> Rows) : LegalBlock;
