namespace WeldeRia.Domain.Models;

public class SaleDetail
{
    public int Id { get; set; }
    public int SaleId { get; set; }
    /// <summary>
    /// Required but nullable, so each line must say explicitly whether it has a product.
    /// </summary>
    public required int? ProductId { get; set; }
    public required string ProductName { get; set; }
    public decimal Price { get; set; }

    /// <summary>
    /// The product's listed unit price before any change at the till.
    /// Null when there was no change.
    /// </summary>
    public decimal? ListUnitPrice { get; set; }

    /// <summary>Who authorised the change; null for an unchanged price.</summary>
    public int? PriceChangeAuthorizedById { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// What the line comes to, kept alongside LineDiscount, SaleDiscountShare and
    /// CashRoundingShare.
    /// </summary>
    public decimal LineTotal { get; set; }

    /// <summary>
    /// What the line's own discount took off this line.
    /// </summary>
    public decimal LineDiscount { get; set; }

    /// <summary>
    /// What the sale discount took off this line.
    /// </summary>
    public decimal SaleDiscountShare { get; set; }

    /// <summary>
    /// This line's share of <see cref="Sale.CashRounding"/>, kept apart from
    /// the discounts so a receipt can show them separately.
    /// </summary>
    public decimal CashRoundingShare { get; set; }
    public decimal? DiscountPercentage { get; set; }
    public string? DiscountName { get; set; }

    /// <summary>
    /// The line's cost price as sold, taken from the product at the time of the
    /// sale. Null when it was not known.
    /// </summary>
    public decimal? UnitCost { get; set; }
}
