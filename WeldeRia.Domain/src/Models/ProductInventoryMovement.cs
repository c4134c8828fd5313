using System.ComponentModel.DataAnnotations.Schema;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Domain.Models;

/// <summary>
/// StockSnapshot is the stock before the movement and StockAfterMovement the stock after it.
/// </summary>
public class ProductInventoryMovement
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    /// <summary>
    /// Kept so the history still reads after the product is renamed.
    /// </summary>
    public required string ProductNameSnapshot { get; set; }
    public InventoryMovementType MovementType { get; set; }
    public decimal Quantity { get; set; }
    public DateTime MovementDateTime { get; set; }
    public decimal StockSnapshot { get; set; }
    public decimal StockAfterMovement { get; set; }
    public string? Reason { get; set; }
    public int? SaleId { get; set; }
    public Sale? Sale { get; set; }

    /// <summary>
    /// What the row is about, in words the person looking at it can read:
    /// the sale's description when the movement belongs to a sale, otherwise
    /// <see cref="Reason"/>.
    /// </summary>
    [NotMapped]
    public string? ReasonForDisplay =>
        Sale is not null ? SaleNumbering.Describe(Sale.Number) : Reason;
}
