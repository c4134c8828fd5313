using WeldeRia.Domain.Models;

namespace WeldeRia.Domain.Products;

/// <summary>
/// A row already in the catalogue as the import planner sees it — the fields
/// the planner compares against, and nothing else.
/// </summary>
public sealed record ImportExistingProduct(
    int Id,
    string Name,
    string? Barcode,
    SoldBy SoldBy,
    decimal Stock)
{
    public decimal UnitPrice { get; init; }
    public decimal WholesalePrice { get; init; }

    // A price that takes over only at a quantity. Null when there is none.
    public decimal? WholesaleMinimum { get; init; }

    public decimal CostPrice { get; init; }

    /// <summary>
    /// No initializer, so it stays null when an object initializer leaves it out.
    /// </summary>
    public string? CategoryName { get; init; }

    /// <summary>
    /// Both flags default to true, so an item built without them counts as active and
    /// stock-tracked.
    /// </summary>
    public bool IsActive { get; init; } = true;
    public bool TracksStock { get; init; } = true;
}
