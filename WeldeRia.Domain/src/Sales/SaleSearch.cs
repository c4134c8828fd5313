using WeldeRia.Domain.Products;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// What the sale screen's catalog and its search box do together: which products stay in the
/// catalog as the cashier types, and what Enter means next to the prompt. Plain data matching
/// and a plain decision, so every host shares them.
/// </summary>
public static class SaleSearch
{
    /// <summary>
    /// Whether a product stays in the catalog for a search term: an empty term keeps everything;
    /// otherwise it must contain the term in its name, or carry it as a barcode. Name matching
    /// tolerates case differences.
    /// </summary>
    public static bool Matches(string? productName, string? barcode, string? term)
    {
        // The term is trimmed, so a term of only spaces keeps every product.
        var needle = term?.Trim() ?? string.Empty;
        if (needle.Length == 0)
        {
            return true;
        }

        // A barcode is matched by substring and also through the product barcode comparison, so
        // codes that compare equal without being textually contained still match.
        return Contains(productName, needle)
               || Contains(barcode, needle)
               || ProductBarcode.AreEqual(barcode, needle);
    }

    /// <summary>
    /// A null name or barcode never matches a non-empty term.
    /// </summary>
    private static bool Contains(string? haystack, string needle) =>
        haystack is not null && haystack.Contains(needle, StringComparison.InvariantCultureIgnoreCase);

    /// <summary>
    /// When the catalog must be redrawn for a changed term: not at all when the term is the
    /// same, at once when it was cleared, otherwise after a pause.</summary>
    public static CatalogRedraw WhenToRedraw(string? shownTerm, string? newTerm)
    {
        var current = shownTerm?.Trim() ?? string.Empty;
        var incoming = newTerm?.Trim() ?? string.Empty;
        // Terms are compared after trimming, so adding or removing surrounding spaces never causes
        // a redraw.
        if (string.Equals(current, incoming, StringComparison.Ordinal))
        {
            return CatalogRedraw.None;
        }

        // Clearing redraws at once to restore the full catalog; other changes wait for a pause in
        // typing.
        return incoming.Length == 0 ? CatalogRedraw.Now : CatalogRedraw.AfterPause;
    }

    /// <summary>
    /// What Enter means at the sale prompt. Enter prefers a code match, then falls back to the
    /// single visible search result, goes to the results when there are several, and reports
    /// when nothing matches. An empty prompt does nothing.
    /// </summary>
    public static SaleSearchAction ResolveEnter(string? term, bool hasCodeMatch, int visibleMatches) =>
        string.IsNullOrWhiteSpace(term)
            ? SaleSearchAction.Nothing
            : hasCodeMatch ? SaleSearchAction.AddByCode : visibleMatches switch
            {
                1 => SaleSearchAction.AddOnlyMatch,
                > 1 => SaleSearchAction.GoToResults,
                _ => SaleSearchAction.ReportNotFound,
            };

    /// <summary>The status line a failed search reports — names the term as the cashier typed it.</summary>
    public static string DescribeNotFound(string? term) => "No se encontró ningún producto con \"" + term?.Trim() + "\"";
}
