namespace WeldeRia.Domain.Legal;

/// <summary>
/// One run of styled text within a privacy-policy block. <see cref="Link"/> is the destination for a
/// cross-reference span; null for ordinary prose.
/// </summary>
public sealed record LegalSpan(string Text, bool Bold = false, string? Link = null);
