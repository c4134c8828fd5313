using WeldeRia.Domain.Models;

namespace WeldeRia.Domain.Products;

// One row of the spreadsheet's product format, once it has been turned into
// product values. Prices and figures may be null where the row gives none.
public sealed class ImportedProduct
{
    // The row in the file this line came from.
    public int RowNumber { get; init; }

    // The product this row would update. Null for a row that would create a
    // new one.
    public int? ExistingId { get; init; }

    // True when the existing product was found by NAME rather than by code.
    public bool MatchedByName { get; init; }

    public required string Name { get; init; }

    public string? Barcode { get; init; }

    public decimal UnitPrice { get; init; }

    public decimal? WholesalePrice { get; init; }

    // The quantity a wholesale price kicks in at. HasWholesaleMinimum says the
    // row named one at all, and WholesaleMinimum holds what was written.
    public bool HasWholesaleMinimum { get; init; }
    public decimal? WholesaleMinimum { get; init; }

    public decimal? CostPrice { get; init; }

    /// <summary>
    /// Null when the row gives no stock figure.
    /// </summary>
    public decimal? Stock { get; init; }

    public bool? TracksStock { get; init; }
    /// <summary>
    /// StartsCountingStock and StopsCountingStock are set independently of TracksStock, which stays
    /// null when the row leaves tracking unstated.
    /// </summary>
    public bool StartsCountingStock { get; init; }
    public bool StopsCountingStock { get; init; }

    public SoldBy? SoldBy { get; init; }

    // HasCategory says the row named a category.
    public bool HasCategory { get; init; }
    /// <summary>
    /// Only meaningful when HasCategory is true, since it stays null unless set.
    /// </summary>
    public string CategoryName { get; init; }

    // Null when the row does not say whether the product is active.
    public bool? IsActive { get; init; }

    /// <summary>
    /// Defaults to true, so an update counts as changed unless the planner sets this false.
    /// </summary>
    public bool HasChanges { get; init; } = true;
}
