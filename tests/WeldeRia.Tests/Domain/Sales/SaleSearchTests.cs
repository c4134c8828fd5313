using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Sales;

public class SaleSearchTests
{
    // Job 15: the catalog keeps what matches the typed name or the scanned barcode.
    [Theory]
    [InlineData("Café molido", "7501234", "café", true)]
    [InlineData("Café molido", "7501234", "  ", true)]
    [InlineData("Café molido", "ABC-12", "abc-12", true)]
    [InlineData("Café molido", null, "7501", false)]
    [InlineData("Café molido", "7501234", "azúcar", false)]
    public void The_catalog_keeps_products_matching_the_name_or_the_barcode(string name, string? barcode, string term, bool kept)
        => Assert.Equal(kept, SaleSearch.Matches(name, barcode, term));

    [Theory]
    [InlineData("  ", true, 3, SaleSearchAction.Nothing)]
    [InlineData("750", true, 3, SaleSearchAction.AddByCode)]
    [InlineData("caf", false, 1, SaleSearchAction.AddOnlyMatch)]
    [InlineData("caf", false, 2, SaleSearchAction.GoToResults)]
    [InlineData("caf", false, 0, SaleSearchAction.ReportNotFound)]
    public void Enter_prefers_a_code_match_then_a_single_result(string term, bool codeMatch, int visible, SaleSearchAction action)
        => Assert.Equal(action, SaleSearch.ResolveEnter(term, codeMatch, visible));

    [Theory]
    [InlineData("caf", " caf ", CatalogRedraw.None)]
    [InlineData("caf", "", CatalogRedraw.Now)]
    [InlineData("caf", "cafe", CatalogRedraw.AfterPause)]
    public void The_catalog_redraws_at_once_only_when_the_term_is_cleared(string shown, string typed, CatalogRedraw redraw)
        => Assert.Equal(redraw, SaleSearch.WhenToRedraw(shown, typed));
}
