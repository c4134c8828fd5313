namespace WeldeRia.Domain.Models;

/// <summary>
/// One reversed portion of a sale line — possibly a partial one.
/// </summary>
public class SaleReturnLine
{
    /// <summary>
    /// Belongs to one SaleReturn through SaleReturnId.
    /// </summary>
    public int Id { get; set; }
    public int SaleReturnId { get; set; }
    /// <summary>
    /// Points at the sale line whose quantity is being reversed.
    /// </summary>
    public int SaleDetailId { get; set; }
    public decimal Quantity { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Whether the returned quantity went back into stock.
    /// </summary>
    public bool Restocked { get; set; }
}
