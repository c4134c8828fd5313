using Microsoft.EntityFrameworkCore;

namespace WeldeRia.Domain.Models;

/// <summary>
/// Indexed because products are looked up by name.
/// </summary>
[Index(nameof(ProductName))]
public class Product
{
    public int Id { get; set; }
    public required string ProductName { get; set; }
    public string? Barcode { get; set; }
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// The unit price for quantities from <see cref="WholesaleMinQuantity"/> up.
    /// </summary>
    public decimal WholesalePrice { get; set; }

    /// <summary>
    /// First quantity that takes the wholesale price; null when not set.
    /// </summary>
    public decimal? WholesaleMinQuantity { get; set; }
    /// <summary>
    /// Copied onto each SaleDetail as UnitCost at sale time, so later cost changes leave past sales
    /// alone.
    /// </summary>
    public decimal CostPrice { get; set; }
    public decimal Stock { get; set; }
    public SoldBy SoldBy { get; set; }
    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
    /// <summary>
    /// Whether the product is active.
    /// </summary>
    public bool Status { get; set; }

    /// <summary>
    /// Whether stock is kept for this product. Defaults to true.
    /// </summary>
    public bool TracksStock { get; set; } = true;
    public string? ImagePath { get; set; }
}
