namespace WeldeRia.Domain.Products;

/// <summary>The cells of one file line, paired with the line's number.</summary>
public sealed record ImportRow(int RowNumber, IReadOnlyList<ImportCell> Cells);
