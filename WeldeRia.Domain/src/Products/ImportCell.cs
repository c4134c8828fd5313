namespace WeldeRia.Domain.Products;

/// <summary>
/// A single cell in an import file. Text is the cell as it reads, and Number
/// is set when the cell holds a number.
/// </summary>
public readonly record struct ImportCell(
    string Text,
    decimal? Number = null,
    bool IsError = false)
{
    /// <summary>True when the cell holds nothing at all, not even spaces.</summary>
    public bool IsBlank => Number is null && !IsError && string.IsNullOrWhiteSpace(Text);
}
