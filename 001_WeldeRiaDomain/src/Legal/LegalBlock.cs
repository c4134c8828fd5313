namespace WeldeRia.Domain.Legal;

/// <summary>
/// A block-level element of a privacy policy, in document order (rule CC-P0C-2), held as typed data
/// before any channel serialises it.
/// </summary>
public abstract record LegalBlock;

/// <summary>A heading; <see cref="Level"/> counts heading levels down (1 = top level).</summary>
public sealed record LegalHeading(int Level, string Text) : LegalBlock;

/// <summary>An ordinary paragraph; a hard line break is <c>\n</c> inside a span.</summary>
public sealed record LegalParagraph(IReadOnlyList<LegalSpan> Spans) : LegalBlock;

/// <summary>
/// A bulleted list; each item is a paragraph of spans.
/// </summary>
public sealed record LegalList(IReadOnlyList<IReadOnlyList<LegalSpan>> Items) : LegalBlock;
