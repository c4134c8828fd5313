namespace WeldeRia.Domain.Products;

/// <summary>
/// The headers of a file plus its rows.
/// </summary>
public sealed record ImportTable(IReadOnlyList<string> Headers, IReadOnlyList<ImportRow> Rows);
