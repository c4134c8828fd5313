namespace WeldeRia.Domain.Products;

/// <summary>
/// The rules of a product's barcode: the form it is stored in and when two codes are the same.
/// The database column is unique and case-insensitive, so "Abc" and "abc" are one barcode.
/// </summary>
public static class ProductBarcode
{
    /// <summary>Compares two normalized codes as the barcode column does: ignoring case.</summary>
    public static StringComparer CodeComparer { get; } = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// The stored form of a code: trimmed, its own characters kept; <see langword="null"/> for a
    /// missing or blank code.
    /// </summary>
    public static string? Normalize(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : code.Trim();

    /// <summary>True when both codes are present and name the same barcode.</summary>
    public static bool AreEqual(string? first, string? second) =>
        Normalize(first) is { } a && Normalize(second) is { } b && CodeComparer.Equals(a, b);

    /// <summary>
    /// Every stored form that counts as the normalized code. Case variants are matched by the
    /// column's collation, so the code itself is the only spelling to look for.
    /// </summary>
    public static IReadOnlyCollection<string> Spellings(string normalized) => [normalized];

    /// <summary>The edit form's message for a barcode another product already carries.</summary>
    public static string DescribeConflict(string? ownerName) => ownerName is null
        ? "Este código de barras ya lo tiene otro producto."
        : $"Este código de barras ya lo tiene el producto \"{ownerName}\".";
}
